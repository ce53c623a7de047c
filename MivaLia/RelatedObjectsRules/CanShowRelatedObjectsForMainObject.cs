/*
 * Reads the rules that decide whether related objects are shown for a main object, matched by the
 * main object's type and by the type of its parent. ReadRelatedObjectsRules opens the
 * CanShowRelatedObjectsForMainObject subkey under the vault's relationship rule key and creates
 * one rule per subkey through GetCanShowRelatedObjectsForMainObjectRule. It fills each rule with
 * ReadFromRegistry, closing each subkey and then the parent key.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using System.Web;

using PRIVITOR.Utils;

namespace MivaLia.RelatedObjectsRules
{
	public sealed class CanShowRelatedObjectsForMainObject : RelatedObjectsRule
	{
		List<int> mainObjectTypeList;
		List<int> parentOfMainObjectTypeList;

		public List<int> MainObjectTypeList
		{
			get { return mainObjectTypeList; }
			set { mainObjectTypeList = value; }
		}

		public List<int> ParentOfMainObjectTypeList
		{
			get { return parentOfMainObjectTypeList; }
			set { parentOfMainObjectTypeList = value; }
		}


		public static List<CanShowRelatedObjectsForMainObject> ReadRelatedObjectsRules(LogicContext logicContext)
		{
			// This dereferences logicContext.Vault, so the context must already have a vault; a
			// null vault throws NullReferenceException before any registry access.
			string regPath = Helper.GetRelationshipRuleKey( logicContext.CyviRelVersion, logicContext.Vault.Name );
			regPath += @"\CanShowRelatedObjectsForMainObject";

			RegistryKey rulesKey = Registry.LocalMachine.OpenSubKey(regPath);

			List<CanShowRelatedObjectsForMainObject> list = new List<CanShowRelatedObjectsForMainObject>();
			if (rulesKey == null)
			{
				return list;
			}

			foreach (string name in rulesKey.GetSubKeyNames())
            {
                CanShowRelatedObjectsForMainObject rule;
                using (RegistryKey ruleKey = rulesKey.OpenSubKey(name))
                {
                    rule = GetCanShowRelatedObjectsForMainObjectRule();
                    rule.ReadFromRegistry(ruleKey);
                }
                list.Add(rule);
            }
			rulesKey.Close();

			return list;
		}

		public static CanShowRelatedObjectsForMainObject GetCanShowRelatedObjectsForMainObjectRule()
		{
			return new CanShowRelatedObjectsForMainObject();
		}

		public override void ReadFromRegistry(RegistryKey key)
		{
			base.ReadFromRegistry(key);

			// Each GetValue runs twice, once to test for presence and once to read the value, and
			// absent values leave the lists null rather than empty.
			if (key.GetValue("MainObjectType") != null)
			{
				MainObjectTypeList = ReadNumbersFromRegistry(key.GetValue("MainObjectType").ToString());
			}
			if (key.GetValue("ParentOfMainObjectType") != null)
			{
				ParentOfMainObjectTypeList = ReadNumbersFromRegistry(key.GetValue("ParentOfMainObjectType").ToString());
			}
			if (key.GetValue("CanShow") != null)
			{
				CanShow = (int)key.GetValue("CanShow");
			}
			if (key.GetValue("Enabled") != null)
			{
				Enabled = (int)key.GetValue("Enabled");
			}
		}
	}
}
