/*
 * Holds a CyviRel server connection opened through an authentication plugin. It keeps the plugin
 * info, the plugin's final attempt string and its named values so the same login can be replayed.
 * The caller supplies an already built server application. SetComputerName reconnects that
 * application with the stored data under a new computer name, then logs back into the current
 * vault by its GUID. Vault login goes straight through the application without impersonation, and
 * the token it reports names the plugin's assembly besides the vault GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.AuthenticationProviders;
using CyviRel.Web.Service.Structs.Input;
using CyviRelAPI;

namespace CyviRel.Web.Service.Context.Connection
{
    public class PluginConnection : IConnection
    {
        private MivaLia.Options options;
        private PluginInfo plugin;
        /// <summary>
        /// Kept from the constructor because SetComputerName replays this and the named values on
        /// every reconnect.
        /// </summary>
        private string finalAttempt;
        private NamedValues finalData;
        public PluginConnection(CyviRelServerApplication application, MivaLia.Options options, PluginInfo plugin, string finalAttempt, NamedValues finalData)
        {
            this.Application = application;
            this.options = options;
            this.plugin = plugin;
            this.finalAttempt = finalAttempt;
            this.finalData = finalData;
        }

        public void SetComputerName(string name)
        {
            // Example: "pc1" becomes "CYVIREL WWW (pc1)"; null or empty gives the bare prefix.
            if (string.IsNullOrEmpty(name))
            { name = "CYVIREL WWW"; }
            else
            { name = "CYVIREL WWW (" + name + ")"; }

            if (Application != null)
            {
                this.Application.ConnectWithAuthenticationData(
                    this.plugin,
                    this.finalData,
                    this.finalAttempt,
                    null,
                    options.ProtocolSequence,
                    options.Server,
                    options.Endpoint,
                    name,
                    true
                );
            }

            // Runs after the reconnect so the vault session is opened on the new connection; the
            // GUID is read from the old vault before it is replaced.
            if (Vault != null)
            {
                this.Vault = this.LogInToVault(Vault.GetGUID());
            }
        }

        public CyviRelAPI.Vault LogInToVault(string guid)
        {
            // Unlike GetVault, this stores the result as the current vault.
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

        public IEnumerable<VaultOnServer> Vaults
        {
            get
            {
                return Application.GetVaults().Cast<VaultOnServer>();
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
                var auth = new Service.Structs.Input.Authentication();
                auth.authenticationType = Authentication.AuthType.SSO;
                auth.Plugin = this.plugin.AssemblyName;
                if (Vault != null) { auth.VaultGuid = Vault.GetGUID(); }
                return auth;
            }
        }

        public MFServerConnection Connect(CyviRel.Web.Service.Structs.Input.Authentication auth)
        {
            // Plugin connections are built from stored plugin data, so logging in from an
            // authentication struct always throws.
            throw new NotSupportedException();
        }
    }
}
