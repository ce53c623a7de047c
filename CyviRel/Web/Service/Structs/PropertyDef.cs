/*
 * Copies a property definition from the API into a flat, serializable object, together with
 * permissions computed for the session. Both constructors copy the same fields, but only the one
 * taking a LogicContext also fills IsCreatePermissionAllowed. Two fields repeat other values under
 * the names a client script reads. The non-generic IComparable implementation lets arrays of these
 * be ordered with Array.Sort.
 */
using System;
using MivaLia;
using CyviRelAPI;
using System.ComponentModel;

namespace CyviRel.Web.Service.Structs
{
	/// <summary>
	/// Defines an individual property def
	/// </summary>
	[Serializable()]
	public class PropertyDef : IComparable
	{
		#region Constructor
		/// <summary>
		/// Takes the session directly, so IsCreatePermissionAllowed is not set here and stays
		/// false.
		/// </summary>
		public PropertyDef(CyviRelAPI.PropertyDef propertyDef, CyviRelAPI.SessionInfo session)
		{
			this.Permissions = new Permissions(propertyDef, session);

			this.AllObjectTypes = propertyDef.AllObjectTypes;
			this.AutomaticValueType = propertyDef.AutomaticValueType;
			this.BasedOnValueList = propertyDef.BasedOnValueList;
			this.ContentType = propertyDef.ContentType;
			this.DataType = propertyDef.DataType;
			this.DependencyPD = propertyDef.DependencyPD;
			this.DependencyRelation = propertyDef.DependencyRelation;
			this.GUID = propertyDef.GUID;
			this.ID = propertyDef.ID;
			this.Name = propertyDef.Name;
			this.ObjectType = propertyDef.ObjectType;
			// The owner definition is converted by constructing an OwnerProperty from it.
			this.OwnerPropertyDef = new OwnerProperty(propertyDef.OwnerPropertyDef);
			this.Predefined = propertyDef.Predefined;
			this.SortAscending = propertyDef.SortAscending;
			// A null filter counts as none: null gives false, a filter with 0 entries gives false,
			// and one with 2 entries gives true.
			this.HasStaticFilter = propertyDef.StaticFilter != null ? propertyDef.StaticFilter.Count > 0 : false;
			this.ThisIsConflictPD = propertyDef.ThisIsConflictPD;
			this.ThisIsDefaultPD = propertyDef.ThisIsDefaultPD;
			this.ThisIsOwnerPD = propertyDef.ThisIsOwnerPD;
			this.UpdateType = propertyDef.UpdateType;
			this.ValueList = propertyDef.ValueList;
			this.ValueListSortingType = propertyDef.ValueListSortingType;
			this.AutomaticValue = propertyDef.AutomaticValue;

			// Old client js code uses some odd properties names for class
			this.IsOwnerPropertyDef = propertyDef.ThisIsOwnerPD;
			this.SortingType = propertyDef.ValueListSortingType;
		}

