/*
 * Extends ObjID with a version number and converts it to and from the API ObjVer, including whole
 * arrays.
 */
using System;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	[Serializable]
	public class ObjVer : ObjID
	{
		public int Version;
		public ObjVer(CyviRelAPI.ObjVer objVer)
			: base(objVer.ObjID)
		{
			Version = objVer.Version;
		}
		public ObjVer()
		{
		}
		/// <summary>
		/// The array must not be null; the items keep their array order.
		/// </summary>
		public static ObjVers ParseCollection(ObjVer[] objVers)
		{
			CyviRelAPI.ObjVers lObjVers = new CyviRelAPI.ObjVers();
			foreach (ObjVer objVer in objVers)
			{
				lObjVers.Add(-1, objVer.toMFType());
			}
			return lObjVers;
		}
		/// <summary>
		/// Hides the base toMFType instead of overriding it, so a call through an ObjID-typed
		/// reference builds an API ObjID without the version.
		/// </summary>
		public new CyviRelAPI.ObjVer toMFType()
		{
			CyviRelAPI.ObjVer objVer = new CyviRelAPI.ObjVer();
			objVer.ID = ID;
			objVer.Type = Type;
			objVer.Version = Version;
			return objVer;
		}
	}
}
