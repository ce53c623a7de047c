using System;
using System.Linq;
using CyviRelAPI;
using MivaLia;

namespace CyviRel.Web.Service.Structs
{
  /// <summary>
  /// Object version extended with its properties and properties for display
  /// </summary>
  public class ExtendedObjectVersion : ObjectVersion
  {
    /// <summary>
    /// Extensions that can be included
    /// </summary>
    [Flags]
    private enum Extensions
    {
      /// <summary>
      /// Does not include any extension
      /// </summary>
      None = 0,
      /// <summary>
      /// Include Object Version Properties
      /// </summary>
      Properties = 1,
      /// <summary>
      /// Include Properties For Display
      /// </summary>
      PropertiesForDisplay = 2,
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ExtendedObjectVersion"/> class.
    /// </summary>
    /// <param name="ovAndProps">The object version to expand</param>
    /// <param name="forDisplay">Display properties</param>
    /// <param name="lc">Logic Context</param>
    public ExtendedObjectVersion(CyviRelAPI.ObjectVersionAndProperties ovAndProps, PropertyValuesForDisplay forDisplay, LogicContext lc)
      : this(ovAndProps.VersionData, ovAndProps.Properties, forDisplay, lc)
    {

    }


    /// <summary>
    /// Initializes a new instance of the <see cref="ExtendedObjectVersion"/> class.
    /// </summary>
    /// <param name="ov">The object version to expand</param>
    /// <param name="pvs">The property values</param>
    /// <param name="forDisplay">Display properties</param>
    /// <param name="lc">Logic Context</param>
    public ExtendedObjectVersion(CyviRelAPI.ObjectVersion ov, PropertyValues pvs, PropertyValuesForDisplay forDisplay, LogicContext lc)
      : base(ov)
    {
      // Properties stay null when no property values are supplied, so callers must treat a null
      // array as "not requested" rather than "no properties".
      if (pvs != null)
        this.Properties = PropertyValue.ParseProperties(pvs, lc);
      // PropertiesForDisplay is filled only when display values were supplied; otherwise it stays
      // null.
      if (forDisplay != null)
        this.PropertiesForDisplay = PropertyValue.ParseProperties(forDisplay);
    }

    /// <summary>
    /// The properties of the version
    /// </summary>
    public PropertyValue[] Properties { get; set; }

    /// <summary>
    /// The properties for display
    /// </summary>
    public PropertyValue[] PropertiesForDisplay { get; set; }

    public string[] DuplicateFilesUploadFailed { get; set; }

    public FileVer[] AddedFiles { get; set; }

    /// <summary>
    /// Ensures an ExtendedObjectVersion contains the information requested in the include parameter by populating missing extensions from the vault if needed.
    /// </summary>
    /// <param name="objectVersion">Core object version information, usually from the Object Information element</param>
    /// <param name="properties">Properties for the object version. If not provided (null), they will be pulled from the vault</param>
    /// <param name="include">Comma separated list of extensions to include (properties, propertiesfordisplay)</param>
    /// <param name="lc">Active Logic Context</param>
    /// <returns>ExtendedObjectversion</returns>
    public static ExtendedObjectVersion CreateAndFillMissingExtensionsFromServer(CyviRelAPI.ObjectVersion objectVersion,
      PropertyValues properties, string include, LogicContext lc)
    {
      // ObjVer is read from this argument before any vault call, so a null version is rejected up
      // front.
      if (objectVersion == null)
        throw new ArgumentNullException("objectVersion");

      var selectedExtensions = ParseIncludedExtensions(include);

      var objVer = objectVersion.ObjVer;
      PropertyValuesForDisplay forDisplay = null;

      // Caller-supplied properties are kept as they are, and the vault is queried only when they
      // are missing and the include list asks for them.
      if (null == properties && selectedExtensions.HasFlag(Extensions.Properties))
        properties = FetchProperties(objVer, lc);

      // Display properties are never taken from the caller, so requesting them always costs a
      // vault round trip.
      if (selectedExtensions.HasFlag(Extensions.PropertiesForDisplay))
        forDisplay = FetchPropertiesForDisplay(objVer, lc);

      return new ExtendedObjectVersion(objectVersion, properties, forDisplay, lc);
    }

    /// <summary>
    /// Ensures an ExtendedObjectVersion contains the information requested in the include parameter by populating missing extensions from the vault if needed.
    /// </summary>
    /// <param name="ovAndProps">Object version</param>
    /// <param name="include">Comma separated list of extensions to include (properties, propertiesfordisplay)</param>
    /// <param name="lc">Active Logic Context</param>
    /// <returns>ExtendedObjectversion</returns>
    public static ExtendedObjectVersion CreateAndFillMissingExtensionsFromServer(CyviRelAPI.ObjectVersionAndProperties ovAndProps, string include, LogicContext lc)
    {
      // ovAndProps is dereferenced without a null check, so a null argument fails here rather than
      // with an ArgumentNullException.
      return CreateAndFillMissingExtensionsFromServer(ovAndProps.VersionData, ovAndProps.Properties, include, lc);
    }

    private static PropertyValues FetchProperties(CyviRelAPI.ObjVer objver, LogicContext lc)
    {
      // The false argument is passed through as given to the vault property call.
      var props = lc.Vault.ObjectPropertyOperations.GetProperties(objver, false);
      return props;
    }

    private static PropertyValuesForDisplay FetchPropertiesForDisplay(CyviRelAPI.ObjVer objver, LogicContext lc)
    {
      var forDisplay = lc.Vault.ObjectPropertyOperations.GetPropertiesForDisplay(objver, false);
      return forDisplay;
    }

    private static Extensions ParseIncludedExtensions(string include)
    {
      // Include must not be null, because Split is called on it directly. An empty string or one
      // holding only commas yields None.
      var items = include.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
      // Matching ignores case and surrounding spaces, so " Properties ,PROPERTIESFORDISPLAY"
      // selects both flags. Unknown names and duplicates are simply ignored.
      var included = items.Select(s => s.Trim().ToLowerInvariant()).ToArray();

      var extensions = Extensions.None;

      // Contains needs an exact whole-token match, so "propertiesfordisplay" does not also turn on
      // Properties.
      if (included.Contains("properties"))
        extensions |= Extensions.Properties;

      if (included.Contains("propertiesfordisplay"))
        extensions |= Extensions.PropertiesForDisplay;

      return extensions;
    }
  }
}
