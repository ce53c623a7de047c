/*
 * Describes when a create-related-object link may be shown, matched by main, related and
 * parent-of-main object type lists. ReadRelatedObjectsRules builds one rule per registry subkey,
 * and ReadFromRegistry fills each rule from named values after the base class reads View. Any
 * value that is not present leaves its list property null, CanShow null and Enabled 0.
 */
using System.Collections.Generic;
using Microsoft.Win32;

using PRIVITOR.Utils;

namespace MivaLia.RelatedObjectsRules
{
	public sealed class CanShowCreateRelatedObjectLink : RelatedObjectsRule
	{
		List<int> relatedObjectTypes;
		List<int> mainObjectTypes;
        List<int> parentOfMainObjectTypes;

		public List<int> RelatedObjectTypes
		{
			get { return relatedObjectTypes; }
			set { relatedObjectTypes = value; }
		}

		public List<int> MainObjectTypes
		{
			get { return mainObjectTypes; }
			set { mainObjectTypes = value; }
		}
		
		public List<int> ParentOfMainObjectTypes
		{
			get { return parentOfMainObjectTypes; }
			set { parentOfMainObjectTypes = value; }
		}

		public override void ReadFromRegistry(RegistryKey key)
		{
			base.ReadFromRegistry(key);

			// The registry value names are singular although the properties are plural; a value
			// such as "3,7" yields [3, 7].
			if (key.GetValue("MainObjectType") != null)
			{
				MainObjectTypes = ReadNumbersFromRegistry(key.GetValue("MainObjectType").ToString());
			}
			if (key.GetValue("RelatedObjectType") != null)
			{
				RelatedObjectTypes = ReadNumbersFromRegistry(key.GetValue("RelatedObjectType").ToString());
			}
            if (key.GetValue("ParentOfMainObjectType") != null)
			{
				ParentOfMainObjectTypes = ReadNumbersFromRegistry(key.GetValue("ParentOfMainObjectType").ToString());
			}
			if (key.GetValue("CanShow") != null)
			{
				// CanShow is kept as a boxed int in the base class's object property, and like
				// Enabled it must be a DWORD or the cast throws.
				CanShow = (int)key.GetValue("CanShow");
			}
			if (key.GetValue("Enabled") != null)
			{
				Enabled = (int)key.GetValue("Enabled");
			}
		}

		public static List<CanShowCreateRelatedObjectLink> ReadRelatedObjectsRules(LogicContext logicContext)
		{
			string regPath = Helper.GetRelationshipRuleKey( logicContext.CyviRelVersion, logicContext.Vault.Name );
			// Rules are read from the CanPlaceRelatedObjectUnderGroupLabel subkey, so every rule
			// defined there is also loaded as a link rule, using whichever of these value names it
			// has.
			regPath += @"\CanPlaceRelatedObjectUnderGroupLabel"; // We use the same types

			RegistryKey rulesKey = Registry.LocalMachine.OpenSubKey(regPath);

			List<CanShowCreateRelatedObjectLink> list = new List<CanShowCreateRelatedObjectLink>();
			// With no rules key the result is an empty list rather than null.
			if (rulesKey == null)
			{
				return list;
			}

			foreach (string name in rulesKey.GetSubKeyNames())
            {
                CanShowCreateRelatedObjectLink rule;
                using (RegistryKey ruleKey = rulesKey.OpenSubKey(name))
                {
                    rule = GetRule();
                    rule.ReadFromRegistry(ruleKey);
                }
				list.Add(rule);
			}

			return list;
		}

		public static CanShowCreateRelatedObjectLink GetRule()
		{
			return new CanShowCreateRelatedObjectLink();
		}
	}
}
