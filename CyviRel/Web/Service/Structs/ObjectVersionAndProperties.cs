/*
 * Builds the plain form of an object version together with its converted property values.
 */
using System;

namespace CyviRel.Web.Service.Structs
{
	[Serializable]
	public class ObjectVersionAndProperties
	{
		public ObjectVersion ObjectVersion;
		public PropertyValue[] Properties;
		public ObjectVersionAndProperties(CyviRelAPI.ObjectVersionAndProperties objVerAndProps)
		{
			ObjectVersion = new ObjectVersion(objVerAndProps.VersionData);
			Properties = PropertyValue.ParseProperties(objVerAndProps.Properties);
		}
		/// <summary>
		/// Same as the constructor above, except that the logic context is passed through to
		/// PropertyValue.ParseProperties for the property conversion.
		/// </summary>
		public ObjectVersionAndProperties(CyviRelAPI.ObjectVersionAndProperties objVerAndProps, MivaLia.LogicContext logicContext)
		{
			ObjectVersion = new ObjectVersion(objVerAndProps.VersionData);
			Properties = PropertyValue.ParseProperties(objVerAndProps.Properties, logicContext);
		}
		public ObjectVersionAndProperties()
		{
		}
	}
}
