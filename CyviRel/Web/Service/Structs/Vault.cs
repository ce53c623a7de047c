using System;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Web;
using CyviRel.Web.Service.Structs.Input;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs {
    /// <summary>
    /// Item from the vault list that we get from the server, ( which we transform into JSON) 
    /// </summary>
    [Serializable()]
    public class Vault : IComparable
    {
	    ///<summary>
	    /// Name of the vault
	    /// </summary>
	    public String Name;
	    /// <summary>
	    /// Guid of the vault
	    /// </summary>
	    public String GUID;
	    /// <summary>
	    /// Authentication hash to access this vault
	    /// </summary>
	    public String Authentication;

        /// <summary>
        /// Gets vault for authentication on this server
        /// </summary>
        /// <param name="vault"></param>
        public Vault(CyviRelAPI.Vault vault)
        {
            Name = vault.Name;
            GUID = vault.GetGUID();

            MivaLia.LogicContext lc = MivaLia.LogicContext.Acquire(HttpContext.Current);
            if (lc.AuthenticationToken != null)
            {
                //Empty vaultguid is valid when authentication is server-wide account
                if (String.IsNullOrEmpty(lc.AuthenticationToken.VaultGuid) || lc.AuthenticationToken.VaultGuid == GUID)
                {
                    Authentication input = lc.AuthenticationToken.Clone();
                    // The cloned token is bound to this vault's GUID before encoding, so a
                    // server-wide token yields a vault-specific one.
                    input.VaultGuid = GUID;
                    Authentication = input.Encode();
                }
            }
        }

	    /// <summary>
	    /// Transforms a vault from the COM interface to this object
	    /// </summary>
	    /// <param name="vault"></param>
        public Vault(CyviRelAPI.VaultOnServer vault)
        {
            Name = vault.Name;
            GUID = vault.GUID;

            MivaLia.LogicContext lc = MivaLia.LogicContext.Acquire(HttpContext.Current);
            if (lc.AuthenticationToken != null)
            {
                //Empty vaultguid is valid when authentication is server-wide account
                if (String.IsNullOrEmpty(lc.AuthenticationToken.VaultGuid) || lc.AuthenticationToken.VaultGuid == GUID)
                {
                    Authentication input = lc.AuthenticationToken.Clone();
                    input.VaultGuid = GUID;
                    Authentication = input.Encode();
                }
            }
        }

        /// <summary>
        /// Transforms a vault from the COM interface to this object (without checking whether it's logged in before)
        /// </summary>
        /// <param name="vaultDetails">Vault to be serialized</param>
        public Vault(CyviRelAPI.VaultOnServer vaultDetails, MivaLia.LogicContext lc)
        {
            // Takes the context from the caller instead of the current HTTP context, so it can be
            // used where the vault session is not logged in.
            Name = vaultDetails.Name;
            GUID = vaultDetails.GUID;

            bool addAuthentication = lc.AuthenticationToken != null && (String.IsNullOrEmpty(lc.AuthenticationToken.VaultGuid) || lc.AuthenticationToken.VaultGuid == GUID);
            if (addAuthentication)
            {
                Authentication input = lc.AuthenticationToken.Clone();
                input.VaultGuid = GUID;
                Authentication = input.Encode();
            }
        }

        public Vault()
        {

        }

        public static List<Vault> parseCollection(IEnumerable<CyviRelAPI.VaultOnServer> vaults, MivaLia.LogicContext logicContext)
        {
            List<Vault> retVal = new List<Vault>();
            foreach (var vault in vaults)
            {
                retVal.Add(new Vault(vault, logicContext));
            }

            return retVal;
        }

        public static List<Vault> parseCollection(CyviRelAPI.VaultsOnServer vaults)
        {
            List<Vault> retVal = new List<Vault>();
            foreach (CyviRelAPI.VaultOnServer vault in vaults)
            {
                retVal.Add(new Vault(vault));
            }

            return retVal;
        }


        int IComparable.CompareTo(object obj)
        {
            var t = obj as Vault;
            if (t != null)
                return string.Compare(this.Name,t.Name);
            
            return 0;


        }
    }
}
