/*
 * Serializable description of a vault view, plus a small per-user store of view state in the
 * registry. The constructor and ParseCollection copy COM views. UnserializeSearchInfos and
 * SerializeViewInfo read and write two string values, ActiveView and IsSearch. These live under a
 * key built from the version, vault GUID, user ID and the _ViewInfo name. Reading for a user who
 * has no key yet creates it with the defaults, so the first read also writes.
 */
using System;
using System.Xml.Serialization;

using PRIVITOR;
using PRIVITOR.Utils;
using System.Xml.XPath;
using System.Collections.Generic;
using CyviRel.Web.Service.Structs.Input;
using System.ComponentModel;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	/// <summary>
	/// Represents single view
	/// </summary>
	[Serializable]
    public class View : IName
	{
		/// <summary>
		/// Last segment of the registry path, shared by the find and create helpers so both address
		/// the same key.
		/// </summary>
		public const String VIEWINFO = "_ViewInfo";

		private String name;

		/// <summary>
		/// View ID
		/// </summary>
		public Int32 ID;
		public Boolean Common;
		public Int32 Parent;
		[DefaultValue(false)]
		public Boolean ViewCollection;
		public Int32 Depth;
		public ViewLocation ViewLocation;
		private String activeView;
		private String isSearch;
		public String SearchIn;

		/// <summary>
		/// Creates structure for the JSON from the COM interface
		/// </summary>
		/// <param name="view"></param>
		public View(CyviRelAPI.View view)
		{
			ID = view.ID;
			Name = view.Name;
			Common = view.Common;

			// Parent and ViewLocation are filled only for views that have a parent; otherwise they
			// stay 0 and null.
			if (view.HasParent)
			{
				Parent = view.Parent;
				ViewLocation = new ViewLocation(view.ViewLocation);
			}
            ViewCollection = view.ViewType == MFViewType.MFViewTypeCollection;
			// Depth is the number of grouping levels in the view.
			Depth = view.Levels.Count;
		}

		public View() { }

		public static View[] ParseCollection(CyviRelAPI.Views views)
		{
			List<View> output = new List<View>();

			foreach (CyviRelAPI.View view in views)
			{
				output.Add(new View(view));
			}

			return output.ToArray();
		}

        public static View[] ParseCollection(IEnumerable<CyviRelAPI.View> views)
        {
            List<View> output = new List<View>();

            foreach (CyviRelAPI.View view in views)
            {
                output.Add(new View(view));
            }

            return output.ToArray();
        }

		/// <summary>
		/// Name of the view shown in the vault
		/// Implements <see cref="IName" />
		/// </summary>
		public String Name
		{
			get { return name; }
			set { name = value; }
		}

		public String ActiveView
		{
			get { return activeView; }
			set { activeView = value; }
		}


		/// <summary>
		/// Held as text, "true" or "false", matching how it is stored in the registry.
		/// </summary>
		public String IsSearch
		{
			get { return isSearch; }
			set { isSearch = value; }
		}

		#region serialization to/from registry

        /// <summary>
        /// Opens the key read-only and may return null when it doesn't exist; the caller closes it.
        /// </summary>
        private static RegKey FindViewInfoRegKey(MivaLia.LogicContext context)
        {
		    CyviRelAPI.Vault vault = context.Vault;
		    string vaultID = vault.GetGUID();
            int userID = context.Vault.CurrentLoggedInUserID;

            String regPath = @"SOFTWARE\Motive\CyviRel\" + context.CyviRelVersion + @"\Server\GARTANO\Data\" + vaultID + @"\ViewSettings\" + userID + @"\" + VIEWINFO;
            RegKey regKey = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, regPath, RegistryHelper.RegSAM.Read);

            return regKey;
        }

        /// <summary>
        /// Creates the key with full access for writing; the caller closes it.
        /// </summary>
        public static RegKey CreateViewInfoRegKey(MivaLia.LogicContext context)
        {
            CyviRelAPI.Vault vault = context.Vault;
            string vaultID = vault.GetGUID();
            int userID = context.Vault.CurrentLoggedInUserID;

            String regPath = @"SOFTWARE\Motive\CyviRel\" + context.CyviRelVersion + @"\Server\GARTANO\Data\" + vaultID + @"\ViewSettings\" + userID + @"\" + VIEWINFO;
            RegKey regKey = RegistryHelper.CreateKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, regPath, RegistryHelper.RegSAM.AllAccess);
            return regKey;
        }

		/// <summary>
		/// takes view data from registry, serializes it from JSON format into .NET object
		/// </summary>
        public static View UnserializeSearchInfos(MivaLia.LogicContext context)
        {
            View viewInfo = new View();
            RegKey regKey = null;
            try
            {
			    regKey = FindViewInfoRegKey(context);

                if (regKey != null)
                {
                    // A missing value falls back to its default ("/" or "false") for this read
                    // only; it is not written back.
                    if (regKey.GetValue("ActiveView")!=null)
                        viewInfo.ActiveView = regKey.GetValue("ActiveView").ToString();
                    else
                        viewInfo.ActiveView = "/";


                    if (regKey.GetValue("IsSearch")!=null)
                        viewInfo.IsSearch = regKey.GetValue("IsSearch").ToString();
                    else
                        viewInfo.IsSearch = "false";
                }
                else
                {
                    // No key yet: the defaults are returned and also persisted, which creates the
                    // key.
                    viewInfo.ActiveView = "/";
                    viewInfo.IsSearch = "false";
                    SerializeViewInfo(context, viewInfo);
                }
            }
            finally
            {
                if(regKey!=null)
                    regKey.Close();
                regKey = null;
            }

            return viewInfo;
        }


        /// <summary>
        /// Writes this View data to view registry - specified by FolderPath
        /// </summary>
        public static void SerializeViewInfo(MivaLia.LogicContext context, View viewInfo)
        {
            RegKey regKey = null;
            try
            {
                // Both values are overwritten on every call.
                regKey = CreateViewInfoRegKey(context);

                regKey.SetValue("ActiveView", viewInfo.ActiveView, Microsoft.Win32.RegistryValueKind.String);
                regKey.SetValue("IsSearch", viewInfo.IsSearch, Microsoft.Win32.RegistryValueKind.String);
            }
            finally
            {
                if (regKey != null)
                    regKey.Close();

                regKey = null;
            }
        }
		#endregion

	}
}
