/*
 * Builds the list of go-to shortcuts for a task pane. GetDefaultViews produces a base list from
 * the vault's built-in views. UnseserializeItems then applies per-user registry entries stored
 * under the vault GUID, falling back to a shared default key: matching entries update or remove
 * built-in items, and new enabled ones are appended. GetGoToItems returns only the built-in list
 * for any vault GUID, opening a separate vault session when the context's vault doesn't match.
 * Instances are plain serializable records of title, target path, icon and visibility.
 */
using CyviRel.Web.Service.Structs;
using PRIVITOR.Utils;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.ComponentModel;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	[Serializable]
	public class TaskPaneGoToItem
	{
		/// <summary>
		/// Display caption; the root item built in GetDefaultViews has an empty title.
		/// </summary>
		public string Title;
		/// <summary>
		/// Navigation path: "/" is the vault root, built-in items use the fixed /V paths set in
		/// GetDefaultViews, and registry entries supply their own. This is the key used to match
		/// registry entries to built-in items.
		/// </summary>
		public string TargetPath;
		public string Icon;
		/// <summary>
		/// The attribute doesn't initialize the field; it is false unless a constructor or
		/// initializer sets it, as the registry branch does for appended items.
		/// </summary>
		[DefaultValue(false)]
		public bool Visible;

	    public TaskPaneGoToItem(string title, string targetPath, string icon, bool visible)
	    {
            Title = title;
            TargetPath = targetPath;
            Icon = icon;
            Visible = visible;
	    }

	    /// <summary>
	    /// Parameterless constructor for serializers; strings stay null and Visible stays false.
	    /// </summary>
	    public TaskPaneGoToItem() { }

		/// <summary>
		/// Returns null when context is null. Otherwise it returns the built-in views with the
		/// registry overlay applied: built-in order first, then new registry items in subkey
		/// enumeration order. The finally block closes whichever keys are still open, even when a
		/// registry read throws.
		/// </summary>
		public static TaskPaneGoToItem[] UnseserializeItems(MivaLia.LogicContext context)
		{
		    RegKey regKey = null;
            RegKey subKey = null;
			List<TaskPaneGoToItem> unsortedItems = new List<TaskPaneGoToItem>();
			try
			{
                if (context == null)
                    return null;

			    CyviRelAPI.Vault vault = context.Vault;
			    string vaultID = vault.GetGUID();
                int userID = context.Vault.CurrentLoggedInUserID;
				// The user key is keyed by vault GUID and the logged-in user's ID; when it doesn't
				// exist, the vault's shared default key is tried next.
				String regPath = @"SOFTWARE\Motive\CyviRel\" + context.CyviRelVersion + @"\Server\GARTANO\Data\" + vaultID + @"\TaskPaneGoToItems\" + userID;
				regKey = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, regPath, RegistryHelper.RegSAM.Read);
				if (regKey == null)
				{
					regPath = @"SOFTWARE\Motive\CyviRel\" + context.CyviRelVersion + @"\Server\GARTANO\Data\" + vaultID + @"\TaskPaneGoToItems\default";
					regKey = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, regPath, RegistryHelper.RegSAM.Read);
				}
				
				// Built-in views are loaded before the overlay so registry entries can match them
				// by TargetPath; if neither registry key exists, this list is returned unchanged.
				unsortedItems = GetDefaultViews(vault);
                if (regKey != null)
                {
                    foreach (var subKeyKey in regKey.GetSubKeyNames()) //for all items in registry
                    {
                        // Only one subkey is open at a time: the previous one is closed before the
                        // next is opened, and the last one is closed in finally.
                        if (subKey != null)
                            subKey.Close();
                        subKey = null;
                        subKey = regKey.OpenSubKey(subKeyKey, RegistryHelper.RegSAM.Read);
                        TaskPaneGoToItem goToItem = null;

                        string targetPath = subKey.GetValue("TargetPath").ToString();
                        // Matching is exact, case-sensitive string equality, and the loop stops at
                        // the first match.
                        foreach (TaskPaneGoToItem item in unsortedItems)
                        {
                            if (item.TargetPath == targetPath) //if common view or property view from registry is in defaultViews (GC smart folders)
                            {
                                goToItem = item; //that item will be updated with registry info
                                break;
                            }
                        }

                        // A missing Enabled value defaults to 1, so an entry without it counts as
                        // enabled; any nonzero value enables.
                        if ((int)subKey.GetValue("Enabled", 1) != 0) //if is enabled - show it
                        {
                            // An enabled entry whose path matches no built-in view is appended as
                            // a new, visible item.
                            if (goToItem == null) //smart folder that does not exist in defaultViews (smartfolder from registry)
                            {
                                goToItem = new TaskPaneGoToItem { Visible = true };
                                unsortedItems.Add(goToItem);
                            }

                            // Title, icon and path from the registry overwrite a matched built-in
                            // item's values, but its Visible flag stays as the built-in view
                            // reported it.
                            goToItem.Title = subKey.GetValue("Title").ToString();
                            goToItem.Icon = subKey.GetValue("Icon", "").ToString();
                            goToItem.TargetPath = targetPath;
                            // An empty icon is chosen from the character after the last '/'. For
                            // example, "/V9" gives 'V' and CommonViewFolder; a character outside
                            // the listed cases leaves Icon empty.
                            if (goToItem.Icon == "") //setting default icons
                            {
                                if (goToItem.TargetPath == "/")
                                    goToItem.Icon = "Listing/vault";
                                else
                                {
                                    int iconTypeIndex = goToItem.TargetPath.LastIndexOf("/") + 1;
                                    if (iconTypeIndex >= goToItem.TargetPath.Length)
                                        continue;
                                    char iconType = goToItem.TargetPath[iconTypeIndex];
                                    switch(iconType)
                                    {
                                        case 'V': goToItem.Icon = "Listing/CommonViewFolder"; break;
                                        case 'B':
                                        case 'C':
                                        case 'D':
                                        case 'E':
                                        case 'I':
                                        case 'L':
                                        case 'M':
                                        case 'O':
                                        case 'P':
                                        case 'R':
                                        case 'S':
                                        case 'T': goToItem.Icon = "Listing/PropertyFolder"; break;
                                        case 'Y': goToItem.Icon = "Listing/standard_folder"; break;
                                    }
                                }
                            }
                        }
                        else //remove from list if is not displayed
                        {
                            // A disabled entry removes the matching built-in item; a disabled
                            // entry with no match is ignored.
                            if (goToItem != null)
                                unsortedItems.Remove(goToItem);
                        }
                    }
                }
			}finally
			{
                if (regKey != null)
                    regKey.Close();
                regKey = null;
                if (subKey != null)
                    subKey.Close();
                subKey = null;
			}
			return unsortedItems.ToArray();
		}

        /// <summary>
        /// Returns an empty array for the "_root" GUID. Otherwise it uses the context's vault when
        /// that vault is logged in and its GUID matches case-insensitively. If not, it logs into
        /// the requested vault through the connection and logs that session out after reading the
        /// views. No registry overlay is applied here.
        /// </summary>
        public static TaskPaneGoToItem[] GetGoToItems(MivaLia.LogicContext context, string guid)
        {
            var retVal = new List<TaskPaneGoToItem>();
            if (guid == "_root")
                return retVal.ToArray();


            CyviRelAPI.Vault v = null;
            bool logOutAfterUsing = false;
            if (context.Vault == null || !context.Vault.LoggedIn || !string.Equals(context.Vault.GetGUID(), guid, StringComparison.InvariantCultureIgnoreCase))
            {
                v = context.Connection.GetVault(guid);
                logOutAfterUsing = true;
            }
            else
            {
                v = context.Vault;
            }

            retVal = GetDefaultViews(v);
            
            if (logOutAfterUsing)
                v.LogOutSilent();

            return retVal.ToArray();
        }


        /// <summary>
        /// Each built-in view is fetched on its own, so a COMException for one only drops that
        /// item. The order is fixed: the vault root (always present, visible, empty title), then
        /// all objects, checked out to the current user, mobile, favorites and recently accessed.
        /// Each of these carries the view's own name and visibility.
        /// </summary>
        private static List<TaskPaneGoToItem> GetDefaultViews(CyviRelAPI.Vault vault)
        {
            var retVal = new List<TaskPaneGoToItem>();

            CyviRelAPI.View allObjectsView;
            try
            {
                allObjectsView = vault.ViewOperations.GetBuiltInView(MFBuiltInView.MFBuiltInViewAllObjects);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                allObjectsView = null;
            }

            CyviRelAPI.View myObjectCheckedOut;
            try
            {
                myObjectCheckedOut = vault.ViewOperations.GetBuiltInView(MFBuiltInView.MFBuiltInViewCheckedOutToCurrentUser);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                myObjectCheckedOut = null;
            }

            CyviRelAPI.View mobileSyncView;
            try
            {
                // The mobile view is requested only when the MobileApp app setting equals "true",
                // ignoring case; a missing setting compares unequal, so the view is skipped.
                if (string.Compare(ConfigurationManager.AppSettings["MobileApp"], "true", true) == 0)
                {
                    mobileSyncView = vault.ViewOperations.GetBuiltInView(MFBuiltInView.MFBuiltInViewDefaultMobiles);
                }
                else
                {
                    mobileSyncView = null;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                mobileSyncView = null;
            }

            CyviRelAPI.View bookmarksView;
            try
            {
                bookmarksView = vault.ViewOperations.GetBuiltInView(MFBuiltInView.MFBuiltInViewFavorites);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                bookmarksView = null;
            }

            CyviRelAPI.View recentlyModifiedView;
            try
            {
                recentlyModifiedView = vault.ViewOperations.GetBuiltInView(MFBuiltInView.MFBuiltInViewRecentlyAccessedByMe);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                recentlyModifiedView = null;
            }

            retVal.Add(new TaskPaneGoToItem("", "/", "Listing/vault", true));

            if (allObjectsView != null)
                retVal.Add(new TaskPaneGoToItem(allObjectsView.Name, "/V9", "Listing/CommonViewFolder", allObjectsView.Visible));

            if (myObjectCheckedOut != null)
                retVal.Add(new TaskPaneGoToItem(myObjectCheckedOut.Name, "/V5", "Listing/CommonViewFolder", myObjectCheckedOut.Visible));

            if (mobileSyncView != null)
                retVal.Add(new TaskPaneGoToItem(mobileSyncView.Name, "/V7", "Listing/CommonViewFolder", mobileSyncView.Visible));

            if (bookmarksView != null)
                retVal.Add(new TaskPaneGoToItem(bookmarksView.Name, "/V15", "Listing/favorites", bookmarksView.Visible));

            if (recentlyModifiedView != null)
                retVal.Add(new TaskPaneGoToItem(recentlyModifiedView.Name, "/V14", "Listing/CommonViewFolder", recentlyModifiedView.Visible));
            
            return retVal;
        }
	}
}
