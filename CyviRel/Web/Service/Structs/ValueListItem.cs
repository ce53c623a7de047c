/*
 * Serializable copy of a value list item, built from the COM object and convertible back with
 * ToMFType. ParseCollection wraps each item of a COM collection in enumeration order.
 * UpdateAutomaticPermissionFlag must be called separately, because the constructors leave
 * HasAutomaticPermission false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using PRIVITOR.Utils;
using System.ComponentModel;

namespace CyviRel.Web.Service.Structs
{
	[Serializable]
	public class ValueListItem
	{
		public String Name;
		public Int32 ID;
		public Int32 ParentID;
		public Int32 OwnerID;
		public Boolean HasParent;
		[DefaultValue(false)]
		public Boolean HasOwner;
		public Int32 ValueListID;
		public String DisplayID;
		public AccessControlList ACLForObjects=null;
		public System.Array Icon;
		public Boolean HasIcon;
		[DefaultValue(false)]
		public Boolean HasAutomaticPermission;

		public ValueListItem(CyviRelAPI.ValueListItem item, CyviRelAPI.Vault currentVault) {
			Name = item.Name;
			ID = item.ID;
			ParentID = item.ParentID;
			OwnerID = item.OwnerID;
			HasParent = item.HasParent;
			HasOwner = item.HasOwner;
			ValueListID = item.ValueListID;
			DisplayID = item.DisplayID;
			Icon = item.Icon;
			// HasIcon is true whenever the COM item exposes a non-null icon array.
			HasIcon = !(item.Icon == null);
			// Items without an object ACL keep ACLForObjects null.
			if (item.ACLForObjects != null) {
				ACLForObjects = new AccessControlList(item.ACLForObjects);
			}
		}

		/// <summary>
		/// Sets the flag when the automatic permissions generated for this item's ID have any
		/// components; it never clears a flag that is already set.
		/// </summary>
		public void UpdateAutomaticPermissionFlag(CyviRelAPI.Vault currentVault, CyviRelAPI.PropertyDef propertyDef)
		{
			var acl = Helper.GenerateAutomaticPermissons(currentVault, propertyDef, ID);
			if (acl.AutomaticComponents.Count > 0)
				HasAutomaticPermission = true;
		}

		public ValueListItem() { }

		/// <summary>
		/// DisplayID and Icon are not written back, and the ACL is rebuilt only from the custom
		/// component's entries.
		/// </summary>
		public CyviRelAPI.ValueListItem ToMFType()
		{
            CyviRelAPI.ValueListItem ret = new CyviRelAPI.ValueListItemClass();
			ret.Name = Name;
			ret.ID = ID;
			ret.ParentID = ParentID;
			ret.OwnerID = OwnerID;
			ret.HasParent = HasParent;
			ret.HasOwner = HasOwner;
			ret.ValueListID = ValueListID;
			if (ACLForObjects != null)
			{
				ret.ACLForObjects = AccessControlEntry.ParseCollection(this.ACLForObjects.CustomComponent.AccessControlEntries);
			}
			else
			{
				ret.ACLForObjects = null;
			}

			return ret;
		}

        public static ValueListItem[] ParseCollection(CyviRelAPI.ValueListItems values, CyviRelAPI.Vault currentVault)
        {
            List<ValueListItem> retVal = new List<ValueListItem>();
            foreach (CyviRelAPI.ValueListItem vli in values)
            {
                retVal.Add(new ValueListItem(vli, currentVault));
            }

            return retVal.ToArray();
        }
	}
}
