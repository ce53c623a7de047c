/*
 * Loads the search condition settings for a vault from the registry. Conditions come from two
 * sibling keys under the site's vault configuration: those under Search are marked visible, while
 * those under Admin_Filters stay hidden and may carry an object type. Visible conditions come
 * first in the returned list. Each subkey is one condition: its named values are parsed into
 * fields, its own subkeys into checkbox options, and its label is picked for the current UI
 * culture. Every opened key is closed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MivaLia;
using PRIVITOR.Utils;

namespace CyviRel.Web.Service.Structs
{
	public class SearchConditionInfo
	{
		private const string SEARCHPATH = "\\Search";
		private const string ADMINFILTERSPATH = "\\Admin_Filters";
		private const string OBJECTTYPE = "ObjectType";

		public int Condition { get; set; }
		public string Expression { get; set; }
		public int Visible { get; set; }
		public string Label { get; set; }
		public int ExpressionType { get; set; }
		public int PropertyDef { get; set; }
		public int ValueList { get; set; }
		public string[] DefaultValues { get; set; }
		public int ObjectType { get; set; }
		public List<CheckboxValue> CheckboxValues { get; set; }

		public static List<SearchConditionInfo> GetSearchCriteriaValues(LogicContext context, string guid)
		{

			string activeSiteKey = Helper.GetSiteSpecificKey(context.CyviRelVersion, context.HttpContext.Request);

			// With site key K and vault GUID G this gives K\Vaults\G\Configurations, and then
			// \Search or \Admin_Filters is appended.
			var searchSettingsPath = activeSiteKey + @"\Vaults\" + guid +  @"\Configurations";
			string szKey = searchSettingsPath + SEARCHPATH;
			List < SearchConditionInfo > lstSearchConditionInfo = UnserializeSearchCondition(szKey, true);

			szKey = searchSettingsPath + ADMINFILTERSPATH;
			lstSearchConditionInfo.AddRange(UnserializeSearchCondition(szKey, false));

			return lstSearchConditionInfo;
		}

		/// <summary>
		/// A missing key yields an empty list rather than null, so the caller's AddRange always
		/// gets a list.
		/// </summary>
		private static List<SearchConditionInfo> UnserializeSearchCondition(string szKey, bool isVisibleProperties)
		{
			List<SearchConditionInfo> lstSearchConditionInfo = new List<SearchConditionInfo>();
			RegKey rkSearchPath = null;
			try
			{
				rkSearchPath = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, szKey, RegistryHelper.RegSAM.Read);
				if (rkSearchPath != null)
				{
					IList<string> columns = rkSearchPath.GetSubKeyNames();

					foreach (string column in columns)
					{
						RegKey rkProperty = null;
						try
						{
							rkProperty = rkSearchPath.OpenSubKey(column, RegistryHelper.RegSAM.Read);
							if (rkProperty != null)
							{
								SearchConditionInfo searchConditionInfo = new SearchConditionInfo();
								if (rkProperty.GetValue("ExpressionType") != null)
								{
									// int.Parse throws FormatException on a non-numeric value; the
									// finally blocks still close both keys before the exception
									// propagates.
									searchConditionInfo.ExpressionType = int.Parse(rkProperty.GetValue("ExpressionType").ToString());
								}
								if (rkProperty.GetValue("PropertyDef") != null)
								{
									searchConditionInfo.PropertyDef = int.Parse(rkProperty.GetValue("PropertyDef").ToString());
								}
								if (rkProperty.GetValue("ValueList") != null)
								{
									searchConditionInfo.ValueList = int.Parse(rkProperty.GetValue("ValueList").ToString());
								}
								if (rkProperty.GetValue("Condition") != null)
								{
									searchConditionInfo.Condition = int.Parse(rkProperty.GetValue("Condition").ToString());
								}

								// -1 is the default: visible conditions always keep it, because
								// only hidden filters read the ObjectType value.
								searchConditionInfo.ObjectType = -1;
								// Visible is 1 for conditions from Search, while Admin_Filters
								// entries keep 0.
								if (isVisibleProperties)
								{
									searchConditionInfo.Visible = 1;
								}
								else if (rkProperty.GetValue(OBJECTTYPE) != null)
								{
									searchConditionInfo.ObjectType = int.Parse(rkProperty.GetValue(OBJECTTYPE).ToString());
								}

								searchConditionInfo.Label = RetrieveLabelValue(rkProperty);

								if (rkProperty.GetValue("DefaultValue") != null)
								{
									string defaultValue = rkProperty.GetValue("DefaultValue").ToString();
									if (!string.IsNullOrEmpty(defaultValue))
									{
										// Stored values are split on the null character, so "a\0b"
										// gives ["a", "b"]; an empty string leaves DefaultValues
										// null.
										searchConditionInfo.DefaultValues = defaultValue.Split('\0');
									}
								}

								searchConditionInfo.CheckboxValues = RetriveCheckboxValues(rkProperty);

								// This second read runs after the checkbox values and replaces
								// DefaultValues set above, but not with an empty string.
								if (rkProperty.GetValue("DefaultValue") != null)
								{
									string defaultValue = rkProperty.GetValue("DefaultValue").ToString();
									if (!string.IsNullOrEmpty(defaultValue))
										searchConditionInfo.DefaultValues = defaultValue.Split('\0');
								}

								lstSearchConditionInfo.Add(searchConditionInfo);
							}
						}
						finally
						{
							if (rkProperty != null)
							{
								rkProperty.Close();
							}
						}
					}
				}
			}
			finally
			{
				if (rkSearchPath != null)
				{
					rkSearchPath.Close();
				}
			}

			return lstSearchConditionInfo;
		}

		/// <summary>
		/// Returns null rather than an empty list when the key has no subkeys or none of them
		/// qualifies.
		/// </summary>
		private static List<CheckboxValue> RetriveCheckboxValues(RegKey rk)
		{
			IList<string> subColumns = rk.GetSubKeyNames();
			if (subColumns.Count > 0)
			{
				List<CheckboxValue> lstCheckboxValues = new List<CheckboxValue>();
				foreach (string subColumn in subColumns)
				{
					RegKey rkInner = null;
					try
					{
						rkInner = rk.OpenSubKey(subColumn, RegistryHelper.RegSAM.Read);
						if (rkInner != null && rkInner.GetValue("Value") != null)
						{
							string value = rkInner.GetValue("Value").ToString();
							// Only numeric values such as "12" or "-3" become options; a subkey
							// holding "abc", or no Value at all, is skipped.
							if (Regex.IsMatch(value, @"^[+|-]?[0-9]+$"))
							{
								int defaultValue = 0;
								if (rkInner.GetValue("DefaultValue") != null)
								{
									// Only a stored 1 marks the option as checked; 0, 2 or any
									// other integer gives 0.
									defaultValue = (int.Parse(rkInner.GetValue("DefaultValue").ToString()) == 1) ? 1 : 0;
								}
								CheckboxValue checkboxValue = new CheckboxValue()
								{
									Value = value,
									Label = RetrieveLabelValue(rkInner),
									DefaultValue = defaultValue
								};
								lstCheckboxValues.Add(checkboxValue);
							}
						}
					}
					finally
					{
						if (rkInner != null)
						{
							rkInner.Close();
						}
					}
				}
				if (lstCheckboxValues.Count > 0)
				{
					return lstCheckboxValues;
				}
				else
				{
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns null when there is no Label value, and a single entry as stored. With several
		/// null-separated entries such as "en-US=Name\0fi-FI=Nimi", the UI culture fi-FI picks
		/// "Nimi". A culture with no entry falls back to the first entry's text after '=', here
		/// "Name".
		/// </summary>
		private static string RetrieveLabelValue(RegKey rk)
		{
			string labelValue = null;
			if (rk.GetValue("Label") != null)
			{
				labelValue = rk.GetValue("Label").ToString();
				string label = labelValue;
				string[] labels = label.Split('\0');

				if (labels.Length > 1)
				{
					string cultureInfo = CultureInfo.CurrentUICulture.Name;
					bool labelMatch = false;
					Func<string, bool> match = (translationLabel) =>
					{
						// Only an entry for exactly this culture matches, e.g. "fi-FI=" for fi-FI;
						// the last match wins.
						return translationLabel.StartsWith(cultureInfo + "=");
					};
					foreach (string translationLabel in labels.Where(match))
					{
						labelValue = translationLabel.Substring(cultureInfo.Length + 1);
						labelMatch = true;
					}
					if (!labelMatch && labels.Length > 0)
					{
						labelValue = labels[0];
						// Only the part between the first and second '=' is kept, and an entry
						// without '=' is used whole.
						string[] split = labelValue.Split(new char[] { '=' });
						if (split.Length > 1)
						{
							labelValue = split[1];
						}
					}
				}
			}
			return labelValue;
		}

		public class CheckboxValue
		{
			public string Value { get; set; }
			public string Label { get; set; }
			public int DefaultValue { get; set; }
		}

	}
}
