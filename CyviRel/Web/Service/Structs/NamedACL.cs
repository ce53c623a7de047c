/*
 * Wraps either a named ACL, copying its ID and name, or an unnamed access control list that gets
 * ID -999 and IsNamedACL false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace CyviRel.Web.Service.Structs
{
	[Serializable]
	public class NamedACL
	{
		public int ID;
		public string Name;
		[DefaultValue(false)]
		public bool IsNamedACL;
		public AccessControlList AccessControlList;
		[DefaultValue(false)]
		public bool HasAutomaticComponent;
		[DefaultValue(false)]
		public bool IsUnSpecified;
		public NamedACL(CyviRelAPI.NamedACL namedACL)
		{
			ID = namedACL.ID;
			Name = namedACL.Name;
			IsNamedACL = true;
			AccessControlList = new AccessControlList(namedACL.AccessControlList);
			HasAutomaticComponent = false;
		}
		/// <summary>
		/// Name is left null on this path, and HasAutomaticComponent becomes true when the list has
		/// at least one automatic component, for example a Count of 2.
		/// </summary>
		public NamedACL(CyviRelAPI.AccessControlList list)
		{
			ID = -999;
			IsNamedACL = false;
			AccessControlList = new AccessControlList(list);
			HasAutomaticComponent = list.AutomaticComponents.Count == 0 ? false : true;
		}
		public NamedACL()
		{
		}
		/// <summary>
		/// Converts every named ACL in order; the list must not be null, because the foreach would
		/// throw.
		/// </summary>
		public static NamedACL[] ParseCollection(CyviRelAPI.NamedACLs list)
		{
			List<Structs.NamedACL> nlist = new List<Structs.NamedACL>();
			foreach (CyviRelAPI.NamedACL _named in list)
			{
				nlist.Add(new Structs.NamedACL(_named));
			}
			return nlist.ToArray();
		}
	}
}
