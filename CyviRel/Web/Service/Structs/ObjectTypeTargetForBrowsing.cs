/*
 * Copies a target object type and a view collection number between the API type and this plain
 * form.
 */
using System;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	[Serializable]
	public class ObjectTypeTargetForBrowsing
	{
		public int TargetObjectType;
		public int ViewCollection;
		public ObjectTypeTargetForBrowsing(CyviRelAPI.ObjectTypeTargetForBrowsing objectTypeTargetForBrowsing)
		{
			TargetObjectType = objectTypeTargetForBrowsing.TargetObjectType;
			ViewCollection = objectTypeTargetForBrowsing.ViewCollection;
		}
		public ObjectTypeTargetForBrowsing()
		{
		}
		/// <summary>
		/// Each call creates a new API object that holds the two current field values and keeps no
		/// link back to this instance.
		/// </summary>
		public CyviRelAPI.ObjectTypeTargetForBrowsing toMFType()
		{
			CyviRelAPI.ObjectTypeTargetForBrowsing otftb = new CyviRelAPI.ObjectTypeTargetForBrowsing();
			otftb.TargetObjectType = this.TargetObjectType;
			otftb.ViewCollection = this.ViewCollection;
			return otftb;
		}
	}
}
