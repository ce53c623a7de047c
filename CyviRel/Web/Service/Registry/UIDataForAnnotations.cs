/*
 * Reads and writes string values under an Annotations subkey of the current vault's registry area.
 * This area has no user segment, so all users of the vault share it. Writes run under
 * PRIVITORSession.GlobalSessionLock. Reads return the stored value, or the string "None" when the
 * value is absent.
 */
using System;
using MivaLia;
using PRIVITOR.Utils;
using Microsoft.Win32;

namespace CyviRel.Web.Service.Registry
{
    public class UIDataForAnnotations
    {

        public LogicContext LogicContext { get; private set; }

        public UIDataForAnnotations(LogicContext context)
        {
            LogicContext = context;
        }

        public void CreateKey(string key, string value)
        {
            lock (PRIVITORSession.GlobalSessionLock)
            {
                using (var vaultKeys = OpenVaultKey("Annotations"))
                {
                    vaultKeys.SetValue(key, value, RegistryValueKind.String);
                }
            }
        }

        public object GetValue(string key)
        {
            RegKey vaultKeys = OpenVaultKey("Annotations");
            object value = vaultKeys.GetValue(key);

            if (value != null)
            {
                return value;
            }
            // This is reached only when the first read returned null, so in that case it yields
            // the "None" default.
            return vaultKeys.GetValue(key, "None");
        }

        private string vaultKey => @"SOFTWARE\Motive\CyviRel\" + LogicContext.CyviRelVersion + @"\Server\GARTANO\Data\" + LogicContext.Vault.GetGUID();

        /// <summary>
        /// Uses the same path scheme as RegistryAccessBase's vault key, without the Users segment.
        /// Segments are joined with backslashes.
        /// </summary>
        protected RegKey OpenVaultKey(params object[] pathSegment)
        {
            var key = vaultKey + @"\" + string.Join(@"\", pathSegment);
            var vaultKeys = RegistryHelper.CreateKey(RegistryHelper.HKEY_LOCAL_MACHINE,
                RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, key, RegistryHelper.RegSAM.AllAccess);
            return vaultKeys;
        }
    }
}
