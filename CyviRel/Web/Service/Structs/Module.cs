/*
 * Describes a module as read from or written to XML: environment, name and engine become
 * attributes, and each file becomes a repeated file element.
 */
using System;
using System.Web;
using System.Xml.Serialization;

namespace CyviRel.Web.Service.Structs
{
	[XmlType("module")]
	public class Module
	{
		[XmlAttribute("environment")]
		public string Environment;

		[XmlAttribute("name")]
		public string Name;

		[XmlAttribute("engine")]
		public string Engine;

		/// <summary>
		/// Kept out of the XML, so it must be set in code after loading.
		/// </summary>
		[XmlIgnore]
		public int eventPriority;

		[XmlElement("file")]
		public string[] Files;
	}
}
