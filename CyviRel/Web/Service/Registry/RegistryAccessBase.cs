/*
 * Builds registry paths under HKEY_LOCAL_MACHINE from the context's version, vault GUID and
 * session user ID, and opens subkeys beneath them for derived classes. The paths are recomputed on
 * every access, so they follow the context's current vault and user.
 */
using MivaLia;
using PRIVITOR.Utils;

namespace CyviRel.Web.Service.Registry
{
    public abstract class RegistryAccessBase
    {
        public LogicContext LogicContext { get; private set; }
        public RegistryAccessBase(LogicContext context)
        {
            LogicContext = context;
        }

        private string GartanoKey => @"SOFTWARE\Motive\CyviRel\" + LogicContext.CyviRelVersion + @"\Server\GARTANO\Data";

        private string VaultKey => GartanoKey + @"\" + LogicContext.Vault.GetGUID();

        private string VaultUserKey => VaultKey + @"\Users\" + LogicContext.Vault.SessionInfo.UserID;

        /// <summary>
        /// Segments are joined with backslashes, so ("A", "OT0") opens
        /// ...\Users\&lt;userId&gt;\A\OT0 with full access. The caller disposes the returned key.
        /// </summary>
        protected RegKey OpenVaultUserKey(params object[] pathSegment)
        {
            var key = VaultUserKey + @"\" + string.Join(@"\", pathSegment);
            var vaultUserKeys = RegistryHelper.CreateKey(RegistryHelper.HKEY_LOCAL_MACHINE,
                RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, key, RegistryHelper.RegSAM.AllAccess);
            return vaultUserKeys;
        }
    }
}
