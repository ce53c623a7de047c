using System.Xml.Serialization;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// Represents a Jasmine page.
    /// </summary>
    [XmlType("dashboard")]
    public class Dashboard
    {
        /// <summary>
        /// The internal ID for the snipplet.
        /// </summary>
        [XmlAttribute("id")]
        public string Id;
        /// <summary>
        /// Display name for the snipplet.
        /// </summary>
        [XmlAttribute("name")]
        public string Name;

        /// <summary>
        /// The priority in which this snippet gets loaded.
        /// </summary>
        [XmlIgnore]
        public int eventPriority;
        
        /// <summary>
        /// The code in the part.
        /// </summary>
        public string content;
        /// <summary>
        /// Code that is run directly (without the [n] wrappers).
        /// </summary>
        [XmlElement("trusted-content")]
        public string[] TrustedContent;
    }
}
