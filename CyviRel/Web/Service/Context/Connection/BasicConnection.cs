/*
 * Signs in to the server through its COM application object with a user name and password. The
 * public Connect chooses one or two account types and hands each in turn to the private Connect,
 * which builds the computer name and stores the application and the authentication that worked.
 * SetComputerName, the vault methods and AuthenticationToken read those stored values, so they
 * need a successful Connect first. Vault is set only by LogInToVault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Web.Service.Structs.Input;

namespace CyviRel.Web.Service.Context.Connection
{
    /// <summary>
    /// Connection that signs in with a user name and password, as a CyviRel user or as a Windows
    /// user.
    /// </summary>
    public class BasicConnection : IConnection
    {
        /// <summary>
        /// Supplies the protocol sequence, server and endpoint for every connection attempt.
        /// </summary>
        private MivaLia.Options options;
        /// <summary>
        /// The object that the last successful connection used, for the account type that worked;
        /// SetComputerName reconnects with it and AuthenticationToken copies it.
        /// </summary>
        private Authentication authentication;

        public BasicConnection(string authority, MivaLia.Options options)
        {
            this.options = options;
        }

        /// <summary>
        /// An automatic login tries the CyviRel account first, or the Windows account first when
        /// the site prefers Windows logins or the user name has a domain; the first account type
        /// that connects wins.
        /// </summary>
        public CyviRelAPI.MFServerConnection Connect(Authentication auth, MivaLia.Settings.SystemLevelSettings systemLevel)
        {
            List<CyviRelAPI.MFAuthType> authTypes = new List<CyviRelAPI.MFAuthType>();
            // Example: an automatic login with LoginMode false and a user name without a domain
            // tries the CyviRel account first, then the Windows account.
            if (auth.authenticationType == Authentication.AuthType.Automatic)
            {
                bool windowsFirst = systemLevel.LoginMode || auth.IsWindowsUsername;
                authTypes.Add(windowsFirst ? CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser : CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser);
                authTypes.Add(windowsFirst ? CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser : CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser);
            }
            else
            {
                // Any other login type gives a list of one, so there is no fallback.
                authTypes.Add(auth.GetMFAuthType());
            }

            Exception lastError = null;
            foreach (var authType in authTypes)
            {
                try
                {
                    // Each attempt gets auth.CloneFor(authType), and the private Connect stores
                    // that object, so later reconnects use the account type that succeeded.
                    return this.Connect(auth.CloneFor(authType), authType);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    lastError = e;
                }
            }
            // Reached only when every attempt failed; the list is never empty, so this rethrows
            // the error from the last type tried.
            throw lastError;
        }

        private CyviRelAPI.MFServerConnection Connect(Authentication auth, CyviRelAPI.MFAuthType authType)
        {
            var computerName = auth.ComputerName;
            // The server sees "CYVIREL WWW" when no client name is known, otherwise, for a client
            // "PC7", "CYVIREL WWW (PC7)".
            if (String.IsNullOrEmpty(computerName))
            {
                computerName = "CYVIREL WWW";
            }
            else
            {
                computerName = "CYVIREL WWW (" + computerName + ")";
            }

            var app = new CyviRelAPI.CyviRelServerApplicationClass();
            var connection = app.Connect(
                authType,
                auth.Username,
                auth.Password,
                auth.Domain,
                options.ProtocolSequence,
                options.Server,
                options.Endpoint,
                computerName,
                true
            );
            // Set only after app.Connect returns, so a failed attempt leaves the previous
            // Application and authentication as they were.
            this.Application = app;
            this.authentication = auth;
            return connection;
        }

        public void SetComputerName(string name)
        {
            authentication.ComputerName = name;
            // The vault is captured before the reconnect replaces Application, so its GUID can be
            // used to log in again on the new application.
            var vault = this.Vault;
            // Reconnects with the stored account type, not with the automatic fallback order.
            this.Connect(authentication, authentication.GetMFAuthType());
            if (vault != null)
            {
                this.Vault = this.LogInToVault(vault.GetGUID());
            }
        }

        public CyviRelAPI.Vault LogInToVault(string guid)
        {
            // Unlike GetVault, this records the vault as the connection's current one.
            this.Vault = GetVault(guid);
            return this.Vault;
        }

        public CyviRelAPI.Vault GetVault(string guid)
        {
            return Application.LogInToVault(guid);
        }

        public CyviRelAPI.CyviRelServerApplication Application
        {
            get;
            protected set;
        }

        public IEnumerable<CyviRelAPI.VaultOnServer> Vaults
        {
            get
            {
                // The COM collection is cast to a typed sequence lazily, so GetVaults runs when
                // the property is read and the items are cast as they are enumerated.
                return Application.GetVaults().Cast<CyviRelAPI.VaultOnServer>();
            }
        }

        public CyviRelAPI.Vault Vault
        {
            get;
            protected set;
        }

        public Authentication AuthenticationToken
        {
            get
            {
                var auth = authentication.Clone();
                // VaultGuid is set on the result of Clone, not on the stored authentication field.
                if (Vault != null) { auth.VaultGuid = Vault.GetGUID(); }
                return auth;
            }
        }
    }
}
