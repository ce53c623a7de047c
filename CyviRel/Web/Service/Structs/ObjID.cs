/*
 * Copies an object's ID and Type between the API ObjID and this plain form in both directions.
 */
using System;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	[Serializable]
	public class ObjID
	{
		public int ID;
		public int Type;
		public ObjID(CyviRelAPI.ObjID objId)
		{
			ID = objId.ID;
			Type = objId.Type;
		}
		public ObjID()
		{
		}
		public CyviRelAPI.ObjID toMFType()
		{
			CyviRelAPI.ObjID objId = new CyviRelAPI.ObjID();
			objId.ID = this.ID;
			objId.Type = this.Type;
			return objId;
		}
	}
}
