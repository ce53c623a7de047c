/*
 * Holds one server connection, the credentials used to open it and the vaults it can see. The
 * constructor fixes the application and connection kind. LoadVaults must then run to fill the
 * GUID-keyed vault map, which Vaults and GetVault read. One of the two StoreCredentials overloads
 * records how the user signed in.
 */
using System.Collections.Generic;
using CyviRel.AuthenticationProviders;

namespace CyviRel.API.Authentication
{
    public class AuthenticationResult
    {
        /// <summary>
        /// Keyed by GUID exactly as the server returns it, so lookups here are case-sensitive.
        /// </summary>
        internal Dictionary<string, CyviRelAPI.VaultOnServer> vaults = new Dictionary<string, CyviRelAPI.VaultOnServer>();

        public AuthenticationResult(CyviRelAPI.CyviRelServerApplication application, CyviRelAPI.MFServerConnection connectionType)
        {
            Application = application;
            ConnectionType = connectionType;
        }

        public void LoadVaults()
        {
            foreach (CyviRelAPI.VaultOnServer vault in Application.GetOnlineVaults())
            {
                // Uses indexer assignment rather than Add, so a repeated GUID overwrites the
                // earlier vault instead of throwing, and a second call merges rather than clears.
                vaults[vault.GUID] = vault;
            }
        }

        public CyviRelAPI.CyviRelServerApplication Application { get; protected set; }
        public CyviRelAPI.MFServerConnection ConnectionType { get; protected set; }

        public IEnumerable<CyviRelAPI.VaultOnServer> Vaults
        {
            get
            {
                // Empty until LoadVaults has run.
                return vaults.Values;
            }
        }

        public CyviRelAPI.MFAuthType AuthType { get; protected set; }
        public string Username { get; protected set; }
        public string Password { get; protected set; }
        public string Domain { get; protected set; }
        public string Plugin { get; protected set; }

        /// <summary>
        /// stores input credentials for the currently logged in user
        /// </summary>
        /// <param name="authType"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="domain"></param>
        public void StoreCredentials(CyviRelAPI.MFAuthType authType, string username, string password, string domain)
        {
            this.AuthType = authType;
            this.Username = username;
            this.Password = password;
            this.Domain = domain;
        }

        /// <summary>
        /// stores input credentials for the currently logged in user
        /// </summary>
        /// <param name="pluginName"></param>
        /// <param name="credentials"></param>
        public void StoreCredentials(string pluginName, Dictionary<string, string> credentials)
        {
            // Each of the three keys must be present or the indexer throws; AuthType stays at its
            // default, MFAuthTypeUnknown.
            Plugin = pluginName;
            Username = credentials["UserName"];
            Password = credentials["Password"];
            Domain = credentials["Domain"];
        }

        /// <summary>
        /// finds a vault by its GUID
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public CyviRelAPI.VaultOnServer GetVault(string guid)
        {
            // Throws KeyNotFoundException for an unknown or differently cased GUID.
            return vaults[guid];
        }
    }
}
