/*
 * Builds the relationship-display rules for the current vault from the registry.
 * ReadRelatedObjectsRules opens the vault's relationship-rule key and turns each subkey into one
 * rule. Each rule is created by the factory method, and ReadFromRegistry then fills it. Type
 * lists, property definitions and match flags are assigned only when the matching registry value
 * exists, so any value that is absent leaves its property null.
 */
using System.Collections.Generic;
using Microsoft.Win32;

using PRIVITOR.Utils;

namespace MivaLia.RelatedObjectsRules
{
	/// <summary>
	/// Rule deciding whether a relationship is shown as a related object, matched on object types,
	/// parent types and property definitions.
	/// </summary>
	public sealed class CanShowRelationshipAsRelatedObject : RelatedObjectsRule
	{
		/// <summary>
		/// The lists stay null unless the matching registry value exists, so callers can tell a
		/// null list from one parsed from a value.
		/// </summary>
		List<int> mainObjectTypes;
		List<int> relatedObjectTypes;
		List<int> parentOfMainObjectTypes;
		List<int> propertyDefs;
		object matchFromRelationships;
		object matchToRelationships;
		object matchRecursiveRelatedObjectOnly;

		public List<int> MainObjectTypes
		{
			get { return mainObjectTypes; }
			set { mainObjectTypes = value; }
		}

		public List<int> RelatedObjectTypes
		{
			get { return relatedObjectTypes; }
			set { relatedObjectTypes = value; }
		}

		public List<int> ParentOfMainObjectTypes
		{
			get { return parentOfMainObjectTypes; }
			set { parentOfMainObjectTypes = value; }
		}

		public List<int> PropertyDefs
		{
			get { return propertyDefs; }
			set { propertyDefs = value; }
		}

		public object MatchFromRelationships
		{
			get { return matchFromRelationships; }
			set { matchFromRelationships = value; }
		}

		public object MatchToRelationships
		{
			get { return matchToRelationships; }
			set { matchToRelationships = value; }
		}

		public object MatchRecursiveRelatedObjectOnly
		{
			get { return matchRecursiveRelatedObjectOnly; }
			set { matchRecursiveRelatedObjectOnly = value; }
		}


		public static List<CanShowRelationshipAsRelatedObject> ReadRelatedObjectsRules(LogicContext logicContext)
		{
			// Vault.Name is read here, so a context with no vault throws before any registry
			// access.
			string regPath = Helper.GetRelationshipRuleKey( logicContext.CyviRelVersion, logicContext.Vault.Name );
			regPath += @"\CanShowRelationshipAsRelatedObject";

			RegistryKey rulesKey = Registry.LocalMachine.OpenSubKey(regPath);

			List<CanShowRelationshipAsRelatedObject> list = new List<CanShowRelationshipAsRelatedObject>();
			// A missing rule key yields an empty list.
			if (rulesKey == null)
			{
				return list;
			}

			// Each subkey becomes one rule, in the order GetSubKeyNames returns the names; each
			// subkey is disposed as soon as its values have been read.
			foreach (string name in rulesKey.GetSubKeyNames())
			{
			    CanShowRelationshipAsRelatedObject rule;
			    using (RegistryKey ruleKey = rulesKey.OpenSubKey(name))
			    {
			        rule = GetCanShowRelationshipAsRelatedObjectRule();
			        rule.ReadFromRegistry(ruleKey);
			    }
			    list.Add(rule);
			}

			return list;
		}

		public override void ReadFromRegistry(RegistryKey key)
		{
			// The base class reads its part of the key first; any property assigned below after
			// that keeps the value read here.
			base.ReadFromRegistry(key);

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
			if (key.GetValue("PropertyDef") != null)
			{
				PropertyDefs = ReadNumbersFromRegistry(key.GetValue("PropertyDef").ToString());
			}
			// These match flags are DWORDs stored boxed as object; they stay null when absent, so
			// callers can tell an unset flag from 0.
			if (key.GetValue("MatchFromRelationships") != null)
			{
				// A non-DWORD registry value throws at this cast.
				MatchFromRelationships = (int)key.GetValue("MatchFromRelationships");
			}
			if (key.GetValue("MatchToRelationships") != null)
			{
				MatchToRelationships = (int)key.GetValue("MatchToRelationships");
			}
			if (key.GetValue("MatchRecursiveRelatedObjectOnly") != null)
			{
				MatchRecursiveRelatedObjectOnly = (int)key.GetValue("MatchRecursiveRelatedObjectOnly");
			}
			if (key.GetValue("CanShow") != null)
			{
				// CanShow and Enabled are cast to int as well, so a string-typed value throws
				// InvalidCastException.
				CanShow = (int)key.GetValue("CanShow");
			}
			if (key.GetValue("Enabled") != null)
			{
				Enabled = (int)key.GetValue("Enabled");
			}
		}

		/// <summary>
		/// Used by ReadRelatedObjectsRules for each subkey; the new rule has every list and flag
		/// null until ReadFromRegistry fills it.
		/// </summary>
		public static CanShowRelationshipAsRelatedObject GetCanShowRelationshipAsRelatedObjectRule()
		{
			return new CanShowRelationshipAsRelatedObject();
		}

	}
}
