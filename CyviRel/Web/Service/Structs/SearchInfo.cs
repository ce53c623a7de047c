/*
 * Stores and loads per-user search preferences in the registry, under a key built from the
 * version, the vault GUID and the user ID. UnserializeSearchInfos reads four values from that key
 * and substitutes a default for each absent one. If the key itself is missing, it fills all four
 * defaults and writes them back through SerializeSearchInfos, which creates the key. The remaining
 * fields are neither read nor written by these methods.
 */
using System;
using System.Linq;
using MivaLia;
using PRIVITOR.Utils;
using Microsoft.Win32;

namespace CyviRel.Web.Service.Structs
{
	[Serializable()]
	public class SearchInfo
	{
		public const string SEARCHSETTING = "_SearchInfo";
		public string SearchIn;
		public string SearchObjectType;
		public string LookWord;
		public string AdvancedSearch;
		public string Property1;
		public string Condition1;
		public string Value1;
		public string Property2;
		public string Condition2;
		public string Value2;
		public string WithinFolder = "false";

		/// <summary>
		/// Find search info registry key from the current vault or system level.
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		private static RegKey FindSearchInfoRegKey(LogicContext context)
		{
			var vault = context.Vault;
			string vaultGuid;

			vaultGuid = vault.GetGUID();
			int userId = context.Vault.CurrentLoggedInUserID;
			// Key is per CyviRel version, vault and user, so each user keeps separate settings.
			string szKey = @"SOFTWARE\Motive\CyviRel\" +
					context.CyviRelVersion + @"\Server\GARTANO\Data\" +
					vaultGuid + @"\ViewSettings\" + userId + @"\" + SearchInfo.SEARCHSETTING;

			// The caller treats a null result as no saved settings and must close any non-null
			// key.
			RegKey rk = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, szKey, RegistryHelper.RegSAM.Read);

			return rk;
		}

		/// <summary>
		/// Create search info registry key into the current vault or system level
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static RegKey CreateSearchInfoRegKey(LogicContext context)
		{
			var vault = context.Vault;
			string vaultGuid;

			vaultGuid = vault.GetGUID();
			int userId = context.Vault.CurrentLoggedInUserID;
			// This path must match the one in FindSearchInfoRegKey exactly, or saved settings
			// would not be found again.
			string szKey = @"SOFTWARE\Motive\CyviRel\" +
					context.CyviRelVersion + @"\Server\GARTANO\Data\" +
					vaultGuid + @"\ViewSettings\" + userId + @"\" + SearchInfo.SEARCHSETTING;

			// Opened with full access so SerializeSearchInfos can write; callers must close the
			// returned key.
			RegKey rk = RegistryHelper.CreateKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, szKey, RegistryHelper.RegSAM.AllAccess);

			return rk;
		}


		/// <summary>
		/// Never returns null: every path fills SearchIn, LookWord, SearchObjectType and
		/// WithinFolder, either from the registry or from defaults.
		/// </summary>
		public static SearchInfo UnserializeSearchInfos(LogicContext context)
		{
			SearchInfo objSearchInfo = new SearchInfo();
			RegKey rk = null;

			try
			{
				// The lookup runs inside try so the key is closed on every exit, including when
				// GetValue or ToString throws.
				rk = FindSearchInfoRegKey(context);
				if (rk != null)
				{
					if (rk.GetValue("SearchIn") != null)
					{
						objSearchInfo.SearchIn = rk.GetValue("SearchIn").ToString();
					}
					else
					{
						// Each absent value gets its own default, so a partly written key still
						// yields a complete object.
						objSearchInfo.SearchIn = "SearchInBoth";
					}

					if (rk.GetValue("LookWord") != null)
					{
						objSearchInfo.LookWord = rk.GetValue("LookWord", 16).ToString();
					}
					else
					{
						objSearchInfo.LookWord = "AllWords";
					}

					if (rk.GetValue("SearchObjectType") != null)
					{
						objSearchInfo.SearchObjectType = rk.GetValue("SearchObjectType", 120).ToString();
					}
					else
					{
						objSearchInfo.SearchObjectType = "-1";
					}
					if (rk.GetValue("WithinFolder") != null)
					{
						objSearchInfo.WithinFolder = rk.GetValue("WithinFolder", 120).ToString();
					}
					else
					{
						objSearchInfo.WithinFolder = "False";
					}
				}
				else
				{
					objSearchInfo.SearchIn = "SearchInBoth";
					objSearchInfo.LookWord = "AllWords";
					objSearchInfo.SearchObjectType = "-1";
					objSearchInfo.WithinFolder = "False";

					// Writing the defaults means the next call finds the key and reads them back
					// instead of writing them again.
					SerializeSearchInfos(context, objSearchInfo);
				}
			}
			finally
			{
				if (rk != null)
				{
					rk.Close();
				}

				rk = null;
			}

			return objSearchInfo;
		}

		/// <summary>
		/// Writes only SearchObjectType, SearchIn, LookWord and WithinFolder, each as a string
		/// value, replacing any earlier values.
		/// </summary>
		public static void SerializeSearchInfos(LogicContext context, SearchInfo searchInfo)
		{
			RegKey rk = null;
			try
			{
				rk = CreateSearchInfoRegKey(context);

				rk.SetValue("SearchObjectType", searchInfo.SearchObjectType, RegistryValueKind.String);
				rk.SetValue("SearchIn", searchInfo.SearchIn, RegistryValueKind.String);
				rk.SetValue("LookWord", searchInfo.LookWord, RegistryValueKind.String);
				rk.SetValue("WithinFolder", searchInfo.WithinFolder, RegistryValueKind.String);
			}
			finally
			{
				if (rk != null)
				{
					rk.Close();
				}

				rk = null;
			}
		}
	}
}
