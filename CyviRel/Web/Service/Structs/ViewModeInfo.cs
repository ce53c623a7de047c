/*
 * Reads and writes a user's display settings for one view settings ID as DWORD values in
 * HKEY_LOCAL_MACHINE. The key path is built from the product version, the vault GUID, the
 * logged-in user ID and the view settings ID, so every user and vault has its own settings. Each
 * Serialize method writes one named value and leaves the others alone. UnserializeViewMode reads
 * all four, falling back to the field defaults for any value that was never written.
 */
using System;
using MivaLia;
using PRIVITOR.Utils;
using Microsoft.Win32;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// Per-user display settings of one view settings ID, kept under the vault's ViewSettings key
    /// in HKEY_LOCAL_MACHINE.
    /// </summary>
    [Serializable]
    public class ViewModeInfo
    {
        public int ViewMode;
        public int PreviewEnabled;
        public int MetadataAtRightPane;
        /// <summary>
        /// Stored under the value name "GroupInfo", not "DisplayMode".
        /// </summary>
        public GroupingInfo DisplayMode = GroupingInfo.GroupingInfoGroupObjectsByObjectType;

        private static string GetRegPath(LogicContext context, string viewSettingsID)
        {
            // Example: version V, vault G, user 7 and ID "v1" give
            // SOFTWARE\Motive\CyviRel\V\Server\GARTANO\Data\G\ViewSettings\7\v1.
            return @"SOFTWARE\Motive\CyviRel\" + context.CyviRelVersion + @"\Server\GARTANO\Data\" +
                context.Vault.GetGUID() + @"\ViewSettings\" + context.Vault.CurrentLoggedInUserID + @"\" + viewSettingsID;
        }

        /// <summary>
        /// Returns null when nothing is stored for the view settings ID.
        /// </summary>
        public static ViewModeInfo UnserializeViewMode(LogicContext context, string viewSettingsID)
        {
            // Opened read-only; a missing key gives null rather than an object of defaults.
            RegKey rk = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, GetRegPath(context, viewSettingsID), RegistryHelper.RegSAM.Read);
            if (rk == null)
                return null;
            try
            {
                ViewModeInfo viewModeInfo = new ViewModeInfo();
                // Each read passes the field's current value as the default, so an absent value
                // keeps 0, or GroupObjectsByObjectType for DisplayMode. Example: with only
                // ViewMode=2 written, the result is ViewMode 2 and everything else at its default.
                viewModeInfo.ViewMode = Convert.ToInt32(rk.GetValue("ViewMode", viewModeInfo.ViewMode));
                viewModeInfo.PreviewEnabled = Convert.ToInt32(rk.GetValue("PreviewEnabled", viewModeInfo.PreviewEnabled));
                viewModeInfo.MetadataAtRightPane = Convert.ToInt32(rk.GetValue("MetadataAtRightPane", viewModeInfo.MetadataAtRightPane));
                // The stored number is cast to GroupingInfo as it is, without checking it against
                // the enum's members.
                viewModeInfo.DisplayMode = (GroupingInfo)Convert.ToInt32(rk.GetValue("GroupInfo", (int)viewModeInfo.DisplayMode));
                return viewModeInfo;
            }
            finally
            {
                // Closed in finally, so the key is released even when a stored value fails to
                // convert to an integer.
                rk.Close();
            }
        }

        public static void SerializeViewMode(LogicContext context, string viewSettingsID, int viewMode)
        {
            SetValue(context, viewSettingsID, "ViewMode", viewMode);
        }

        public static void SerializePreviewEnabled(LogicContext context, string viewSettingsID, int previewEnabled)
        {
            SetValue(context, viewSettingsID, "PreviewEnabled", previewEnabled);
        }

        public static void SerializeMetadataAtRightPane(LogicContext context, string viewSettingsID, int metadataAtRightPane)
        {
            SetValue(context, viewSettingsID, "MetadataAtRightPane", metadataAtRightPane);
        }

        public static void SerializeGroupInfo(LogicContext context, string viewSettingsID, GroupingInfo groupInfo)
        {
            SetValue(context, viewSettingsID, "GroupInfo", (int)groupInfo);
        }

        private static void SetValue(LogicContext context, string viewSettingsID, string name, int value)
        {
            // Opened for all access with CreateKey, unlike the read path, which uses OpenKey.
            RegKey rk = RegistryHelper.CreateKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, GetRegPath(context, viewSettingsID), RegistryHelper.RegSAM.AllAccess);
            try
            {
                // Every setting is written as a DWORD, which the reader turns back into an int
                // with Convert.ToInt32.
                rk.SetValue(name, value, RegistryValueKind.DWord);
            }
            finally
            {
                rk.Close();
            }
        }
    }
}
