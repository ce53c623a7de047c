/*
 * Serves the vault's structure over REST: classes, object types, property definitions, workflows
 * and their states, named ACLs, client settings, and several kinds of icons. Each public endpoint
 * is bound to one or more routes by RestMethod attributes. Most endpoints parse string route or
 * query values into integers, call an operation on LogicContext.Vault, and wrap the returned API
 * objects in service structs for the response. The icon endpoints share one path: raw icon bytes
 * come from an object type or a value list item, StreamClassIcon falls back from a class icon to
 * its object type's icon, and StreamIconAsPng decodes, resizes if needed, and writes PNG bytes
 * straight into the HTTP response. Class and property lists can be narrowed by a "filter" query
 * value through FilterClassList and FilterPropertyDefs, which use the same filter-type parsing and
 * wildcard matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;


using PRIVITOR.Utils;
using PRIVITOR.RestFilters;
using CyviRelAPI;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Structs;
using MivaLia;
using CyviRel.Web.Resources;

using M_Files = CyviRelAPI;
using PropertyValue = CyviRelAPI.PropertyValue;
using ObjectClass = CyviRel.Web.Service.Structs.ObjectClass;
using ObjType = CyviRel.Web.Service.Structs.ObjType;
using PropertyDef = CyviRel.Web.Service.Structs.PropertyDef;
using Workflow = CyviRel.Web.Service.Structs.Workflow;
using WorkflowState = CyviRel.Web.Service.Structs.WorkflowState;
using TypedValue = CyviRel.Web.Service.Structs.TypedValue;
using NamedACL = CyviRel.Web.Service.Structs.NamedACL;
using AccessControlList = CyviRel.Web.Service.Structs.AccessControlList;
using ClassGroup = CyviRel.Web.Service.Structs.ClassGroup;
using Vault = CyviRelAPI.Vault;
using ObjVer = CyviRelAPI.ObjVer;
using ValueListItem = CyviRelAPI.ValueListItem;
using ObjectVersion = CyviRelAPI.ObjectVersion;

namespace PRIVITOR.RestHandlers
{
    /// <summary>
    /// Request handler whose public methods are mapped to URLs by their RestMethod attributes.
    /// Every vault call goes through LogicContext, so these endpoints assume a vault session is
    /// already set up, except GetObjectTypesFromVault, which can open its own.
    /// </summary>
    public class StructureHandler : RestHandler
    {
        #region Class REST

        /// <summary>
        /// Gets all the classes.
        /// </summary>
        /// <returns>All the classes.</returns>
        [RestMethod("/structure/classesws")]
        [RestMethod("/structure/classes")]
        public Union<ObjectClass[], ClassGroup[]> GetClasses()
        {
			// The objtype query value is lowercased before use; an empty or missing value selects
			// the whole-vault listing.
			string objType = this.GetParameter("objtype", "").ToLowerInvariant();
			if (String.IsNullOrEmpty(objType))
			{
				// Returns every class in the vault as a flat array, with no per-class access flag,
				// filtering or grouping.
				return new Union<ObjectClass[], ClassGroup[]>(ObjectClass.ParseCollection(LogicContext.Vault.ClassOperations.GetAllObjectClasses(), LogicContext.Vault));
			}
			// Delegates to the per-type endpoint, so the filter, propertyDef and byGroup query
			// values apply here too, and a non-integer objtype throws ArgumentException.
			return this.GetClassesByObjectType(objType);	         
        }

        /// <summary>
        /// Gets the object types from vault.
        /// </summary>
        /// <param name="vaultId">The vault id.</param>
        /// <returns>The object types that are available in given vault</returns>
        [RestMethod("/objects/ObjectTypesFromVault", Method = "PUT", RequiresWriteLock = true)]
        [RestMethod("/objects/(*vaultId)/ObjectTypesFromVault")]
        public List<ObjType> GetObjectTypesFromVault(string vaultId)
        {
            // Holds either the session's own vault or a separately opened one; bLogout records
            // which, so that only a vault opened here is logged out.
            Vault oVault = null;
            bool bLogout = false;

            // A new vault connection is used when there is no session vault, when it is logged
            // out, or when its GUID differs from vaultId. The GUID comparison is an exact,
            // case-sensitive string match.
            if (this.LogicContext.Vault == null || !this.LogicContext.Vault.LoggedIn || this.LogicContext.Vault.GetGUID() != vaultId)
            {
                oVault = this.LogicContext.Connection.GetVault(vaultId);
                bLogout = true;
            }
            else
                oVault = this.LogicContext.Vault;

            // The result is built before the logout below, because the listing must be read while
            // the vault is still logged in.
            var rOutput = ObjType.ParseCollection(oVault.ObjectTypeOperations.GetObjectTypes());
            if (bLogout)
                oVault.LogOutSilent();

            return rOutput;
        }

        /// <summary>
        /// Gets the icon for an object type as png stream.
        /// </summary>
        /// <param name="id">The id of the object type.</param>
        [RestMethod("/objects/(int:typeID)/icon", RawOutput = true, Deprecated = true)]
        [RestMethod("/structure/objecttypes/(type)/icon", RawOutput = true)]
        public void GetObjectTypeIcon(string id)
        {
            // Both the type ID and the size must be integers; size defaults to 16 when the query
            // has none.
            int iTypeID = Parser.ParseInteger(id, "objectType");
            int iSize = Parser.ParseInteger(this.GetParameter("size", "16"), "size");

            // A missing icon ends in NotFoundException, where the ValueListIcon endpoint below
            // simply writes nothing.
            byte[] icon = (byte[])LogicContext.Vault.ObjectTypeOperations.GetObjectType(iTypeID).Icon;
            if (icon == null)
                throw new NotFoundException();

            StreamIconAsPng(icon, iSize);
        }


        /// <summary>
        /// Gets the icon of a value list item.
        /// </summary>
        /// <param name="listId">The list id.</param>
        /// <param name="listItemId">The list item id.</param>
        /// <param name="version">The version.</param>
        [RestMethod("/objects/(type)/(objectid)/(version)/icon", RawOutput = true)]
        [RestMethod("/objects/(type)/(objectid)/(version)/valuelisticon", RawOutput = true, Deprecated = true)]
        public void GetValueListIcon(string listId, string listItemId, string version)
        {
            // The route's type, object and version parts are read as a value list ID, an item ID
            // and a version. Only the type and ID are used for the lookup.
            ObjVer objVer = Parser.GetObjVer(listId, listItemId, version, true);
            int iSize = Parser.ParseInteger(this.GetParameter("size", "16"), "size");

            // The version is ignored here: the item is fetched by list and item ID only.
            var valueListItem = LogicContext.Vault.ValueListItemOperations.GetValueListItemByID(objVer.Type, objVer.ID);
            var icon = (byte[])valueListItem.Icon;

            // An absent or zero-length icon leaves the response body empty instead of raising an
            // error.
            if (icon != null && icon.Length > 0)
            {
                StreamIconAsPng(icon, iSize);
            }
        }



        /// <summary>
        /// Gets the icon for a single object version.
        /// </summary>
        /// <param name="typeID">The type ID</param>
        /// <param name="objectID">The object ID</param>
        /// <param name="version">The version</param>
        [RestMethod("/objects/(int:typeID)/(int:objectID)/(int:version)/objectClassIcon", RawOutput = true)]
        public void GetObjectIcon(string typeID, string objectID, string version)
        {
            // Reads the built-in Class property of the given object version, then serves that
            // class's icon.
            int classPropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass;
            PropertyValue classProperty = LogicContext.Vault.ObjectPropertyOperations.GetProperty(Parser.GetObjVer(typeID, objectID, version), classPropertyDef);
            CyviRel.Web.Service.Structs.PropertyValue classPropvalue = new CyviRel.Web.Service.Structs.PropertyValue(classProperty);
            // The lookup item of the Class property is the class ID. Going through GetClassIcon
            // means that a class without its own icon falls back to the icon of the object type
            // given in the URL.
            this.GetClassIcon(typeID, classPropvalue.TypedValue.Lookup.Item.ToString());
        }

        /// <summary>
        /// Gets the icon for given class.
        /// </summary>
        /// <param name="typeID">The type ID</param>
        /// <param name="classInUrl">The class ID.</param>
        [RestMethod("/objects/(int:typeID)/classes/(int:class)/icon", RawOutput = true)]
        public void GetClassIcon(string typeID, string classInUrl)
        {
            // The argument order is reversed on purpose: StreamClassIcon takes the class first and
            // the object type second.
            StreamClassIcon(classInUrl, typeID);
        }

        /// <summary>
        /// Determines whether [has value list icon] exists [the specified list id].
        /// </summary>
        /// <param name="listId">The list id.</param>
        /// <param name="listItemId">The list item id.</param>
        /// <returns>True if has icon, otherwise false</returns>
        [RestMethod("/objects/(int:listId)/(int:listItemId)/hasValueListIcon")]
        public PrimitiveType<bool> hasValueListIcon(string listId, string listItemId)
        {
            // Non-numeric IDs are turned into ArgumentException so the caller gets an argument
            // error rather than a format error.
            int iListId, iListItemId;
            try
            {
                iListId = int.Parse(listId);
                iListItemId = int.Parse(listItemId);
            }
            catch (FormatException ex)
            {
                throw new ArgumentException("Could not parse the integer", ex);
            }

            ValueListItem valueListItem = LogicContext.Vault.ValueListItemOperations.GetValueListItemByID(iListId, iListItemId);

            // Only a null icon counts as absent here; an empty array would still report true.
            Array icon = valueListItem.Icon;

            // The bool converts to PrimitiveType<bool> when returned.
            return icon != null;
        }

        /// <summary>
        /// Gets the iconed classes.
        /// </summary>
        /// <returns>List of classes who have a icon</returns>
        [RestMethod("/structure/iconedClasses")]
        public List<int> GetIconedClasses()
        {
            // Collects class IDs whose entry in the built-in Classes value list carries an icon.
            var iconedClasses = new List<int>();

            // Classes are visited per object type. That costs one class listing per type plus one
            // value list lookup per class, so the run time grows with the size of the vault.
            ObjTypes objTypes = LogicContext.Vault.ObjectTypeOperations.GetObjectTypes();

            foreach (M_Files.ObjType objType in objTypes)
            {
                // Each class's icon is read from the Classes value list rather than from the class
                // object itself, the same source StreamClassIcon uses.
                var classes = ObjectClass.ParseCollection(LogicContext.Vault.ClassOperations.GetObjectClasses(objType.ID), LogicContext.Vault);

                foreach (var aClass in classes)
                {
                    Array icon = LogicContext.Vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListClasses, aClass.ID).Icon;
                    if (icon != null)
                        iconedClasses.Add(aClass.ID);
                }
            }

            return iconedClasses;
        }



        /// <summary>
        /// Streams the icon as png.
        /// </summary>
        /// <param name="iconBytes">The icon bytes.</param>
        /// <param name="size">The size.</param>
        private void StreamIconAsPng(byte[] iconBytes, int size)
        {


            // Caps the rendered size at 512 pixels per side. Only the upper bound is checked here;
            // smaller values go straight to the Icon constructor.
            if (size > 512)
            {
                throw new ArgumentException("The maximum allowed icon size is 512x512.");
            }


            // The icon bytes are read as icon-format data. The Icon constructor with a width and
            // height picks the image inside the icon data that best fits the requested size.
            using (var stream = new MemoryStream(iconBytes))
            {
                // If the icon holds no image of exactly the requested size, the loaded image can
                // differ from it; the check below catches that case.
                using (Icon objectIcon = new Icon(stream, size, size))
                {
                    // The bitmap conversion keeps the chosen image's own dimensions, which drive
                    // the resize decision.
                    using (Bitmap bmpImage = objectIcon.ToBitmap())
                    {
                        // PNG bytes are first collected in memory and then copied to the response
                        // in one write.
                        using (var outstream = new MemoryStream())
                        {



                            // Normalize to the desired size if necessary
                            if (objectIcon.Width != size || objectIcon.Height != size)
                            {
                                // Example: with size 24 and an icon holding only 16 and 32 pixel
                                // images, the loaded image is not 24 wide, so it is redrawn onto a
                                // fresh 24x24 bitmap.
                                using (var newImage = new Bitmap(size, size))
                                {
                                    using (var graphics = Graphics.FromImage(newImage))
                                    {
                                        // Bicubic interpolation is used for the scaling itself,
                                        // while smoothing, compositing and pixel offset are set
                                        // for speed.
                                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; // High quality resampling
                                        graphics.SmoothingMode = SmoothingMode.HighSpeed; // High speed, giving lower quality
                                        graphics.CompositingQuality = CompositingQuality.HighSpeed; // High speed, giving lower quality
                                        graphics.PixelOffsetMode = PixelOffsetMode.HighSpeed; // High speed, giving lower quality

                                        // Background transparent to normalize shape 
                                        graphics.FillRectangle(Brushes.Transparent, 0, 0, size, size);

                                        // Draw the icon scaled onto the normalized background
                                        graphics.DrawImage(bmpImage, 0, 0, size, size);


                                        // Save as PNG image.
                                        newImage.Save(outstream, System.Drawing.Imaging.ImageFormat.Png);
                                    };
                                }
                            }
                            else // No need to resize the bitmap (avoid buggy resizing)
                            {

                                // Save as PNG image.
                                bmpImage.Save(outstream, System.Drawing.Imaging.ImageFormat.Png);

                            }

                            // Gave PNG image to the stream.
                            outstream.WriteTo(HttpContext.Response.OutputStream);
                            // Marks the written bytes as PNG in every case, since both branches
                            // above save in that format.
                            HttpContext.Response.ContentType = "image/png";
                        }
                    }
                }
            }

        }




        /// <summary>
        /// Gets the classes by object type.
        /// </summary>
        /// <param name="objectTypeParam">The object type param.</param>
        /// <returns>Array of object classes</returns>
        [RestMethod("/structure/objecttypes/(type)/classes")]
        [RestMethod("/objects/(int:typeID)/classes")]
        public Union<ObjectClass[], ClassGroup[]> GetClassesByObjectType(string objectTypeParam)
        {
            // The route value must be an integer; anything else, including the lowercased objtype
            // passed from GetClasses, throws ArgumentException.
            int objectType = 0;
            if (!int.TryParse(objectTypeParam, out objectType))
            {
                throw new ArgumentException("Object Type must be identified with an integer");
            }

            // Lists the classes of this object type only.
            ObjectClass[] results = ObjectClass.ParseCollection(LogicContext.Vault.ClassOperations.GetObjectClasses(objectType), LogicContext.Vault);

            foreach (var aClass in results)
            {
                // CanAttachObjects is worked out for every class before filtering, from the
                // current session's rights on that class's ACL.
                aClass.CanAttachObjects = LogicContext.Vault.SessionInfo.CheckObjectAccess(aClass.AccessControlList, MFObjectAccess.MFObjectAccessAttachObjects);
            }

            // Perform list filters.
            string filter = HttpContext.Request["filter"];
            // Without a filter value the list is returned unfiltered; with one, only matching
            // classes remain (see FilterClassList).
            if (filter != null)
                results = FilterClassList(filter, results);

            string szPropertyDefID = HttpContext.Request["propertyDef"];

            if (szPropertyDefID != null)
            {
                // int.Parse throws on a non-numeric propertyDef value. The property definition is
                // fetched once and then used to update each remaining class's automatic-permission
                // flag.
                var iPropDef = int.Parse(szPropertyDefID);
                M_Files.PropertyDef oProp = LogicContext.Vault.PropertyDefOperations.GetPropertyDef(iPropDef);
                for (var i = 0; i < results.Length; i++)
                    results[i].UpdateAutomaticPermissionFlag(this.LogicContext.Vault, oProp);
            }
            // Grouping is chosen only by the exact, case-sensitive value "true". Groups are built
            // from this type's class groups together with the filtered result list, so filtering
            // also affects the grouped output.
            if (HttpContext.Request["byGroup"] == "true")
                return new Union<ObjectClass[], ClassGroup[]>(ClassGroup.ParseCollection(LogicContext.Vault.ClassGroupOperations.GetClassGroups(objectType), results));
            else
                return new Union<ObjectClass[], ClassGroup[]>(results);
        }

        /// <summary>
        /// Starts a refresh of the object type's external value list. The requested status is cast
        /// by number to the external-DB refresh type, and the same status is sent back unchanged.
        /// </summary>
        [RestMethod("/structure/objecttypes/(type)/refreshstatus", Method="PUT")]
        public PrimitiveType<MFRefreshStatus> SetRefreshStatus(string typeInUrl, MFRefreshStatus status)
        {
            // The cast keeps the numeric value, so the two enums must line up member for member.
            MFExternalDBRefreshType refreshStatus = (MFExternalDBRefreshType)status;
            int objectTypeId = Parser.ParseInteger(typeInUrl, "type");

            this.LogicContext.Vault.ValueListOperations.RefreshExternalValueList(objectTypeId, refreshStatus);

            return status;

        }

        /// <summary>
        /// Gets the class.
        /// </summary>
        /// <param name="classInUrl">The class in URL.</param>
        [RestMethod("/structure/classesws/(int:class)")]
        public object GetClass(string classInUrl)
        {
            // Returns the service form of one class; a non-integer ID throws ArgumentException
            // before any vault call.
            int classID = 0;
            if (!int.TryParse(classInUrl, out classID))
            {
                throw new ArgumentException("Class must be identified with an integer");
            }

            M_Files.ObjectClass theClass = LogicContext.Vault.ClassOperations.GetObjectClass(classID);
            return new ObjectClass(theClass, LogicContext.Vault);
        }

        /// <summary>
        /// Gets the configuration for active client. If url parameter "guid" is defined, then the information for the client will be fetched with the given "guid".
        /// If the guid is empty, the settings will be fetched with the current vault's guid.
        /// </summary>
        [RestMethod("/structure/configuration")]
        public Settings GetConfiguration()
        {
            // A missing or empty guid query value becomes "current", which the overload below
            // resolves to the session vault's GUID.
            string guid = this.HttpContext.Request["guid"];
            if (string.IsNullOrEmpty(guid))
            {
                guid = "current";
            }
            return GetConfiguration(guid);
        }

        /// <summary>
        /// The PUT form takes the GUID in the body and is also the worker for the GET form above.
        /// </summary>
        [RestMethod("/structure/getconfigurations", Method = "PUT", CaseSensitiveParameters = true)]
        public Settings GetConfiguration(PrimitiveType<string> guid)
        {
            Settings settings = null;
            // "_root" loads default-constructed settings that are not tied to any vault GUID.
            if (guid.Value == "_root")
            {
                settings = new Settings();
            }
            else
            {
                if (guid.Value == "current")
                {
                    // The caller's PrimitiveType is changed in place, so it now holds the real
                    // GUID.
                    guid.Value = LogicContext.Vault.GetGUID();
                        
                }
                settings = new Settings(LogicContext, guid.Value);
            }

            // Clear the password so that it won't be sent to client
            Settings.SystemLevelSettings systemLevelSettings = settings.SystemLevel;
            // Both password fields are blanked on every path, including "_root", before the
            // settings are returned.
            systemLevelSettings.Password = "";
            systemLevelSettings.EncryptedPassword = "";
            // The changed system-level block is assigned back through the property so the blanked
            // values are what the returned settings hold.
            settings.SystemLevel = systemLevelSettings;

            return settings;
        }

        [RestMethod("/structure/relatedobjrulesinfo", Method = "GET")]
        public MivaLia.RelatedObjectsRules.RelatedObjectsRuleInfo GetRelatedObjectsRulesInfo()
        {
            // With a vault session, rule info is built from the context; otherwise an empty
            // default instance is returned instead of failing.
            if (LogicContext != null && LogicContext.Vault != null)
                return new MivaLia.RelatedObjectsRules.RelatedObjectsRuleInfo(LogicContext);
            return new MivaLia.RelatedObjectsRules.RelatedObjectsRuleInfo();
        }


        /// <summary>
        /// Saves client's configuration.
        /// </summary>
        /// <param name="settings">The settings to save.</param>
        [RestMethod("/structure/setconfigurations", Method = "PUT")]
        [MethodSecurity(MethodSecurity.ApplicationAdmin)]
        public Settings SetConfiguration(Settings settings)
        {
            // SaveValue chooses which single section is saved; Guid chooses which stored
            // configuration is loaded and overwritten.
            string saveValue = settings.SaveValue;
            string guid = settings.Guid;

            Settings myConfig = null;
            // "_root" means the default, non-vault configuration, matching the read side in
            // GetConfiguration.
            if (guid == "_root")
            {
                myConfig = new Settings();
            }
            else
            {
                myConfig = new Settings(LogicContext, guid);
            }

            //Copy the new configuration values
            myConfig.Controls = settings.Controls;
            // All five sections are copied into the loaded configuration, but only the one named
            // by saveValue is saved below. The other sections are held in memory only for this
            // call.
            myConfig.Navigation = settings.Navigation;
            myConfig.TaskPane = settings.TaskPane;
            myConfig.SystemLevel = settings.SystemLevel;
            myConfig.VaultLevel = settings.VaultLevel;

            // The comparison is case-insensitive. An unrecognised saveValue saves nothing, yet the
            // cache below is still cleared.
            if (saveValue.ToLower() == "navigation")
            {
                myConfig.Navigation.Save();
            }
            else if (saveValue.ToLower() == "taskpane")
            {
                myConfig.TaskPane.Save();
            }
            else if (saveValue.ToLower() == "controls")
            {
                myConfig.Controls.Save();
                // Saving controls also drops the ViewSettings cached in the session, so view
                // settings are rebuilt from the saved values.
                LogicContext.Session["ViewSettings"] = null;
            }
            else if (saveValue.ToLower() == "general")
            {
                myConfig.SystemLevel.Save();
            }
            else if (saveValue.ToLower() == "vault")
            {
                myConfig.VaultLevel.Save();
            }

            // Clear cache
            LogicContext.Session["rk_cache_options"] = null;
            // The caller's own object is returned, not the loaded and merged myConfig.
            return settings;
        }
        #endregion

        #region Class properties (metadata card) REST

        /// <summary>
        /// Gets the class info.
        /// </summary>
        /// <param name="classIdParam">The class id param.</param>
        [RestMethod("/structure/classes/(id)")]
        public ExtendedObjectClass GetClassInfo(string classIdParam)
        {
            // Only include=templates (any case) switches to the full form with templates; any
            // other value gives the plain form.
            string includeTemplates = this.GetParameter("include", "").ToLowerInvariant();

            if (includeTemplates == "templates")
            {
                return GetFullClass(classIdParam);
            }

            int classId = Parser.ParseInteger(classIdParam, "classId");
            // The plain form passes null for the template list.
            return new ExtendedObjectClass(LogicContext.Vault.ClassOperations.GetObjectClass(classId), null, LogicContext.Vault);
        }

        /// <summary>
        /// Gets the full class.
        /// </summary>
        /// <param name="classInUrl">The class in URL.</param>
        [RestMethod("/structure/classes/(int:class)/full")]
        public ExtendedObjectClass GetFullClass(string classInUrl)
        {
            // Builds the class together with its template objects; a non-integer class ID throws
            // ArgumentException.
            int classID = 0;
            if (!int.TryParse(classInUrl, out classID))
            {
                throw new ArgumentException("Class must be identified with an integer");
            }

            M_Files.ObjectClass theClass = LogicContext.Vault.ClassOperations.GetObjectClass(classID);


            // Get the templates
            SearchConditions searchConditions = new SearchConditions();
            // Two condition sets are prepared: the first matches templates by their Class
            // property, the second by their Additional classes property.
            SearchConditions searchConditions2 = new SearchConditions();


            // A single condition object is configured step by step and added to the sets between
            // the steps.
            SearchCondition condition = new SearchCondition();
            condition.ConditionType = MFConditionType.MFConditionTypeEqual;
            // First step: the object's deleted status equals false.
            condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
            condition.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
            searchConditions.Add(-1, condition);
            searchConditions2.Add(-1, condition);


            condition.ConditionType = MFConditionType.MFConditionTypeEqual;
            // Second step: the built-in Is template property equals true.
            condition.Expression.SetPropertyValueExpression((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefIsTemplate, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            condition.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, true);
            searchConditions.Add(-1, condition);
            searchConditions2.Add(-1, condition);

            condition.ConditionType = MFConditionType.MFConditionTypeEqual;
            // Third step: the Class lookup equals classID, added only to the first set.
            condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, classID);
            condition.Expression.SetPropertyValueExpression((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            searchConditions.Add(-1, condition);

            // Last step: the same lookup value is matched against the Additional classes property
            // instead, added only to the second set.
            condition.Expression.SetPropertyValueExpression((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefAdditionalClasses, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            searchConditions2.Add(-1, condition);


            // No search flags are set; the false argument is passed to both searches alike.
            ObjectSearchResults results = LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByConditions(searchConditions, MFSearchFlags.MFSearchFlagNone, false);
            ObjectVersions resultsVersions = results.ObjectVersions;

            // The results of the second search are appended to the first. Nothing is removed as a
            // duplicate, so an object found by both searches is listed twice.
            results = LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByConditions(searchConditions2, MFSearchFlags.MFSearchFlagNone, false);
            foreach (ObjectVersion rv in results.ObjectVersions)
            {
                resultsVersions.Add(-1, rv);
            }

            return new ExtendedObjectClass(theClass, resultsVersions, LogicContext.Vault);
        }

        /// <summary>
        /// Gets the property definitions.
        /// </summary>
        /// <returns>Array of property definitions</returns>
        [RestMethod("/structure/properties")]
        [RestMethod("/structure/propertydefs", Deprecated = true)]
        public PropertyDef[] GetPropertyDefs()
        {
            // All property definitions are loaded first, and then narrowed by the optional ids and
            // filter query values.
            var pDefs = LogicContext.Vault.PropertyDefOperations.GetPropertyDefs();

            var propertyDefs = new List<PropertyDef>();

            // ids is a comma-separated list, e.g. "20,23,20". The dictionary stores each ID once,
            // so duplicates are harmless, and int.Parse throws on any non-number or empty segment
            // such as the middle of "1,,2".
            if (!string.IsNullOrEmpty(this.HttpContext.Request["ids"]))
            {
                var ids = new Dictionary<int, bool>();
                foreach (string sId in this.HttpContext.Request["ids"].Split(new[] { ',' }))
                {
                    ids[int.Parse(sId)] = true;
                }
                foreach (CyviRelAPI.PropertyDef propDef in pDefs)
                {
                    if (ids.ContainsKey(propDef.ID))
                    {
                        // Built with the logic context, where GetPropertyDef below builds from the
                        // session info.
                        propertyDefs.Add(new PropertyDef(propDef, this.LogicContext));
                    }
                }
            }
            else
            {
                foreach (CyviRelAPI.PropertyDef propDef in pDefs)
                {
                    propertyDefs.Add(new PropertyDef(propDef, this.LogicContext));
                }
            }


            // Perform list filters.
            string filter = this.HttpContext.Request["filter"];
            // The filter runs after the ids selection, so both must match for an item to remain.
            if (filter != null)
                propertyDefs = this.FilterPropertyDefs(filter, propertyDefs.ToArray());

            // Sorting relies on the comparison defined by PropertyDef, and happens after
            // filtering.
            propertyDefs.Sort();

            return propertyDefs.ToArray();
        }

        /// <summary>
        /// Gets the property def.
        /// </summary>
        /// <param name="id">The id of the property definition.</param>
        [RestMethod("/structure/propertydefs/(id)", Deprecated = true)]
        [RestMethod("/structure/propertiesws/(id)")]
        [RestMethod("/structure/properties/(id)")]
        public PropertyDef GetPropertyDef(string id)
        {
            // Returns a single property definition; a non-numeric ID throws ArgumentException.
            int propId = 0;
            if (int.TryParse(id, out propId))
            {
                return new PropertyDef(LogicContext.Vault.PropertyDefOperations.GetPropertyDef(propId), LogicContext.Vault.SessionInfo);
            }
            else
            {
                throw new ArgumentException("Id must be numeric");
            }
        }

        #endregion Class properties (metadata card) REST

        #region Workflows REST

        /// <summary>
        /// Gets the workflows.
        /// </summary>
        /// <returns>The workflows</returns>
        [RestMethod("/structure/workflows")]
        public Workflow[] GetWorkflows()
        {
            // Loads the workflows offered to the client; the object query value can narrow them to
            // one class.
            Workflows workflows = LogicContext.Vault.WorkflowOperations.GetWorkflowsForClient(false);

            // Get information about the object
            string szObject = HttpContext.Request["object"];
            if (!string.IsNullOrEmpty(szObject))
            {
                List<CyviRel.Web.Service.Structs.Workflow> filteredWorkflows = new List<CyviRel.Web.Service.Structs.Workflow>();

                // object must be "type,id,version", e.g. "0,15,3". Any other shape or a
                // non-integer part skips the filtering and returns an empty array rather than all
                // workflows.
                string[] Object = szObject.Split(new char[] { ',' });
                int iObjTypeID;
                int iObjInstanceID;
                int iObjVersion;

                if (Object.Length == 3 && int.TryParse(Object[0], out iObjTypeID) && int.TryParse(Object[1], out iObjInstanceID) && int.TryParse(Object[2], out iObjVersion))
                {
                    // Has corrent information about object, let filter
                    ObjVer objVer = new ObjVer();
                    objVer.SetIDs(iObjTypeID, iObjInstanceID, iObjVersion);

                    // The object's Class property decides which workflows apply to it.
                    PropertyValue classProperty = LogicContext.Vault.ObjectPropertyOperations.GetProperty(objVer, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);

                    foreach (M_Files.Workflow workflow in workflows)
                    {
                        // A workflow is kept if its class equals the object's class or if its
                        // ObjectClass is -3.
                        if (workflow.ObjectClass == -3 || workflow.ObjectClass == classProperty.TypedValue.GetLookupID())
                        {
                            // Was correct class
                            filteredWorkflows.Add(new CyviRel.Web.Service.Structs.Workflow(workflow));
                        }
                    }
                }
                return filteredWorkflows.ToArray();
            }
            else
            {
                // Without an object value, every workflow is returned unfiltered.
                Workflow[] results = Workflow.ParseCollection(workflows);
                return results;
            }
        }

        /// <summary>
        /// currentstate is optional. Missing means no current state is passed. The text "null" (in
        /// any case, since it is lowercased) passes a NULL lookup. A number passes that state ID as
        /// a lookup, and anything else fails in ParseInteger.
        /// </summary>
        [RestMethod("/structure/workflows/(id)/states")]
        public WorkflowState[] GetWorkflowStates(string workflowIdParam)
        {
            int workflowId = Parser.ParseInteger(workflowIdParam, "workflowId");

            string currenStateString = GetParameter("currentstate", "").ToLowerInvariant();
            M_Files.TypedValue currentstate = null;
            if (!string.IsNullOrEmpty(currenStateString))
            {
                currentstate = new M_Files.TypedValue();
                if (currenStateString == "null")
                {
                    currentstate.SetValueToNULL(MFDataType.MFDatatypeLookup);
                }
                else
                {
                    int iCurrentState = Parser.ParseInteger(currenStateString, "currentstate");
                    currentstate.SetValue(MFDataType.MFDatatypeLookup, iCurrentState);
                }
            }

            List<WorkflowState> results = new List<WorkflowState>();

            // The vault works out which states are returned from the given current state or from
            // its absence.
            States states = LogicContext.Vault.WorkflowOperations.GetWorkflowStates(workflowId, currentstate);

            foreach (State state in states)
            {
                results.Add(new WorkflowState(state));
            }

            return results.ToArray();
        }

        /// <summary>
        /// Single throws if no state, or more than one, has the requested ID, so an unknown state
        /// ID fails instead of returning null.
        /// </summary>
        [RestMethod("/structure/workflows/(id)/states/(id)")]
        public WorkflowState GetWorkflowState(string workflowIdParam, string workflowStateParam)
        {
            int workflowId = Parser.ParseInteger(workflowIdParam, "workflowId");
            int stateid = Parser.ParseInteger(workflowStateParam, "workflowState");

            return new WorkflowState(
                LogicContext.Vault.WorkflowOperations
                    .GetWorkflowStates(workflowId, null).Cast<State>().Single(state => state.ID == stateid)
                );

        }
        /// <summary>
        /// Gets the workflow states given the workflow and state.
        /// </summary>
        /// <param name="szWorkflowID">The sz workflow ID.</param>
        /// <param name="szCurrentStateID">The sz current state ID.</param>
        [RestMethod("/structure/workflows/(int:workflowID)/statesws/(int:currentstateID)")]
        public WorkflowState[] GetWorkflowStates(string szWorkflowID, string szCurrentStateID)
        {
            // Same listing as the GET with currentstate, but from route values, and a non-integer
            // ID returns an empty array instead of throwing.
            int workflowID, currentstateID;
            List<WorkflowState> results = new List<WorkflowState>();

            if (int.TryParse(szWorkflowID, out workflowID) && int.TryParse(szCurrentStateID, out currentstateID))
            {
                M_Files.TypedValue currentstate = new M_Files.TypedValue();
                currentstate.SetValue(MFDataType.MFDatatypeLookup, currentstateID);
                States states = LogicContext.Vault.WorkflowOperations.GetWorkflowStates(workflowID, currentstate);

                foreach (State state in states)
                {
                    results.Add(new WorkflowState(state));
                }
            }

            return results.ToArray();
        }

        /// <summary>
        /// Gets the workflow states given the workflow and state and object and version.
        /// </summary>
        /// <param name="szWorkflowID">The sz workflow ID.</param>
        /// <param name="typeID">The type ID.</param>
        /// <param name="objectID">The object ID.</param>
        /// <param name="version">The objectver.</param>
        /// <param name="szCurrentStateID">The sz current state ID.</param>
        [RestMethod("/structure/workflows/(int:workflowID)/(int:typeID)/(id:objID)/(ver:version)/statesws/(int:currentstateID)")]
        public WorkflowState[] GetWorkflowStatesWithObjVer(string szWorkflowID, string typeID, string objectID, string version, string szCurrentStateID)
        {
            // Like the route above, but the object version is also passed to the vault, which can
            // give a different set of states for that object. Non-integer workflow or state IDs
            // give an empty array; a bad type, ID or version fails in GetObjVer.
            int workflowID, currentstateID;
            List<WorkflowState> results = new List<WorkflowState>();

            if (int.TryParse(szWorkflowID, out workflowID) && int.TryParse(szCurrentStateID, out currentstateID))
            {
                M_Files.TypedValue currentstate = new M_Files.TypedValue();
                currentstate.SetValue(MFDataType.MFDatatypeLookup, currentstateID);
                States states = LogicContext.Vault.WorkflowOperations.GetWorkflowStatesEx(workflowID, currentstate, Parser.GetObjVer(typeID, objectID, version));

                foreach (State state in states)
                {
                    results.Add(new WorkflowState(state));
                }
            }

            return results.ToArray();
        }



        #endregion

        /// <summary>
        /// Gets the named ac ls.
        /// </summary>
        /// <returns>All the named acls.</returns>
        [RestMethod("/structure/namedaclsws")]
        public NamedACL[] GetNamedACLs()
        {
            // Returns every named ACL in the vault, converted to service structs.
            NamedACLs namedACLs = LogicContext.Vault.NamedACLOperations.GetNamedACLs();

            return NamedACL.ParseCollection(namedACLs);
        }

        /// <summary>
        /// Gets the current UTC timestamp.
        /// </summary>
        /// <returns>The current timestamp as a typed value.</returns>
        [RestMethod("/structure/currenttimestamp")]
        public TypedValue GetCurrentTimestamp()
        {
            M_Files.TypedValue typedValue = new M_Files.TypedValue();

            // The timestamp comes from this server's clock in UTC, not from the vault.
            typedValue.SetValue(MFDataType.MFDatatypeTimestamp, DateTime.UtcNow);
            return new TypedValue(typedValue);
        }


        /// <summary>
        /// Get a list of all objecttypes
        /// </summary>
        /// <returns></returns>
        [RestMethod("/structure/objecttypes", Method = "GET")]
        public ObjType[] GetAllObjecttypes()
        {
            // Returns every object type with no filtering, the same data as
            // GetObjectTypesFromVault but always from the session vault.
            var objTypes = LogicContext.Vault.ObjectTypeOperations.GetObjectTypes();
            return ObjType.ParseCollection(objTypes).ToArray();
        }

        /// <summary>
        /// Get a specific objecttypes
        /// </summary>
        /// <returns></returns>
        [RestMethod("/structure/objecttypes/(type)", Method = "GET")]
        public ObjType GetSingleObjtype(string id)
        {

            // A non-integer type ID fails in ParseInteger before any vault call.
            int iTypeID = Parser.ParseInteger(id, "objectType");
            M_Files.ObjType oObjType = LogicContext.Vault.ObjectTypeOperations.GetObjectType(iTypeID);
            ObjType nObj = new ObjType(oObjType);
            // Only one ACL is copied: the default ACL when present, otherwise the type's own ACL.
            // The other property of the result is left as the constructor set it.
            if (oObjType.DefaultAccessControlList != null)
                nObj.DefaultAccessControlList = new AccessControlList(oObjType.DefaultAccessControlList);
            else if (oObjType.AccessControlList != null)
                nObj.AccessControlList1 = new AccessControlList(oObjType.AccessControlList);
            return nObj;
        }

        /// <summary>
        /// Gets the classes by object type.
        /// </summary>
        /// <param name="typeID">The object type param.</param>
        /// <returns>That object-type's classes.</returns>
        [RestMethod("/structure/objecttypes/(int:typeID)/classes", Method = "GET")]
        public ObjectClass[] GetObjtypeClasses(string typeID)
        {
            // Same class listing as GetClassesByObjectType, but without access flags, filtering or
            // grouping.
            int objectType = 0;
            if (!int.TryParse(typeID, out objectType))
            {
                throw new ArgumentException("Object Type must be identified with an integer");
            }

            ObjectClass[] results = ObjectClass.ParseCollection(LogicContext.Vault.ClassOperations.GetObjectClasses(objectType), LogicContext.Vault);

            return results;
        }

        /// <summary>
        /// Gets the icon for Object-type.
        /// </summary>
        /// <param name="id">The id of the object type.</param>
        [RestMethod("/structure/objecttypes/(int:typeID)/icon", Method = "GET")]
        public void GetObjectTypeIconNew(string id)
        {
            // Both the type ID and the size (default 16) must be integers. A format error becomes
            // ArgumentException, unlike the other object-type icon endpoint, which uses Parser.
            int iTypeID, iSize;
            try
            {

                iTypeID = int.Parse(id);
                iSize = int.Parse(this.GetParameter("size", "16"));
            }
            catch (FormatException ex)
            {
                throw new ArgumentException("Could not parse the integer", ex);
            }

            byte[] icon = (byte[])LogicContext.Vault.ObjectTypeOperations.GetObjectType(iTypeID).Icon;

            if (icon != null)
            {

                StreamIconAsPng(icon, iSize);
            }
            else
            {
                // A missing icon gives NotFoundException with a message; the size limit is
                // enforced later in StreamIconAsPng.
                throw new NotFoundException("Thumbnail not found");
            }
        }


        /// <summary>
        /// Gets the icon for given class.
        /// </summary>
        /// <param name="classInUrl">The class ID.</param>
        [RestMethod("/structure/classes/(id)/icon", Method = "GET")]
        public void GetClassIcon(string classInUrl)
        {
            // No object type is given, so any fallback finds the object type from the class
            // itself.
            StreamClassIcon(classInUrl, null);
        }

        /// <summary>
        /// Gets the workflow.
        /// </summary>
        /// <param name="workflowID">The workflow ID.</param>
        [RestMethod("/structure/workflows/(id)", Method = "GET")]
        public Workflow GetSingleWorkflow(string workflowID)
        {
            // The value-list form of the workflows is fetched, and its result is not used.
            LogicContext.Vault.WorkflowOperations.GetWorkflowsAsValueListItems(false);
            // Convert.ToInt32 throws on a non-numeric ID.
            M_Files.Workflow oWorkflow = LogicContext.Vault.WorkflowOperations.GetWorkflowForClient(System.Convert.ToInt32(workflowID), true);
            return new Workflow(oWorkflow);
        }



        /// <summary>
        /// Filters the name of the property def.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="propertyDefs">The property defs.</param>
        /// <returns>Filted result</returns>
        List<PropertyDef> FilterPropertyDefs(string filter, PropertyDef[] propertyDefs)
        {
            // Keeps the property definitions whose name matches the filter. A null filter gives an
            // empty list, though GetPropertyDefs only calls this with a non-null filter.
            var results = new List<PropertyDef>();
            if (filter != null)
            {
                MFConditionType conditionType;
                // GetFilteringType returns the filter text to compare with and reports the
                // condition type it selected.
                filter = GetFilteringType(filter, out conditionType);
                string regEx = String.Empty;
                // Only the wildcard type needs a regular expression; it is built once, before the
                // loop.
                if (conditionType == MFConditionType.MFConditionTypeMatchesWildcardPattern)
                {
                    regEx = GetRegExEquivalantForWildcardPattern(filter);
                }
                foreach (var pd in propertyDefs)
                {
                    if (CheckFilterMatch(conditionType, pd.Name, filter))
                    {
                        results.Add(pd);
                    }
                    else
                        if (conditionType == MFConditionType.MFConditionTypeMatchesWildcardPattern && CheckPatternMatchs(pd.Name, regEx))
                    {
                        results.Add(pd);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Filters the name of the class list.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="items">The items.</param>
        /// <returns>Filted result</returns>
        static ObjectClass[] FilterClassList(string filter, ObjectClass[] items)
        {
            // Same matching rules as FilterPropertyDefs, applied to class names, returning an
            // array.
            List<ObjectClass> results = new List<ObjectClass>();
            if (filter != null)
            {
                MFConditionType conditionType;
                filter = GetFilteringType(filter, out conditionType);
                string regEx = String.Empty;
                if (conditionType == MFConditionType.MFConditionTypeMatchesWildcardPattern)
                {
                    regEx = GetRegExEquivalantForWildcardPattern(filter);
                }
                foreach (var propDef in items)
                {
                    if (CheckFilterMatch(conditionType, propDef.Name, filter))
                    {
                        results.Add(propDef);
                    }
                    else
                        if (conditionType == MFConditionType.MFConditionTypeMatchesWildcardPattern && CheckPatternMatchs(propDef.Name, regEx))
                    {
                        results.Add(propDef);
                    }
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// Streams the class icon for the given class.
        /// </summary>
        /// <param name="classIdParam">The class id param.</param>
        /// <param name="objectTypeIdParam">The object type id param.</param>
        private void StreamClassIcon(string classIdParam, string objectTypeIdParam)
        {
            // icon stays null when the class has no icon or when the lookup fails with the error
            // checked below; either way the code falls back to the object type.
            byte[] icon = null;
            int classId = Parser.ParseInteger(classIdParam, "Class ID");
            // Unlike the class ID, the size goes through int.Parse, so a bad size throws
            // FormatException.
            int iSize = int.Parse(this.GetParameter("size", "16"));
            int? objectTypeId = null;
            if (objectTypeIdParam != null)
            {
                objectTypeId = Parser.ParseInteger(objectTypeIdParam, "Object type ID");
            }

            try
            {
                // Class icons are stored on the class's item in the built-in Classes value list.
                ValueListItem valueListItem = LogicContext.Vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListClasses, classId);
                icon = (byte[])valueListItem.Icon;
            }
            catch (Exception ex)
            {
                // Only an error whose message contains this code is swallowed; any other error is
                // rethrown.
                if (ex.Message.Contains("(0x8004000B)"))
                {
                    // Class not found.
                }
                else
                {
                    throw;
                }
            }

            if (icon == null)
            {
                // Without an object type from the caller, the type is read from the class. If the
                // class does not exist, this call fails.
                if (!objectTypeId.HasValue)
                {
                    M_Files.ObjectClass objectClass = LogicContext.Vault.ClassOperations.GetObjectClass(classId);
                    objectTypeId = objectClass.ObjectType;
                }
                // The object type's icon is the fallback when the class has none.
                M_Files.ObjType objType = LogicContext.Vault.ObjectTypeOperations.GetObjectType(objectTypeId.Value);
                icon = (byte[])objType.Icon;
            }
            // If the object type has no icon either, the icon is not found.
            if (icon == null)
                throw new NotFoundException();
            // Size checking and PNG conversion happen in StreamIconAsPng.
            StreamIconAsPng(icon, iSize);
        }



        /// <summary>
        /// Returns the blank templates offered for the given object type, as built by the template
        /// dialog state for the current context.
        /// </summary>
        [RestMethod("/structure/objecttypes/(id)/templates/blank")]
        public List<ObjectTemplateSelectorItem> GetBlankTemplates(string objectTypeParam)
        {
            int objecttype = Parser.ParseInteger(objectTypeParam, "Object type");

            CyviRel.Web.Service.Registry.TemplateDialogState td = new CyviRel.Web.Service.Registry.TemplateDialogState(LogicContext);

            return td.GetBlankTemplates(objecttype);

        }


        /// <summary>
        /// Gets the icon for given file Extension
        /// </summary>
        /// <param name="extension">The extension</param>
        [RestMethod("/structure/filetypes/(:extension)/icon", RawOutput = true)]
        [MethodSecurity(MethodSecurity.None)]
        public void GetFileIcon(string extension)
        {
            // The default size here is 32, not 16 as in the other icon endpoints.
            int iSize = Parser.ParseInteger(this.GetParameter("size", "32"), "size");
            // The icon cache returns a file path for the extension and size, and that file is
            // streamed as is, without conversion.
            var iconPath = CyviRel.Web.Service.Utils.FileIconCache.Default.GetFileIconPath(extension, iSize);
            // The content type comes from the path's extension, e.g. ".jpg" gives "image/jpeg",
            // ".png" gives "image/png", and a path without an extension defaults to "image/png".
            var imageFormat = Path.GetExtension(iconPath) ?? "";
            if (imageFormat.Length > 1 && imageFormat[0] == '.')
                imageFormat = imageFormat.Substring(1);
            if (imageFormat == "")
                imageFormat = "png";
            if (imageFormat == "jpg")
                imageFormat = "jpeg";
            // The content type is set before the file bytes are copied to the response.
            HttpContext.Response.ContentType = "image/" + imageFormat;

            // The file is opened read-only and closed by the using block once it has been copied.
            using (var fileInStream = System.IO.File.Open(iconPath, FileMode.Open, FileAccess.Read))
                fileInStream.CopyTo(HttpContext.Response.OutputStream);
        }
    }
}
