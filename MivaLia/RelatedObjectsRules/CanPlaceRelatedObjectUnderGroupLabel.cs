/*
 * Loads the CanPlaceRelatedObjectUnderGroupLabel rules for the current vault from the local
 * machine registry, one rule per subkey under the vault's relationship rule key.
 * ReadRelatedObjectsRules walks the subkeys, creates each rule through GetRule and lets
 * ReadFromRegistry fill it, with the base class reading the shared View list first.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using System.Web;

using PRIVITOR.Utils;

namespace MivaLia.RelatedObjectsRules
{
	public sealed class CanPlaceRelatedObjectUnderGroupLabel : RelatedObjectsRule
	{
		List<int> relatedObjectType;
		List<int> mainObjectType;
		/// <summary>
		/// Stays 0 unless the rule key holds a CanPlaceUnderGroupLabel value.
		/// </summary>
		int canPlaceUnderGroupLabel;

		public List<int> RelatedObjectType
		{
			get { return relatedObjectType; }
			set { relatedObjectType = value; }
		}

		public List<int> MainObjectType
		{
			get { return mainObjectType; }
			set { mainObjectType = value; }
		}

		public int CanPlaceUnderGroupLabel
		{
			get { return canPlaceUnderGroupLabel; }
			set { canPlaceUnderGroupLabel = value; }
		}
		
		public static List<CanPlaceRelatedObjectUnderGroupLabel> ReadRelatedObjectsRules(LogicContext logicContext)
		{
			string regPath = Helper.GetRelationshipRuleKey( logicContext.CyviRelVersion, logicContext.Vault.Name );
			regPath += @"\CanPlaceRelatedObjectUnderGroupLabel";

			RegistryKey rulesKey = Registry.LocalMachine.OpenSubKey(regPath);

			List<CanPlaceRelatedObjectUnderGroupLabel> list = new List<CanPlaceRelatedObjectUnderGroupLabel>();
			// A missing rules key is not an error, so the caller gets an empty list rather than
			// null.
			if (rulesKey == null)
			{
				return list;
			}

			foreach (string name in rulesKey.GetSubKeyNames())
            {
                CanPlaceRelatedObjectUnderGroupLabel rule;
                // The using block closes each rule key as soon as its values are read, and the
                // rule keeps only the parsed lists and numbers.
                using (RegistryKey ruleKey = rulesKey.OpenSubKey(name))
                {
                    rule = GetRule();
                    rule.ReadFromRegistry(ruleKey);
                }

				list.Add(rule);
			}
			rulesKey.Close();

			return list;
		}

		public static CanPlaceRelatedObjectUnderGroupLabel GetRule()
		{
			return new CanPlaceRelatedObjectUnderGroupLabel();
		}

		public override void ReadFromRegistry(RegistryKey key)
		{
			base.ReadFromRegistry(key);

			if (key.GetValue("MainObjectType") != null)
			{
				MainObjectType = ReadNumbersFromRegistry(key.GetValue("MainObjectType").ToString());
			}
			if (key.GetValue("RelatedObjectType") != null)
			{
				RelatedObjectType = ReadNumbersFromRegistry(key.GetValue("RelatedObjectType").ToString());
			}
			if (key.GetValue("CanPlaceUnderGroupLabel") != null)
			{
				// Values are unboxed straight to int, so they must be stored as DWORDs; a string
				// value here throws InvalidCastException.
				CanPlaceUnderGroupLabel = (int)key.GetValue("CanPlaceUnderGroupLabel");
			}
			if (key.GetValue("Enabled") != null)
			{
				Enabled = (int)key.GetValue("Enabled");
			}
		}
	}
}
