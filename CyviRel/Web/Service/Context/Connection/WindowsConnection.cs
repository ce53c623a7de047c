/*
 * Connects to a CyviRel server as the Windows user of the current web request, running server
 * calls under that user's impersonation. WithImpersonation picks the token from the request
 * identity or from a copy kept from an earlier call. After the call it stores a duplicate of the
 * token it used, so later calls can reach a remote server without a delegating identity. Connect
 * and SetComputerName build a fresh server application and store it in Application. Vault login
 * then goes through that application, also impersonated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web;
using CyviRel.Web.Service.Structs.Input;

namespace CyviRel.Web.Service.Context.Connection
{
    public class WindowsConnection : IConnection
    {
        private MivaLia.Options options;

        /// <summary>
        /// Win32 imports used to keep a private copy of the impersonation token and to close the
        /// copy it replaces.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "DuplicateToken", SetLastError = true)]
        public extern static bool DuplicateToken(System.IntPtr existingTokenHandle, int securityImpersonationLevel, out System.IntPtr duplicateTokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public extern static bool CloseHandle(System.IntPtr handle);

        public WindowsConnection(string hostname, MivaLia.Options options)
        {
            // The options give protocol sequence, server and endpoint for every connect, and
            // Server also decides whether a local token is enough.
            this.options = options;
        }

        /// <summary>
        /// Duplicated token owned by this object; zero until a first impersonated call succeeds,
        /// then replaced, with the old handle closed, whenever a different token was used.
        /// </summary>
        public IntPtr Token
        {
            get;
            protected set;
        }

        /// <summary>
        /// An empty computer name gives "CYVIREL WWW"; "pc1" gives "CYVIREL WWW (pc1)".
        /// </summary>
        public CyviRelAPI.MFServerConnection Connect(Authentication auth)
        {
            var computerName = auth.ComputerName;
            if (String.IsNullOrEmpty(computerName))
            {
                computerName = "CYVIREL WWW";
            }
            else
            {
                computerName = "CYVIREL WWW (" + computerName + ")";
            }

            return this.Connect(computerName);
        }

        private CyviRelAPI.MFServerConnection Connect(string computerName)
        {
            // A new application object on every connect; it is stored in Application only after
            // Connect returns, so a failed connect leaves the previous one in place.
            var app = new CyviRelAPI.CyviRelServerApplicationClass();
            // Starting value only; the lambda overwrites it, and if the connect throws the
            // exception propagates instead.
            CyviRelAPI.MFServerConnection connection = CyviRelAPI.MFServerConnection.MFServerConnectionAnonymous;
            WithImpersonation(() =>
            {
                connection = app.Connect(
                    CyviRelAPI.MFAuthType.MFAuthTypeLoggedOnWindowsUser,
                    null,
                    null,
                    null,
                    options.ProtocolSequence,
                    options.Server,
                    options.Endpoint,
                    computerName,
                    true
                );

                this.Application = app;
            });

            return connection;
        }

        private void WithImpersonation(Action action)
        {
            // The cast comes before the Mono check, so the request identity must be a
            // WindowsIdentity on every runtime or an InvalidCastException is thrown.
            var winId = (WindowsIdentity)System.Web.HttpContext.Current.User.Identity;
            var impersonationToken = this.Token;

            // Mono has no Windows tokens to impersonate: the call runs under the request's principal.
            if (Type.GetType("Mono.Runtime") != null)
            {
                action();
                return;
            }

            // Token choice: a delegation identity uses its own token; an impersonation identity
            // uses its own only for a local or empty server and otherwise the stored copy; any
            // other level keeps the stored copy.
            if (winId.ImpersonationLevel == TokenImpersonationLevel.Delegation)
            {
                impersonationToken = winId.Token;
            }
            else if (winId.ImpersonationLevel == TokenImpersonationLevel.Impersonation)
            {
                if (String.IsNullOrEmpty(options.Server) || options.Server.ToLowerInvariant() == "localhost")
                {
                    // The code is executed in process, the impersonated token will suffice
                    impersonationToken = winId.Token;
                }
                else if (this.Token == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Authentication failed. Remote CyviRel server requires delegation priviledge");
                }
            }

            // Zero here means neither the identity nor an earlier call supplied a token, for
            // example an identification-level identity before any copy was stored.
            if (impersonationToken == IntPtr.Zero)
            {
                throw new InvalidOperationException("Authentication failed. Single sign-on requires impersonation context.");
            }

            WindowsImpersonationContext context = null;
            try
            {
                context = WindowsIdentity.Impersonate(impersonationToken);

                action();

                // The stored copy lets later requests reach a remote server without a delegating
                // identity; level 2 is the impersonation level passed to DuplicateToken. The copy it
                // replaces is closed.
                if (Token != impersonationToken)
                {
                    System.IntPtr tkn;
                    WindowsConnection.DuplicateToken(impersonationToken, 2, out tkn);
                    if (this.Token != IntPtr.Zero)
                        WindowsConnection.CloseHandle(this.Token);
                    this.Token = tkn;
                }

            }
            finally
            {
                // Undo runs even if the action throws, so the worker thread does not keep the
                // user's identity; there is nothing to undo when Impersonate itself failed.
                if (context != null)
                    context.Undo();
            }
        }

        public void SetComputerName(string name)
        {
            if (String.IsNullOrEmpty(name))
            { name = "CYVIREL WWW"; }
            else
            { name = "CYVIREL WWW (" + name + ")"; }

            // Only an existing connection is rebuilt; Connect replaces Application with a new
            // instance under the new name.
            if (Application != null)
            {
                this.Connect(name);
            }

            // Vault login goes through GetVault and so also runs impersonated, against the rebuilt
            // application.
            if (Vault != null)
            {
                this.Vault = this.LogInToVault(Vault.GetGUID());
            }
        }

        public CyviRelAPI.Vault LogInToVault(string guid)
        {
            this.Vault = GetVault(guid);
            return this.Vault;
        }

        public CyviRelAPI.Vault GetVault(string guid)
        {
            CyviRelAPI.Vault vault = null;
            // Runs impersonated like Connect, so the vault login is made as the request's Windows
            // user.
            WithImpersonation(() =>
            {
                vault = this.Application.LogInToVault(guid);
            });
            return vault;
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
                // Needs a prior Connect, since a null Application throws here; unlike vault login,
                // the listing is not wrapped in impersonation.
                return Application.GetVaults().Cast<CyviRelAPI.VaultOnServer>();

            }
        }

        public CyviRelAPI.Vault Vault
        {
            get;
            protected set;
        }

        public CyviRel.Web.Service.Structs.Input.Authentication AuthenticationToken
        {
            get
            {
                // Unlike the plugin connection, this token carries no plugin name, only the SSO
                // type and the vault GUID once logged in.
                var auth = new Service.Structs.Input.Authentication();
                auth.authenticationType = Authentication.AuthType.SSO;
                if (Vault != null) { auth.VaultGuid = Vault.GetGUID(); }
                return auth;
            }
        }
    }
}
