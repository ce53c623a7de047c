/*
 * Converts vault object types into serializable objects for the web service. The vault-based
 * constructor copies each scalar setting from a CyviRelAPI.ObjType, fills the read-only property
 * lists only for external types, and wraps every browsing target. ParseCollection applies that
 * constructor to each item of a vault collection, and IComparable orders the results by name, then
 * by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.ComponentModel;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	/// <summary>
	/// Sorted by name, then by ID, so equal names still have a stable order.
	/// </summary>
	[Serializable]
	public class ObjType : IComparable
	{
		/// <summary>
		/// Holds the vault's singular name and is the primary sort key in CompareTo.
		/// </summary>
		public string Name;
		public string NamePlural;
		public int ID;
		[DefaultValue(false)]
		public bool CanHaveFiles;
		[DefaultValue(false)]
		public bool HasOwner;
		public int Owner;
		[DefaultValue(false)]
		public bool Hierarchial;
		[DefaultValue(false)]
		public bool RealObjectType;
		[DefaultValue(false)]
		public bool ShowInTaskPane;
		/// <summary>
		/// The vault constructor always sets this to an array, empty when the vault type has no
		/// browsing targets; the parameterless constructor leaves it null.
		/// </summary>
		public ObjectTypeTargetForBrowsing[] objectTypeTargetsForBrowsing;
		[DefaultValue(false)]
		public bool AllowAdding;
		public int DefaultPropertyDef;
		public int OwnerPropertyDef;
		[DefaultValue(false)]
		public bool External;
		/// <summary>
		/// Both read-only lists stay null unless External is true, so readers must check for null.
		/// </summary>
		public List<int> ReadOnlyPropertiesDuringUpdate;
		public List<int> ReadOnlyPropertiesDuringInsert;
		public List<AccessControlEntry > AccessControlList;
		public AccessControlList DefaultAccessControlList;
		public AccessControlList AccessControlList1;
		public NamedACL DefaultNameACL;
		public ObjType(CyviRelAPI.ObjType objType)
		{
			Name = objType.NameSingular;
			NamePlural = objType.NamePlural;
			ID = objType.ID;
			CanHaveFiles = objType.CanHaveFiles;
			HasOwner = objType.HasOwnerType;
			Hierarchial = objType.Hierarchical;
			// Owner is copied even when HasOwner is false, so check HasOwner before using it.
			Owner = objType.OwnerType;
			RealObjectType = objType.RealObjectType;
			ShowInTaskPane = objType.ShowCreationCommandInTaskPane;
			AllowAdding = objType.AllowAdding;
			DefaultPropertyDef = objType.DefaultPropertyDef;
			OwnerPropertyDef = objType.OwnerPropertyDef;
			External = objType.External;
			// Read-only property lists are filled only for external types; for other types they
			// stay null.
			if (External == true)
			{
				IEnumerator enumerator = objType.ReadOnlyPropertiesDuringUpdate.GetEnumerator();
				this.ReadOnlyPropertiesDuringUpdate = new List<int>();
				while (enumerator.MoveNext())
				{
					// The vault enumerator yields untyped items, so each is converted to int.
					this.ReadOnlyPropertiesDuringUpdate.Add(Convert.ToInt32(enumerator.Current));
				}
				enumerator = objType.ReadOnlyPropertiesDuringInsert.GetEnumerator();
				this.ReadOnlyPropertiesDuringInsert = new List<int>();
				while (enumerator.MoveNext())
				{
					this.ReadOnlyPropertiesDuringInsert.Add(Convert.ToInt32(enumerator.Current));
				}
			}
			// The targets are gathered in vault order in a list, then stored as an array.
			List<ObjectTypeTargetForBrowsing> targetsForBrowsing = new List<ObjectTypeTargetForBrowsing>();
			foreach (CyviRelAPI.ObjectTypeTargetForBrowsing mfTargetForBrowsing in objType.ObjectTypeTargetsForBrowsing)
			{
				ObjectTypeTargetForBrowsing targetForBrowsing = new ObjectTypeTargetForBrowsing(mfTargetForBrowsing);
				targetsForBrowsing.Add(targetForBrowsing);
			}
			objectTypeTargetsForBrowsing = targetsForBrowsing.ToArray();
		}
		/// <summary>
		/// Leaves every field at its default, so the lists and arrays are null.
		/// </summary>
		public ObjType()
		{
		}
		/// <summary>
		/// Keeps the vault's enumeration order; the result is not sorted by name here.
		/// </summary>
		public static List<ObjType> ParseCollection(CyviRelAPI.ObjTypes objTypes)
		{
			List<ObjType> objTypeColl = new List<ObjType>();
			foreach (CyviRelAPI.ObjType objType in objTypes)
			{
				objTypeColl.Add(new ObjType(objType));
			}
			return objTypeColl;
		}
		/// <summary>
		/// Comparison is culture-sensitive and case-sensitive; a null or non-ObjType argument
		/// compares as equal.
		/// </summary>
		int IComparable.CompareTo(object obj)
		{
			ObjType other = obj as ObjType;
			if (other != null)
			{
				// String.Compare sorts a null name before any non-null name, and two null names
				// compare equal.
				int compareValue = String.Compare(this.Name, other.Name);
				if (compareValue != 0)
				{
					return compareValue;
				}
				else
				{
					// Equal names fall back to ID, for example two types named "Document" with IDs
					// 2 and 7 give -1, so ID 2 comes first.
					if (this.ID < other.ID)
						return -1;
					if (this.ID > other.ID)
						return 1;
					return 0;
				}
			}
			return 0;
		}
	}
}
