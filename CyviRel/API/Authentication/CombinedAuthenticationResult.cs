using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;

namespace CyviRel.API.Authentication
{
    [Serializable]
    class CombinedAuthenticationException : Exception
    {
        public CombinedAuthenticationException(IEnumerable<Exception> exceptions) : this(exceptions.ToArray())
        {}

        public CombinedAuthenticationException(params Exception[] exceptions)
                : this(string.Join("\n\n", exceptions.Select(e => e.Message).ToArray()), exceptions)
        {
        }

        /// <summary>
        /// The first exception becomes InnerException; with no exceptions it is null and the
        /// message is empty.
        /// </summary>
        public CombinedAuthenticationException(string message, params Exception[] exceptions)
               : base(message, exceptions.FirstOrDefault())
        {
            this.Exceptions = exceptions;
        }

        public IEnumerable<Exception> Exceptions { get; set; }
    }

    /// <summary>
    /// Merges several sign-ins to one server, grouping their vaults by upper-case GUID so each
    /// vault appears once but can be opened through any of them.
    /// </summary>
    public class CombinedAuthenticationResult
    {
        private List<AuthenticationResult> authenticatedResults = new List<AuthenticationResult>();
        private List<AuthenticationResult> anonymousResults = new List<AuthenticationResult>();

        private List<CyviRelAPI.VaultOnServer> vaults = new List<CyviRelAPI.VaultOnServer>();
        private Dictionary<string, List<KeyValuePair<AuthenticationResult, CyviRelAPI.VaultOnServer>>> vaultsByGuid = new Dictionary<string, List<KeyValuePair<AuthenticationResult, CyviRelAPI.VaultOnServer>>>();
        private List<CyviRelAPI.VaultOnServer> authenticatedVaults = new List<CyviRelAPI.VaultOnServer>();
        private List<CyviRelAPI.VaultOnServer> anonymousVaults = new List<CyviRelAPI.VaultOnServer>();

        /// <summary>
        /// the active authentication result
        /// </summary>
        public AuthenticationResult ActiveResult { get; protected set; }

        /// <summary>
        /// the active CyviRel application
        /// </summary>
        public CyviRelAPI.CyviRelServerApplication Application
        {
            get
            {
                if (ActiveResult == null)
                    return null;

                return ActiveResult.Application;
            }
        }

        /// <summary>
        /// adds an authentication result
        /// </summary>
        /// <param name="result"></param>
        public void AddResult(AuthenticationResult result)
        {
            (result.ConnectionType == CyviRelAPI.MFServerConnection.MFServerConnectionAuthenticated ? authenticatedResults : anonymousResults).Add(result);
        }

        /// <summary>
        /// goes through all results and extracts the vaults
        /// </summary>
        public void PopulateVaults()
        {
            // clears the vaults
            vaultsByGuid.Clear();
            vaults.Clear();

            foreach (var result in Results)
            {
                foreach (var vault in result.Vaults)
                {
                    // ensure uppercase
                    var guid = vault.GUID.ToUpperInvariant();

                    if (!vaultsByGuid.ContainsKey(guid))
                    {
                        // Entries keep the order of Results, authenticated first, so index 0 is
                        // the preferred connection.
                        vaultsByGuid[guid] = new List<KeyValuePair<AuthenticationResult, CyviRelAPI.VaultOnServer>>();
                    }
                    vaultsByGuid[guid].Add(new KeyValuePair<AuthenticationResult, CyviRelAPI.VaultOnServer>(result, vault));
                }
            }

            // populate the vault list (first one of each)
            foreach (var vault in vaultsByGuid)
            {
                vaults.Add(vault.Value.First().Value);
            }

            // default selection
            ActiveResult = Results.FirstOrDefault();
        }

        /// <summary>
        /// enumerates and returns the results
        /// </summary>
        public IEnumerable<AuthenticationResult> Results
        {
            get
            {
                // Union puts authenticated results before anonymous ones and drops repeated
                // references to the same object.
                return authenticatedResults.Union(anonymousResults);
            }
        }

        /// <summary>
        /// the preferred vaults in the connection
        /// </summary>
        public IEnumerable<CyviRelAPI.VaultOnServer> Vaults
        {
            get { return vaults; }
        }

        /// <summary>
        /// true, if none of the authentications were authenticated
        /// </summary>
        public bool Anonymous
        {
            get { return Results.All(r => r.ConnectionType != CyviRelAPI.MFServerConnection.MFServerConnectionAuthenticated); }
        }

        /// <summary>
        /// finds a vault by its GUID
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public CyviRelAPI.VaultOnServer GetVault(string guid)
        {
            // ensure uppercase, as in LogIn
            return vaultsByGuid[guid.ToUpperInvariant()][0].Value; // fetch the first one just as we do for the vaults list
        }

        /// <summary>
        /// logs into the specified vault on either authenticated or anonymous connection, authenticated preferred
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public CyviRelAPI.Vault LogIn(string guid)
        {
            var exceptions = new List<Exception>();

            // ensure uppercase
            guid = guid.ToUpperInvariant();

            // go through each possible way of connecting
            foreach (var result in vaultsByGuid[guid])
            {
                try
                {
                    var vault = result.Value.LogIn();
                    // ActiveResult changes only when a log-in succeeds, so Application follows
                    // whichever connection worked.
                    ActiveResult = result.Key;
                    return vault;
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                }
            }

            // and fail if none worked
            throw new CombinedAuthenticationException(exceptions);
        }
    }
}
