using System.Xml;
using System.Xml.Serialization;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// Represents an application.
    /// </summary>
    [XmlRoot("application")]
    public class Application
    {
        /// <summary>
        /// The unique ID for this application, in ADxGUID format.
        /// </summary>
        [XmlElement("guid")]
        public string Guid;

        /// <summary>
        /// A human-readable name for the application.
        /// </summary>
        [XmlElement("name")]
        public string Name;

        /// <summary>
        /// The application version.
        /// </summary>
        [XmlElement("version")]
        public string Version;

        /// <summary>
        /// The description of the application.
        /// </summary>
        [XmlElement("description")]
        public string Description;

        /// <summary>
        /// The owner/vendor of the application.
        /// </summary>
        [XmlElement("publisher")]
        public string Publisher;

        /// <summary>
        /// The encrypted license key for the application.
        /// </summary>
        [XmlElement("publisherLicenseKey")]
        public string PublisherLicenseKey;

        /// <summary>
        /// Who owns the copyright on the application.
        /// </summary>
        [XmlElement("copyright")]
        public string Copyright;

        /// <summary>
        /// The version of CyviRel that is required to use this application.
        /// </summary>
        [XmlElement("required-cyvirel-version")]
        public string RequiredCyvirelVersion;

        /// <summary>
        /// Is this application optional?
        /// </summary>
        [XmlElement("optional")]
        public bool Optional;

        /// <summary>
        /// Is this application enabled by default?
        /// </summary>
        [XmlElement("enabledByDefault")]
        public bool EnabledByDefault;

        /// <summary>
        /// The modules that need to be loaded.
        /// </summary>
        [XmlArray("modules")]
        [XmlArrayItem("module")]
        public Module[] Modules;

        /// <summary>
        /// The Jasmine pages to load as dashboards.
        /// </summary>
        [XmlArray("dashboards")]
        [XmlArrayItem("dashboard")]
        public Dashboard[] Dashboards;
    }
}
