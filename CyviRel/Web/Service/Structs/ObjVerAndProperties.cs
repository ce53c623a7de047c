/*
 * Pairs an object version with a property value array and keeps both references exactly as given.
 */
using System;

namespace CyviRel.Web.Service.Structs
{
	[Serializable]
	public class ObjVerAndProperties
	{
		public ObjVer ObjVer;
		public PropertyValue[] Properties;
		public ObjVerAndProperties(ObjVer objVer, PropertyValue[] propVals)
		{
			ObjVer = objVer;
			Properties = propVals;
		}
		public ObjVerAndProperties()
		{
		}
	}
}
