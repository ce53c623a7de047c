/*
 * Bundles one object version with its property values and version comments into a single
 * serializable object for a properties pane; all three start null.
 */
using System;
using System.Collections.Generic;

namespace CyviRel.Web.Service.Structs
{
	[Serializable()]
	public class PropertiesPaneObject
	{
		#region Constructor
		public PropertiesPaneObject()
		{
		}
		#endregion Constructor

		#region Properties
		public ExtendedObjectVersion ExtendedObjectVersion { get; set; }
		public PropertyValue[] PropertyValues { get; set; }
		public List<VersionComment> VersionComments { get; set; }
		#endregion Properties
	}
}