		/// <summary>
		/// Copies the same fields as the session constructor, and adds a create-access check
		/// against the definition's ACL using the vault's session.
		/// </summary>
		public PropertyDef(CyviRelAPI.PropertyDef propertyDef, LogicContext logicContext)
		{
			this.Permissions = new Permissions(propertyDef, logicContext.Vault.SessionInfo);
			// Without an ACL the check is skipped and IsCreatePermissionAllowed stays false.
			if (propertyDef.AccessControlList != null)
			{
				this.IsCreatePermissionAllowed = logicContext.Vault.SessionInfo.CheckObjectTypeAccess(propertyDef.AccessControlList, MFObjectTypeAccess.MFObjectTypeAccessCreate);
			}
			this.AllObjectTypes = propertyDef.AllObjectTypes;
			this.AutomaticValueType = propertyDef.AutomaticValueType;
			this.BasedOnValueList = propertyDef.BasedOnValueList;
			this.ContentType = propertyDef.ContentType;
			this.DataType = propertyDef.DataType;
			this.DependencyPD = propertyDef.DependencyPD;
			this.DependencyRelation = propertyDef.DependencyRelation;
			this.GUID = propertyDef.GUID;
			this.ID = propertyDef.ID;
			this.Name = propertyDef.Name;
			this.ObjectType = propertyDef.ObjectType;
			this.OwnerPropertyDef = new OwnerProperty(propertyDef.OwnerPropertyDef);
			this.Predefined = propertyDef.Predefined;
			this.SortAscending = propertyDef.SortAscending;
			this.HasStaticFilter = propertyDef.StaticFilter != null ? propertyDef.StaticFilter.Count > 0 : false;
			this.ThisIsConflictPD = propertyDef.ThisIsConflictPD;
			this.ThisIsDefaultPD = propertyDef.ThisIsDefaultPD;
			this.ThisIsOwnerPD = propertyDef.ThisIsOwnerPD;
			this.UpdateType = propertyDef.UpdateType;
			this.ValueList = propertyDef.ValueList;
			this.ValueListSortingType = propertyDef.ValueListSortingType;
			this.AutomaticValue = propertyDef.AutomaticValue;

			// Old client js code uses some odd properties names for class
			this.IsOwnerPropertyDef = propertyDef.ThisIsOwnerPD;
			this.SortingType = propertyDef.ValueListSortingType;
		}
		/// <summary>
		/// Needed by serializers that create the object first and fill its fields afterwards; every
		/// field keeps its default.
		/// </summary>
		public PropertyDef()
		{
		}
		#endregion Constructor

		#region IComparable Members
		/// <summary>
		/// Sorts first by name, then by ID
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		int IComparable.CompareTo(object obj)
		{
			// A null or non-PropertyDef argument falls through to return 0, so it sorts as equal
			// to this one.
			PropertyDef propDef = obj as PropertyDef;
			if (propDef != null)
			{
				// String.Compare is culture-sensitive and orders a null name before any non-null
				// name.
				int result = String.Compare(Name, propDef.Name);
				if (result != 0)
				{
					return result;
				}
				// Equal names fall back to ID: "Date"/5 against "Date"/9 gives -1, and the same
				// name with the same ID gives 0.
				if (ID < propDef.ID)
				{
					return -1;
				}
				else if (ID > propDef.ID)
				{
					return 1;
				}
			}

			return 0;
		}
		#endregion IComparable Members

		#region Properties
		/// <summary>
		/// DefaultValue(false) marks false as the default value for serializers that honour the
		/// attribute.
		/// </summary>
		[DefaultValue(false)]
		public bool IsCreatePermissionAllowed;
		public Permissions Permissions;
		[DefaultValue(false)]
		public bool AllObjectTypes;
		public string AutomaticValue;
		public MFAutomaticValueType AutomaticValueType;
		[DefaultValue(false)]
		public bool BasedOnValueList;
		public MFContentType ContentType;
		public MFDataType DataType;
		public int DependencyPD;
		public MFDependencyRelation DependencyRelation;
		public string GUID;
		public int ID;
		public string Name;
		public int ObjectType;
		public OwnerProperty OwnerPropertyDef;
		[DefaultValue(false)]
		public bool Predefined;
		public bool SortAscending;
		[DefaultValue(false)]
		public bool HasStaticFilter;
		[DefaultValue(false)]
		public bool ThisIsConflictPD;
		[DefaultValue(false)]
		public bool ThisIsDefaultPD;
		[DefaultValue(false)]
		public bool ThisIsOwnerPD;
		public MFUpdateType UpdateType;
		public int ValueList;
		public MFValueListSortingType ValueListSortingType;

		// Duplicated properties that JS client can actually use
		public bool IsOwnerPropertyDef;
		public MFValueListSortingType SortingType;
		#endregion Properties
	}
}
