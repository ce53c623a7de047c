namespace CyviRel.Common.Definitions
{
	/// <summary>
	/// Definition of various version constants.
	/// </summary>
	public class VersionInfo
	{
		/// <summary>
		/// The major version number of this build.
		/// </summary>
		public const int M_MAJOR_VERSION = 10;
		/// <summary>
		/// The minor version number of this build.
		/// </summary>
		public const int M_MINOR_VERSION = 2;
		/// <summary>
		/// The build number of this build.
		/// </summary>
		public const int M_BUILD_NUMBER = 3920;
		/// <summary>
		/// Patch number. This is 0 by default and only incremented if this is to be a special patch release.
		/// </summary>
		public const int M_PATCH_NUMBER = 101;
		/// <summary>
		/// A string representation of the version.
		/// </summary>
		public const string M_VERSION_STRING = "10.2.3920.101";
		/// <summary>
		/// A string representation of the version. Underscores (_) are used instead of the dots (.) which is useful at times.
		/// </summary>
		public const string M_VERSION_STRING_WITH_UNDERSCORES = "10_2_3920_101";

		/// <summary>
		/// Version information - Comments
		/// </summary>
		public const string M_VERSION_INFO_COMMENTS = "";
		/// <summary>
		/// Version information - Company Name
		/// </summary>
		public const string M_VERSION_INFO_COMPANY_NAME = "CyviRel Corporation";
		/// <summary>
		/// Version information - Legal Copyright
		/// </summary>
		public const string M_VERSION_INFO_LEGAL_COPYRIGHT = "Copyright CyviRel Corporation";
		/// <summary>
		/// Version information - Legal Trademarks
		/// </summary>
		public const string M_VERSION_INFO_LEGAL_TRADEMARKS = "CyviRel is a registered trademark of CyviRel Corporation.";
		/// <summary>
		/// Version information - Private Build
		/// </summary>
		public const string M_VERSION_INFO_PRIVATE_BUILD = "";
		/// <summary>
		/// Version information - Product Name
		/// </summary>
		public const string M_VERSION_INFO_PRODUCT_NAME = "CyviRel";
		/// <summary>
		/// Version information - Special Build
		/// </summary>
		public const string M_VERSION_INFO_SPECIAL_BUILD = "";
	}

	/// <summary>
	/// COM identifiers kept as strings so they can be used directly in Guid attributes. Changing
	/// any value breaks binding with already registered components and type libraries.
	/// </summary>
	public class ComGuids
    {
        /// <summary>
        /// Each value must stay unique across this class, since two interfaces or classes sharing
        /// one identifier would collide in COM registration.
        /// </summary>
        public const string UUID_STRING_MFIdentityNET = "B7AFF7A9-A1D6-425D-9C16-9502E8ECE2F8";
        /// <summary>
        /// Must match the Guid attribute on IMFManagedReport, which takes this constant, and the
        /// identifier native callers use for that interface.
        /// </summary>
        public const string UUID_STRING_IMFManagedReport = "06ACC4D5-E6EC-4F0A-B546-06AD74E517D3";
        /// <summary>
        /// Used by IMFSSRSDataSource; the name differs from the interface name, so search by this
        /// constant rather than by interface name.
        /// </summary>
        public const string UUID_STRING_IMFSSRSParamDataSource = "ACF3D071-62DC-4906-A57C-1E2CB651B119";
        public const string UUID_STRING_MFManagedReport_TypeLib = "2D415D08-6459-4532-8FB2-2EEE2E196D4F";
        public const string UUID_STRING_MFPDFConverter_TypeLib = "F8FC74D8-324B-4903-A166-696DE97ECA5D";
        public const string UUID_STRING_IMFPDFConverter = "5F89DFFE-9A90-4704-B821-41AA47033F66";
        /// <summary>
        /// Names prefixed CLSID identify creatable classes; names prefixed UUID identify interfaces
        /// or type libraries.
        /// </summary>
        public const string CLSID_STRING_MFReportViewer_SSRS = "BCBBF655-2012-4F3E-9B9F-B65C538FC772";
        public const string CLSID_STRING_MFPDFConverter = "760B562F-0DE2-4770-90D6-410B3F0784EA";
        public const string UUID_STRING_IMFSharedLocations = "14F5DA77-A63E-47AA-94A0-52A8D97629D4";
        public const string UUID_STRING_MFSharedLocations_TypeLib = "D9BCFFBB-0A83-4B64-A2DC-CB3403768D59";
        public const string CLSID_STRING_MFSharedLocations = "93C3C556-4429-4488-BFD5-D9C239B803E1";
        public const string UUID_STRING_MFAutoCADAddInMgd_TypeLib = "C7A07301-F8C7-4E06-96F1-A89C25B24891";
        public const string UUID_STRING_MFExchangeEmailArchive_TypeLib = "64F238FA-3D35-4920-8AFE-9E8A89D1665F";
        public const string UUID_STRING_IMFClientAuthentication = "EA7CB81F-7EA2-41E9-880D-771CC0422D6C";
        public const string UUID_STRING_IMFServerAuthentication = "73B119A3-B408-4BB1-AF56-039F0009296D";
        public const string UUID_STRING_IMFAuthenticationPluginBridge = "F56B1EBF-2A43-475C-9E39-D0B53C6630FB";
        public const string CLSID_STRING_MFAuthenticationPluginBridge = "42260AB2-5653-4030-B207-1DAC7C383538";
        public const string UUID_STRING_MFAuthenticationProvidersADFS_TypeLib = "3EBDA340-C8A9-478B-A282-210BF00C5BC1";
        public const string UUID_STRING_IMFStringDictionary = "B609C8F3-FF69-4320-B7F0-B371CE567363";
        public const string CLSID_STRING_MFStringDictionary = "CD919038-9648-4008-A7EA-6206FD0A4731";
        public const string UUID_STRING_IMFStringList = "6A49F7AA-7391-4DA4-90A5-DBF75A734870";
        public const string CLSID_STRING_MFStringList = "EFCF4AFD-FB69-4820-A5DE-368029226C1A";
        public const string UUID_STRING_MFAuthenticationProviders_TypeLib = "8609CD5E-5353-4E70-B5F1-ABBD16FBADA6";
        public const string UUID_STRING_MFAuthenticationProvidersOAuth_TypeLib = "DB773FE8-563F-4181-B55A-EC3A8F5B2343";
        public const string UUID_STRING_MFAuthenticationPluginBridge_TypeLib = "34992E96-23C9-4164-B4B7-52A95D4ACAEA";
    }
}
