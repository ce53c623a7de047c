/*
 * Exposes vault objects over REST. It reads object versions, properties, relationships, history,
 * sub-objects, workflow states, permissions and previews, and changes properties, titles, files,
 * check-out state, deletion state, workflow and ACLs. Each public method is bound to one or more
 * URL templates by its RestMethod attributes; the captured segments arrive as strings, which
 * Parser turns into ObjVer, ObjID or FileVer values before calls go to the operation groups of
 * LogicContext.Vault. Results are wrapped in the web-service struct types, and preview methods
 * write PNG bytes straight to HttpContext.Response. Query options come from GetParameter on the
 * current request. Writes that need a checked-out object either use CheckOutScope or pair CheckOut
 * with CheckIn, undoing the check-out when a later step throws.
 */
using CyviRel.Web.Service.Structs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyviRelAPI;
using CyviRel.Web.Service;
using PRIVITOR.Utils;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using PRIVITOR.Comparers;
using System.Reflection;
using ObjectVersion = CyviRel.Web.Service.Structs.ObjectVersion;
using PropertyValue = CyviRel.Web.Service.Structs.PropertyValue;
using Lookup = CyviRel.Web.Service.Structs.Lookup;
using TypedValue = CyviRel.Web.Service.Structs.TypedValue;
using ObjectVersionAndProperties = CyviRel.Web.Service.Structs.ObjectVersionAndProperties;
using NamedACL = CyviRel.Web.Service.Structs.NamedACL;
using AccessControlList = CyviRel.Web.Service.Structs.AccessControlList;
using AccessControlEntry = CyviRel.Web.Service.Structs.AccessControlEntry;
using ObjectVersionPermissions = CyviRel.Web.Service.Structs.ObjectVersionPermissions;
using FolderContentItems = CyviRel.Web.Service.Structs.FolderContentItems;
using FolderContentItem = CyviRel.Web.Service.Structs.FolderContentItem;
using VersionComment = CyviRel.Web.Service.Structs.VersionComment;
using ObjVer = CyviRelAPI.ObjVer;
using ObjID = CyviRelAPI.ObjID;
using FileVer = CyviRelAPI.FileVer;
using ObjectFile = CyviRelAPI.ObjectFile;
using PropertyDef = CyviRelAPI.PropertyDef;
using FolderUIState = CyviRel.Web.Service.Structs.FolderUIState;
using Vault = CyviRelAPI.Vault;

namespace PRIVITOR.RestHandlers
{
    /// <summary>
    /// REST handler for single objects and their versions. Public methods are reached through route
    /// templates, so a method's parameter order has to match the order of the captured segments in
    /// its attributes. Several methods call each other's endpoints directly, such as GetProperties,
    /// GetSubobjects, DeleteObject and CheckIn, so those calls also read the current request's
    /// query parameters.
    /// </summary>
    public class ObjectHandler: RestHandler
    {
        /// <summary>
        /// Lookup value that CreateObject writes into the State property of a newly created object
        /// that was given a workflow, after the object exists and before it is checked in.
        /// </summary>
        const long PSEUDOVALUE_FIRSTSTATE = -102;
        #region GET

        /// <summary>
        /// Returns one object version as an ExtendedObjectVersion. The include query parameter
        /// decides whether properties are fetched together with the version data in a single vault
        /// call, or whether only the version data is fetched.
        /// </summary>
        [RestMethod("/objects/(type)/(objectid)/(version)")]
        public ExtendedObjectVersion GetObject(string typeID, string objectID, string version)
        {
            // The last argument is true here, and the parsed version is then tested against -1,
            // which the code treats as the latest version. That test chooses between the
            // latest-version and the exact-version vault calls below.
            var parsedObjVer = Parser.GetObjVer(typeID, objectID, version, true);
            var isLatestObjVer = parsedObjVer.Version == -1;

            // Get include parameter
            var includeParam = GetParameter("include", "");
            // Splits the include list on commas, drops empty entries and trims each one. For
            // example, "properties, ,thumbnail" gives ["properties", "thumbnail"]. Only
            // "properties" is checked here; the whole string is passed on unchanged later.
            var includes = includeParam.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var trimmedIncludes = includes.Select(s => s.Trim()).ToArray();

            CyviRelAPI.ObjectVersion objectInfo = null;
            PropertyValues properties = null;
            // When properties were asked for, one call returns both the version data and its
            // properties. objectInfo then stays non-null, so the fallback call below is skipped.
            if (trimmedIncludes.Contains("properties"))
            {
                // We already have properties available => get both.
                var objectAndProperties = isLatestObjVer
                                        ? LogicContext.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(parsedObjVer.ObjID, true, false)
                                        : LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(parsedObjVer, false);
                objectInfo = objectAndProperties.VersionData;
                properties = objectAndProperties.Properties;
            }

            // Reached when properties were not requested. properties then stays null, and
            // CreateAndFillMissingExtensionsFromServer receives null for them.
            if (objectInfo == null)
            {
                // No properties available: get the ObjectVersion only.
                objectInfo = LogicContext.Vault.ObjectOperations.GetObjectInfo(parsedObjVer, isLatestObjVer, false);
            }

            // The raw include string is read again and passed on, so any include other than
            // "properties" is handled by the extension filler using LogicContext.
            return ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(objectInfo, properties, GetParameter("include", ""), LogicContext);
        }

        /// <summary>
        /// Returns version data and properties as one struct, using GetObjectVersionAndProperties,
        /// which picks the latest-version call when the version resolves to -1.
        /// </summary>
        [RestMethod("/objects/(type)/(objectid)/(version)/full", Extension = "GARTANO")]
        public ObjectVersionAndProperties GetFullObject(string typeID, string objectID, string version)
        {
            var objectVersionAndProperties = GetObjectVersionAndProperties(typeID, objectID, version);
            return new ObjectVersionAndProperties(objectVersionAndProperties, LogicContext);
        }

        /// <summary>
        /// Returns the item IDs held by lookup and multi-select lookup properties of the object
        /// whose value list equals the referenced type ID. Duplicates are kept, and the order
        /// follows the order of the object's property values.
        /// </summary>
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/references/(int:referencedTypeID)")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/references/(int:referencedTypeID)")]
        public int[] GetObjectReferences(string typeID, string objectID, string version, string referencedTypeID)
        {
            // Get a list of properties referencing the type.
            int wantedTypeID;
            // A referenced type that is not an integer is rejected with an ArgumentException
            // before any vault call is made.
            if (!int.TryParse(referencedTypeID, out wantedTypeID))
                throw new ArgumentException();
            // The object's property values for the requested version; the property definitions are
            // fetched next so that each value's data type and value list can be checked.
            var values = LogicContext.Vault.ObjectPropertyOperations.GetProperties(Parser.GetObjVer(typeID, objectID, version));
            var objectDefs = LogicContext.Vault.PropertyDefOperations.GetPropertyDefs();
            // Indexes all property definitions by ID once, so each property value is matched to
            // its definition without a vault call per property.
            var objectDefByID = new Dictionary<int, PropertyDef>();
            foreach (PropertyDef pd in objectDefs)
            {
                objectDefByID[pd.ID] = pd;
            }

            List<int> ids = new List<int>();
            foreach (CyviRelAPI.PropertyValue pv in values)
            {
                // A single-select lookup counts only when its definition's value list matches the
                // wanted type. For example, with wanted type 5, a lookup to value list 5 holding
                // item 42 adds 42, while a lookup to value list 6 adds nothing.
                if (objectDefByID[pv.PropertyDef].DataType == MFDataType.MFDatatypeLookup &&
                    objectDefByID[pv.PropertyDef].ValueList == wantedTypeID)
                {
                    // An empty single lookup returns null here and is skipped, so an unset lookup
                    // property contributes no ID.
                    CyviRelAPI.Lookup singleLookup = pv.TypedValue.GetValueAsLookup();
                    if (singleLookup != null)
                    {
                        ids.Add(singleLookup.Item);
                    }
                }
                else if (objectDefByID[pv.PropertyDef].DataType == MFDataType.MFDatatypeMultiSelectLookup &&
                    objectDefByID[pv.PropertyDef].ValueList == wantedTypeID)
                {
                    // A multi-select lookup whose value list matches adds every item in it, in
                    // list order. For example, items 3, 7 and 3 add 3, 7 and 3.
                    Lookups multiLookups = pv.TypedValue.GetValueAsLookups();
                    if (multiLookups != null)
                    {
                        foreach (CyviRelAPI.Lookup l in multiLookups)
                        {
                            ids.Add(l.Item);
                        }
                    }
                }
            }

            // IDs from single and multi-select properties are concatenated in property order, with
            // no de-duplication.
            return ids.ToArray();
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/references/(int:referencedTypeID)/count")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/references/(int:referencedTypeID)/count")]
        public PrimitiveType<int> GetObjectReferencesCount(string typeID, string objectID, string version, string referencedTypeID)
        {
            // The count is the length of the full ID array, so it runs the same property and
            // definition fetches as GetObjectReferences, and duplicate IDs are counted as well.
            return this.GetObjectReferences(typeID, objectID, version, referencedTypeID).Length;
        }

        /// <summary>
        /// Simulate a container that contains a single item.
        /// </summary>
        /// <remarks>
        /// This simulates a FolderContentItems object that contains a single ObjectVersion.
        /// </remarks>
        [RestMethod("/objects/(int:typeID)/(int:objectID)/(latest)/singleObject")]
        [RestMethod("/objects/(int:typeID)/(int:objectID)/(int:version)/singleObject")]
        public FolderContentItems GetSingleObject(string typeID, string objectID, string version)
        {
            ObjID objid = Parser.GetObjID(typeID, objectID);
            // Get the object's ObjectVersion
            CyviRelAPI.ObjectVersion objVersion;
            // Latest mode is chosen by comparing the raw version segment to "latest" without
            // regard to case; a numeric segment fetches that exact version. The small icon is not
            // requested.
            objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(Parser.GetObjVer(typeID, objectID, version, true), version.ToLower() == "latest", /*includeSmallIcon*/false);

            // Construct a "virtual" folder with the view mode and UI state the object has.
            string view = "_singleObject";
            // The view name "_singleObject" serves both as the key for the stored view mode and as
            // the path and view values of the returned container.
            ViewModeInfo viewMode = ViewModeInfo.UnserializeViewMode(LogicContext, view);
            // The virtual folder path embeds the vault GUID with its braces removed, so the UI
            // state is read for that vault-specific path. The second constructor argument is false
            // here, unlike the true used by GetMFDContents.
            CyviRel.Web.Service.Structs.Input.FolderInfo virtualFolder = new CyviRel.Web.Service.Structs.Input.FolderInfo(string.Format("V12/T{0}/I0/I0/I0/L1/L1",
                LogicContext.Vault.SessionInfo.VaultGUID.Replace("{", "").Replace("}", "")),
                false);
            // Reads the folder UI state for the virtual folder so the client can show the single
            // object with the same layout settings a folder would have.
            FolderUIState uiState = new FolderUIState(FolderUIStateProvider.GetUIState(virtualFolder, false, LogicContext));
            // Wraps the one fetched version in a one-element list so it has the same shape as a
            // real folder listing.
            return new FolderContentItems(new List<ObjectVersion>() { new ObjectVersion(objVersion) }, view, false, view, viewMode, uiState);
        }

        [RestMethod("/objects/(int:typeID)/(id:objID)/historyws")]
        public FolderContentItems GetHistory(string typeID, string objectID)
        {
            // History needs only the object's type and ID; every version of the object comes back
            // from the single GetHistory call.
            ObjID objid = Parser.GetObjID(typeID, objectID);
            ObjectVersions oVersion = LogicContext.Vault.ObjectOperations.GetHistory(objid);

            // Construct a "virtual" folder with the view mode and UI state the object has.
            string view = "_history";
            ViewModeInfo viewMode = ViewModeInfo.UnserializeViewMode(LogicContext, view);
            // UI state is keyed by the fixed version-history location rather than by a path built
            // from the object, so every object's history shares one layout.
            CyviRel.Web.Service.Structs.Input.FolderInfo virtualFolder = new CyviRel.Web.Service.Structs.Input.FolderInfo(SpecialFolderLocationIDs.VersionHistory);
            FolderUIState uiState = new FolderUIState(FolderUIStateProvider.GetUIState(virtualFolder, false, LogicContext));
            // ParseVersions converts each vault ObjectVersion into the web-service struct,
            // producing the folder items.
            return new FolderContentItems(ObjectVersion.ParseVersions(oVersion), view, false, view, viewMode, uiState);
        }

        [RestMethod("/objects/(int:typeID)/(int:objectID)/(latest)/collectionmembers")]
        [RestMethod("/objects/(int:typeID)/(int:objectID)/(int:version)/collectionmembers")]
        public FolderContentItems GetCollectionMembers(string typeID, string objectID, string version)
        {
            // Collection members are read for the exact version given, so members of an older
            // version of a collection can differ from those of the latest.
            ObjVer objver = Parser.GetObjVer(typeID, objectID, version);
            ObjectVersions member = LogicContext.Vault.ObjectOperations.GetCollectionMembers(objver);

            // Construct a "virtual" folder with the view mode and UI state the object has.
            string view = "_members";
            ViewModeInfo viewMode = ViewModeInfo.UnserializeViewMode(LogicContext, view);
            CyviRel.Web.Service.Structs.Input.FolderInfo virtualFolder = new CyviRel.Web.Service.Structs.Input.FolderInfo(SpecialFolderLocationIDs.CollectionMembers);
            FolderUIState uiState = new FolderUIState(FolderUIStateProvider.GetUIState(virtualFolder, false, LogicContext));
            // Same container shape as GetHistory, keyed by the "_members" view and the
            // collection-members location.
            return new FolderContentItems(ObjectVersion.ParseVersions(member), view, false, view, viewMode, uiState);
        }
        /// <summary>
        /// WS version for the relationshipsfolder. The relationships Folder exists in the vault root folder.
        /// RelFolder is simulated using this function (uses vault.GetRelationships())
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="objectID"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        [RestMethod("/objects/(int:typeID)/(id:objID)/(ver:version)/relationshipsws")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/relationshipsws")]
        public FolderContentItems GetRelationshipsFolder(string typeID, string objectID, string version)
        {
            ObjVer objver = Parser.GetObjVer(typeID, objectID, version);
            // Relationships are fetched in both directions; the direction query parameter used by
            // GetRelationships is not read here.
            ObjectVersions member = LogicContext.Vault.ObjectOperations.GetRelationships(objver, MFRelationshipsMode.MFRelationshipsModeAll);

            // Construct a "virtual" folder with the view mode and UI state the object has.
            string view = "_relationships";
            ViewModeInfo viewMode = ViewModeInfo.UnserializeViewMode(LogicContext, view);
            CyviRel.Web.Service.Structs.Input.FolderInfo virtualFolder = new CyviRel.Web.Service.Structs.Input.FolderInfo(SpecialFolderLocationIDs.RelationshipsPane);
            FolderUIState uiState = new FolderUIState(FolderUIStateProvider.GetUIState(virtualFolder, false, LogicContext));
            // Returned items come from GetRelationships without filtering, so deleted or stub
            // versions the vault returns are included.
            return new FolderContentItems(ObjectVersion.ParseVersions(member), view, false, view, viewMode, uiState);
        }

        /// <summary>
        /// Returns the related objects either as full ObjectVersion structs or as lightweight
        /// lookups, filtered by direction and optionally by object type, all chosen by query
        /// parameters.
        /// </summary>
        [RestMethod("/objects/(type)/(objectid)/(version)/relationships")]
        public Union<ObjectVersion[], Lookup[]> GetRelationships(string typeID, string objectID, string version)
        {
            ObjVer objver = Parser.GetObjVer(typeID, objectID, version);
            // The direction is lowercased, so "FROM" and "from" both choose from-this-object. Any
            // value other than "from" or "to", including the default "both", keeps all
            // relationships.
            string direction = this.GetParameter("direction", "both").ToLowerInvariant();
            MFRelationshipsMode relationshipDirection = MFRelationshipsMode.MFRelationshipsModeAll;
            if (direction == "from") { relationshipDirection = MFRelationshipsMode.MFRelationshipsModeFromThisObject; }
            if (direction == "to") { relationshipDirection = MFRelationshipsMode.MFRelationshipsModeToThisObject; }

            // Cast to a typed sequence so the type filter and projections below can run as LINQ;
            // the filtering happens lazily when ToArray runs.
            var relationshipObjects = LogicContext.Vault.ObjectOperations.GetRelationships(objver, relationshipDirection).Cast<CyviRelAPI.ObjectVersion>();

            // "-" marks an absent objtype parameter. Any other value must parse as an integer, and
            // only related objects of that object type are kept.
            var objTypeParam = this.GetParameter("objtype", "-");
            if (objTypeParam != "-")
            {
                var objTypeRestriction = Parser.ParseInteger(objTypeParam, "objtype");
                relationshipObjects = relationshipObjects.Where(ov => ov.ObjVer.Type == objTypeRestriction);
            }

            // Only "objectversion", in any case, returns full structs; any other value for type
            // returns lookups.
            string type = this.GetParameter("type", "objectversion").ToLower();
            if (type == "objectversion")
            {
                return new Union<CyviRel.Web.Service.Structs.ObjectVersion[], Lookup[]>(
                    relationshipObjects.Select(ov => new CyviRel.Web.Service.Structs.ObjectVersion(ov))
                    .ToArray());
            }
            else
            {
                // Each lookup carries the related object's ID, version, title and deleted flag;
                // Hidden is always false because no hidden state is read from the vault.
                return new Union<CyviRel.Web.Service.Structs.ObjectVersion[], Lookup[]>(
                    relationshipObjects.Select(ov => new Lookup
                    {
                        Deleted = ov.Deleted,
                        DisplayValue = ov.Title,
                        Hidden = false,
                        Item = ov.ObjVer.ID,
                        Version = ov.ObjVer.Version
                    })
                    .ToArray());
            }
        }

        /// <summary>
        /// Counts whatever GetRelationships would return for the same query parameters, checking
        /// which branch of the union was filled before casting its array.
        /// </summary>
        [RestMethod("/objects/(type)/(objectid)/(version)/relationships/count")]
        public PrimitiveType<int> GetRelationshipsCount(string typeID, string objectID, string version)
        {
            var results = GetRelationships(typeID, objectID, version);
            if (results.ValueType == typeof(Lookup[]))
            {
                return ((Lookup[])results.Value).Length;
            }
            else
            {
                return ((ObjectVersion[])results.Value).Length;
            }
        }
        

        // this function received the objecvtersion collection and populates it
        private void AddObjectFromLookupToVersionList(List<ObjectVersion> objVersions, string typeID, Lookup lookup)
        {
            // don't add deleted or hidden objects
            if( lookup.Deleted || lookup.Hidden ) return;

            // Builds an ObjVer for the exact version stored in the lookup, using the value list ID
            // as the object type, and fetches that version rather than the latest.
            var ov = Parser.GetObjVer(typeID, lookup.Item.ToString(), lookup.Version.ToString());
            var ovToAdd = new ObjectVersion(LogicContext.Vault.ObjectOperations.GetObjectInfo(ov, /*useLatest*/false, /*requireSmallIcon*/false));
            // The lookup's own Deleted flag was checked above, but the fetched version is checked
            // again because it reports its own deleted state.
            if (!ovToAdd.Deleted)
                objVersions.Add(ovToAdd);
        }
        /// <summary>
        /// WS version for the relationshipsfroms Folder. 
        /// GetRelationshipsFromObject() goes through the lookup properties and gets the referenced objects
        /// of real object types
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="objectID"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/relationshipsfrom")]
        public ObjectVersion[] GetRelationshipsFromObject(string typeID, string objectID, string version)
        {
            // Collects the objects this object points to through its lookup properties, keeping
            // only references into real object types and skipping deleted or hidden ones.
            List<ObjectVersion> resultVersions = new List<ObjectVersion>();

            // Goes through this handler's GetProperties, so the current request's query parameters
            // apply. The cast on the next line expects the plain array branch of the union, which
            // is what GetProperties returns unless iconClues=true is passed.
            Union<PropertyValue[], PropertiesWithIconClues> props = this.GetProperties(typeID, objectID, version);
            PropertyValue[] currentProperties = (PropertyValue[])props.Value;
            foreach(PropertyValue propVal in currentProperties)
            {
                // Only single and multi-select lookups can point at other objects; all other data
                // types are passed over.
                if (propVal.TypedValue.DataType == MFDataType.MFDatatypeLookup || propVal.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
                {
                    // Two vault calls per lookup property: its definition gives the value list,
                    // and that value list's object type tells whether it is a real object type.
                    PropertyDef def_4_current = LogicContext.Vault.PropertyDefOperations.GetPropertyDef(propVal.PropertyDef);					//Property def of current lookup
                    CyviRelAPI.ObjType def_4_values = LogicContext.Vault.ObjectTypeOperations.GetObjectType(def_4_current.ValueList);			//Value type
                    // Lookups into value lists that are not real object types are skipped, so only
                    // references to actual objects are collected.
                    if (!def_4_values.RealObjectType) continue;																					//Lookup is to type
                    if (propVal.TypedValue.DataType == MFDataType.MFDatatypeLookup && propVal.TypedValue.Lookup != null)
                    {

                        // The value list ID is passed as the type string, so the referenced
                        // object's ObjVer gets that type together with the lookup's item and
                        // version.
                        AddObjectFromLookupToVersionList(resultVersions, def_4_current.ValueList.ToString(), propVal.TypedValue.Lookup);
                    }
                    else if(propVal.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup && propVal.TypedValue.Lookups != null){
                        // Each entry of a multi-select lookup is added on its own, in list order;
                        // the helper drops deleted or hidden entries.
                        foreach (Lookup obj in propVal.TypedValue.Lookups)
                        {
                            AddObjectFromLookupToVersionList(resultVersions, def_4_current.ValueList.ToString(), obj);
                        }
                    }
                }
            }

            // Results follow property order, then lookup order, with no de-duplication, so an
            // object referenced by two properties appears twice.
            return resultVersions.ToArray();
        }

        /// <summary>
        /// WS version for the relationshipstos Folder. 
        /// It runs  a query to find the objects with  which have Lookup to property which references the objects
        /// </summary>
        /// <param name="typeID">Type id of the object</param>
        /// <param name="objectID">Object id</param>
        /// <param name="version">Object version</param>
        /// <returns></returns>
        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/relationshipsto")]
        public ObjectVersion[] GetRelationshipsToObject(string typeID, string objectID, string version)
        {
            // Finds objects that point to this object through a multi-select lookup on the given
            // type, and keeps only versions that are the latest for the current user and are not
            // deleted.
            List<ObjectVersion> resultVersions = new List<ObjectVersion>();
            
            //construct the query
            int objectIDInt = Parser.ParseInteger(objectID, "ID");
            // The search has a single condition: the multi-select lookup value for the type equals
            // a lookup list built below.
            SearchConditions scs = new SearchConditionsClass();
            SearchCondition sc = new SearchConditionClass();
            // The value list holds two items: the object's ID and the fixed item -1000. Both are
            // added with index -1, which appends them to the collection.
            Lookups lus = new LookupsClass();
            CyviRelAPI.Lookup newLookup = new LookupClass();
            newLookup.Item = objectIDInt;
            lus.Add(-1, newLookup);
            CyviRelAPI.Lookup newLookup2 = new LookupClass();
            newLookup2.Item = -1000;
            lus.Add(-1, newLookup2);
            CyviRelAPI.TypedValue tv = new TypedValueClass();
            tv.SetValueToMultiSelectLookup(lus);
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            Expression ex = new ExpressionClass();
            // typeID is parsed with Int32.Parse, so a non-numeric type throws a FormatException,
            // and it is used as the value list of the typed value expression.
            ex.SetTypedValueExpression(MFDataType.MFDatatypeMultiSelectLookup, Int32.Parse(typeID), MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.Set(ex, MFConditionType.MFConditionTypeEqual, tv);
            scs.Add(-1, sc);
            // Starts from a flag set that disables relevancy ranking; the next line clears the
            // include-unmanaged-objects flag from that set.
            MFSearchFlags searchFlags = MFSearchFlags.MFSearchFlagDisableRelevancyRanking;
            searchFlags &= ~MFSearchFlags.MFSearchFlagIncludeUnmanagedObjects;

            // Runs the search with the built condition and flags, together with fixed numeric
            // limits.
            ObjectSearchResults allResults = LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(scs, searchFlags, false, 51, 60);


            foreach (CyviRelAPI.ObjectVersion result in allResults)
            {
                // Older versions and deleted objects are left out, so each result is the version
                // this user would see as the latest.
                if (!result.ThisVersionLatestToThisUser || result.Deleted) continue;
                resultVersions.Add(new ObjectVersion(result));
            }
            return resultVersions.ToArray();
        }

        /// <summary>
        /// Checks whether the object version is a stub.
        /// </summary>
        /// <param name="objectVersion"></param>
        /// <returns></returns>
        protected bool IsSpecialObject(CyviRelAPI.ObjectVersion objectVersion)
        {
            // An object counts as special only when the vault marks its version as a stub; every
            // other version returns false.
            if (objectVersion.IsStub == true)
            {
                // Filtro Proxy
                return true;
            }

            return false;
        }
        /// <summary>
        /// WS version for the general relationshipsfolder.
        /// GetRelationshipForPropertiespane() goes through the relationships of the object and adds the
        /// latest versions that are not stubs, collection members and objects found by a lookup search
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="objectID"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/relationshipsForPropertiespane")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/relationshipsForPropertiespane")]
        public ObjectVersion[] GetRelationshipForPropertiespane(string typeID, string objectID, string version)
        {
            // Get object version
            ObjVer objver = Parser.GetObjVer(typeID, objectID, version);
            // Relationships in both directions form the first part of the result; collection
            // members and search results are appended after them.
            ObjectVersions member = LogicContext.Vault.ObjectOperations.GetRelationships(objver, MFRelationshipsMode.MFRelationshipsModeAll);

            var resultVersions = new List<ObjectVersion>();

            // Go thought the relationships of the object
            foreach (CyviRelAPI.ObjectVersion objVer in member)
            {
                // se modrará el estade de seleccion de los chekouts y los proxys
                bool selectState = true;

                // Users only see the latest versions and objects that have been checkout to them
                if (objVer.ThisVersionLatestToThisUser || objVer.ObjectCheckedOutToThisUser)
                {
                    //ver si es el objeto que queremos
                    selectState = IsSpecialObject(objVer);

                    // A version is kept when it is the latest for this user or checked out to this
                    // user, and it is not a stub. For example, a checked-out older version is
                    // kept, while a stub of the latest version is dropped.
                    if (selectState == false)
                    {
                        // Agregamos el objecto a la lista
                        resultVersions.Add(new ObjectVersion(objVer));
                    }
                }
            }
            // If it is a collection, add its members.
            if (objver.Type == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection)
            {
                // Primero se obtienen los objetos miembros de la colección
                ObjectVersions memberObjVer = LogicContext.Vault.ObjectOperations.GetCollectionMembers(objver);
                // Members of a document collection are appended without the latest, stub or
                // deleted checks applied to relationships above.
                foreach (CyviRelAPI.ObjectVersion objVer in memberObjVer)
                {
                    resultVersions.Add(new ObjectVersion(objVer));
                }
            }

            // Incluimos el resto de objetos que referencian esta propiedad
            // Creamos la query
            SearchCondition sc = new SearchConditionClass();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            Expression ex = new ExpressionClass();
            // Same kind of expression as GetRelationshipsToObject, a multi-select lookup over the
            // value list parsed from typeID, but with a list holding only the item -1000.
            ex.SetTypedValueExpression(MFDataType.MFDatatypeMultiSelectLookup, Int32.Parse(typeID), MFParentChildBehavior.MFParentChildBehaviorNone, null);

            Lookups lus = new LookupsClass();
            CyviRelAPI.Lookup newLookup = new LookupClass();
            newLookup.Item = -1000;
            lus.Add(-1, newLookup);
            // Buscamos la query.
            CyviRelAPI.TypedValue tv = new TypedValueClass();
            tv.SetValueToMultiSelectLookup(lus);
            sc.Set(ex, MFConditionType.MFConditionTypeEqual, tv);

            // Unlike GetRelationshipsToObject, this uses the single-condition search call with no
            // extra flags.
            ObjectSearchResults allResults = LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByCondition(sc, false);

            // Search hits pass the same latest-for-user and not-deleted filter as in
            // GetRelationshipsToObject.
            foreach (CyviRelAPI.ObjectVersion result in allResults)
            {
                //Again, only latest and shared and not deleted
                if (!result.ThisVersionLatestToThisUser || result.Deleted) continue;

                resultVersions.Add(new ObjectVersion(result));
            }
            // The three sources are concatenated without de-duplication, so an object that is both
            // related and found by the search appears twice.
            return resultVersions.ToArray();
        }
        /// <summary>
        /// Gets the relationships of the object as a sorted array.
        /// Used also for the properties pane
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="objectID"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/relationshipsAsArray")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/relationshipsAsArray")]
        public ObjectVersion[] GetRelationshipAsArray(string typeID, string objectID, string version)
        {
            // Get object version
            ObjVer objver = Parser.GetObjVer(typeID, objectID, version);
            // Fetches all relationships; the version in the route selects which version's
            // relationships are read.
            ObjectVersions member = LogicContext.Vault.ObjectOperations.GetRelationships(objver, MFRelationshipsMode.MFRelationshipsModeAll);

            List<ObjectVersion> members = new List<ObjectVersion>();

            //sort the objectversions
            member.Sort(new ObjectComparer());
            // The collection has already been sorted in place with ObjectComparer, so the output
            // array keeps that order. No deleted or stub filtering is done here.
            foreach (CyviRelAPI.ObjectVersion objVer in member)
            {
                members.Add(new ObjectVersion(objVer));
            }

            return members.ToArray();
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/relationships")]
        public ArrayList GetObjectRelationships(string typeID, string objectID, string version)
        {
            // Returns related objects in an untyped ArrayList, filtered by the optional objtype
            // and direction query parameters and sorted with ObjectComparer.
            ArrayList objectVersions = new ArrayList();

            string objtypestring = this.GetParameter("objtype", "");
            int objType = 0;
            bool hasObjType = false;
            // A missing or non-integer objtype leaves hasObjType false, so no type filter is
            // applied rather than an error being raised.
            if (Int32.TryParse(objtypestring, out objType))
                hasObjType = true;

            string relationshipstring = this.GetParameter("direction", "both");
            MFRelationshipsMode relationshipType = MFRelationshipsMode.MFRelationshipsModeAll;
            // The switch matches case-sensitively, so "From" falls to the default branch and keeps
            // all relationships, unlike GetRelationships, which lowercases the value first.
            switch (relationshipstring)
            {
                case "from": relationshipType = MFRelationshipsMode.MFRelationshipsModeFromThisObject; break;
                case "to": relationshipType = MFRelationshipsMode.MFRelationshipsModeToThisObject; break;
                case "both": relationshipType = MFRelationshipsMode.MFRelationshipsModeAll; break;
                default: break;
            }
            string typeString = this.GetParameter("type", "ObjectVersion");

            // parse input parameters
            ObjVer objver = Parser.GetObjVer(typeID, objectID, version);
            ObjectVersions member = LogicContext.Vault.ObjectOperations.GetRelationships(objver, relationshipType);

            //sort the objectversions
            member.Sort(new ObjectComparer());
            foreach (CyviRelAPI.ObjectVersion objVer in member)
            {
                // Keeps a version when no type filter is set or its object type equals the
                // requested one; deleted versions are then dropped.
                if (hasObjType == false || objType == objVer.ObjVer.Type)
                {
                    if (!objVer.Deleted)
                        objectVersions.Add(new ObjectVersion(objVer));
                }
            }
            return objectVersions;
        }

        [RestMethod("/objects/(int:objID)/(int:version)/canCompleteAssignment")]
        [RestMethod("/objects/(int:objID)/(latest)/canCompleteAssignment")]
        public PrimitiveType<bool> CanCompleteAssignment(string objectID, string version)
        {
            //parse parameters
            string typestring = "10";
            // The object type is fixed to "10" here, so only the object ID and version come from
            // the route.
            PropertyValues pv = LogicContext.Vault.ObjectPropertyOperations.GetProperties(Parser.GetObjVer(typestring, objectID, version));
            bool freturn = false;
            foreach (CyviRelAPI.PropertyValue propertyValue in pv)
            {
                bool bEnded = false;
                // Only the property definition MFBuiltInPropertyDefAssignedTo is examined; other
                // property values are skipped.
                if (propertyValue.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefAssignedTo)
                {
                    CyviRel.Web.Service.Structs.TypedValue ztv = new CyviRel.Web.Service.Structs.TypedValue(propertyValue.TypedValue);
                    // An assigned-to property with no lookups ends the whole loop, leaving the
                    // result false.
                    if (ztv.Lookups == null || ztv.Lookups.Length <= 0)
                        break;
                    foreach (CyviRel.Web.Service.Structs.Lookup lookup in ztv.Lookups)
                    {
                        // True when the session user is one of the assignees or is logged on as a
                        // substitute of one. For example, with assignees 5 and 9 and session user
                        // 9, the second lookup matches.
                        if( LogicContext.Vault.SessionInfo.UserID == lookup.Item || LogicContext.Vault.SessionInfo.IsLoggedOnUserSubstituteOfUser(lookup.Item))
                        {
                            freturn = true;
                            bEnded = true;
                            break;
                        }
                    }
                    // bEnded carries the inner break out to the property loop, so scanning stops
                    // at the first match.
                    if (bEnded)
                        break;
                }
            }
            // False when there is no assigned-to property, when it is empty, or when no assignee
            // matches the session user or a user they substitute for.
            return freturn;
        }
        /// <summary>
        /// Version of GetSubObjects that returns an array structure.
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="objectID"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/subobjects")]
        public ObjectVersion[] GetSubobjectVersions(string typeID, string objectID, string version)
        {
            // Runs the owner-property search, then sorts the result in place with ObjectComparer
            // before converting it.
            ObjectVersions ovs = SearchSubObjects(typeID, objectID, version);
            var resultObjectVersions = new List<ObjectVersion>();
            ovs.Sort(new ObjectComparer());
            foreach (CyviRelAPI.ObjectVersion objVer in ovs)
            {
                resultObjectVersions.Add(new ObjectVersion(objVer));
            }
            return resultObjectVersions.ToArray();
        }

        [RestMethod("/objects/(int:typeID)/(id:objID)/(ver:version)/subobjectsws")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/subobjectsws")]
        public FolderContentItems GetSubobjects(string typeID, string objectID, string version)
        {
            // Same search as GetSubobjectVersions, returned unsorted inside a folder container
            // keyed by the "_subobjects" view and the sub-objects pane location.
            ObjectVersions ovs = SearchSubObjects(typeID, objectID, version);

            // Construct a "virtual" folder with the view mode and UI state the object has.
            string view = "_subobjects";
            ViewModeInfo viewMode = ViewModeInfo.UnserializeViewMode(LogicContext, view);
            CyviRel.Web.Service.Structs.Input.FolderInfo virtualFolder = new CyviRel.Web.Service.Structs.Input.FolderInfo(SpecialFolderLocationIDs.SubobjectsPane);
            FolderUIState uiState = new FolderUIState(FolderUIStateProvider.GetUIState(virtualFolder, false, LogicContext));
            return new FolderContentItems(ObjectVersion.ParseVersions(ovs), view, false, view, new ViewModeInfo() { }, uiState);
        }

        protected ObjectVersions SearchSubObjects(string typeID, string objectID, string version)
        {
            // The parent's version is parsed but only its type and ID are used below, so
            // sub-objects are found by owner reference regardless of version.
            var objectVersion = Parser.GetObjVer(typeID, objectID, version);
            // The object's type defines which property definition links a sub-object to its owner;
            // that definition becomes the search expression.
            var owner_PropertyDefId = LogicContext.Vault.ObjectTypeOperations.GetObjectType(objectVersion.Type).OwnerPropertyDef;

            SearchConditions srcds = new SearchConditionsClass();

            SearchCondition srcd_1 = new SearchConditionClass();
            // First condition: the owner property, read as a lookup, equals the parent's ID. For
            // example, a parent with ID 17 matches sub-objects whose owner lookup holds 17.
            srcd_1.Expression.SetPropertyValueExpression(owner_PropertyDefId, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            srcd_1.ConditionType = MFConditionType.MFConditionTypeEqual;
            srcd_1.TypedValue.SetValue(MFDataType.MFDatatypeLookup, objectVersion.ID);
            srcds.Add(-1, srcd_1);

            // Get non-deleted objects.
            SearchCondition srcd_2 = new SearchConditionClass();
            // Second condition: the deleted status is false, so deleted sub-objects are excluded
            // by the search itself.
            srcd_2.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
            srcd_2.ConditionType = MFConditionType.MFConditionTypeEqual;
            srcd_2.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
            srcds.Add(-1, srcd_2);

            // Both conditions must hold; no flags are set and the latest-version filtering of
            // other searches here is not applied.
            ObjectSearchResults sr = LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByConditions(srcds, MFSearchFlags.MFSearchFlagNone, false);
            return sr.ObjectVersions;
        }
        [RestMethod("/objects/(type)/(objectid)/(version)/subobjects/count")]
        public PrimitiveType<int> GetSubobjectsCount(string typeID, string objectID, string version)
        {
           // Counts by building the full sub-objects folder, including view mode and UI state, and
           // taking its item count.
           return this.GetSubobjects(typeID, objectID, version).Items.Length;
        }
        [RestMethod("/objects/(int:typeID)/(int:objectID)/(latest)/mfdcontents")]
        [RestMethod("/objects/(int:typeID)/(int:objectID)/(int:version)/mfdcontents")]
        public FolderContentItems GetMFDContents(string typeID, string objectID, string version)
        {
            // Construct a "virtual" folder with the view mode and UI state the object has.
            var objVer = Parser.GetObjVer(typeID, objectID, version);
            // Fetches the exact version, passing true as the third argument, unlike the other
            // GetObjectInfo calls in this handler.
            var objectInfo = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, false, true);

            string parentView = GetParameter("parentView", "/");
            // The view is the parent path with "O" appended; for example, a parentView of "/V5/"
            // gives "/V5/O", and a missing parentView gives "/O".
            string view = parentView + "O";

            // The UI state is read for the parent folder path, so the object's contents share the
            // parent view's layout settings.
            var virtualFolder = new CyviRel.Web.Service.Structs.Input.FolderInfo(parentView, true);

            var uiState = new FolderUIState(FolderUIStateProvider.GetUIState(virtualFolder, false, LogicContext));

            var viewMode = ViewModeInfo.UnserializeViewMode(LogicContext, view);
            // "_mfdcontents" is the container's name and the true flag marks it as multi-file
            // contents, while the computed view string is passed as its path.
            return new FolderContentItems(new List<ObjectVersion>(1){ new ObjectVersion(objectInfo) }, "_mfdcontents", true /*mfd*/, view, viewMode, uiState);
        }

        /// <summary>
        /// Returns an object's properties in one of three forms: with icon clues, formatted for
        /// display, or plain, chosen by the iconClues and forDisplay query parameters, with
        /// iconClues checked first.
        /// </summary>
        [RestMethod("/objects/(type)/(objectid)/(version)/properties")]
        public Union<PropertyValue[], PropertiesWithIconClues> GetProperties(string typeID, string objectID, string version)
        {
            // Check the flags to see which method we should call
            if (this.GetParameter("iconClues", "") == "true")
            {
                // Parse input parameters
                var propValues = LogicContext.Vault.ObjectPropertyOperations.GetProperties(Parser.GetObjVer(typeID, objectID, version));

                // The icon clue list is always empty; only the properties part of the result
                // carries data.
                var iconClues = new IconClue[0];

                return new PropertiesWithIconClues(PropertyValue.ParseProperties(propValues, LogicContext), iconClues);
            }
            else if (this.GetParameter("forDisplay", "") == "true")
            {
                // The display-form call returns properties prepared by the vault for display, and
                // they are parsed without LogicContext, unlike the other two branches.
                var propertiesForDisplay = LogicContext.Vault.ObjectPropertyOperations.GetPropertiesForDisplay(Parser.GetObjVer(typeID, objectID, version));

                return PropertyValue.ParseProperties(
                        propertiesForDisplay);
            }
            else
            {
                var values = LogicContext.Vault.ObjectPropertyOperations.GetProperties(Parser.GetObjVer(typeID, objectID, version));

                return PropertyValue.ParseProperties(
                        values,
                    LogicContext);
            }
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/properties/(id)")]
        public PropertyValue GetProperty(string typeID, string objectID, string version, string propertyID)
        {
            // The property ID must parse as an integer; the label "Property ID" is passed to the
            // parser to name the failing value.
            var propValue = LogicContext.Vault.ObjectPropertyOperations.GetProperty(Parser.GetObjVer(typeID, objectID, version), Parser.ParseInteger(propertyID, "Property ID"));
            return new PropertyValue(propValue);
        }

        [RestMethod("/objects/(int:typeID)/(id:objID)/(ver:version)/effectivePermissions")]
        public EffectivePermissions GetEffectivePermissions(string typeID, string objectID, string version)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version);
            // The effective permissions are checked against the ACL of the exact object version.
            var objectPermissions = LogicContext.Vault.ObjectOperations.GetObjectPermissions(objVer);
            var accessControlList = objectPermissions.AccessControlList;

            // Each flag is a separate access check of the session against the object's ACL, so the
            // four results are independent of one another.
            var permissions = new EffectivePermissions
            {
                Read = LogicContext.Vault.SessionInfo.CheckObjectAccess(accessControlList, MFObjectAccess.MFObjectAccessRead),
                Edit = LogicContext.Vault.SessionInfo.CheckObjectAccess(accessControlList, MFObjectAccess.MFObjectAccessEdit),
                Delete = LogicContext.Vault.SessionInfo.CheckObjectAccess(accessControlList, MFObjectAccess.MFObjectAccessDelete),
                ChangePermissions = LogicContext.Vault.SessionInfo.CheckObjectAccess(accessControlList, MFObjectAccess.MFObjectAccessChangePermissions)
            };

            return permissions;
        }

        #endregion

        #region PUT
        /// <summary>
        /// Puts properties
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="objectID"></param>
        /// <param name="version"></param>
        /// <param name="properties"></param>
        /// <returns></returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/properties", Method="PUT")]
        public ExtendedObjectVersion SetPropertiesAllowingNameChange(string typeID, string objectID, string version, List<PropertyValue> properties)
        {
            // Lets the client change the name property and writes the full property set when
            // anything differs.
            return this.SetProperties(typeID, objectID, version, true, properties);
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/propertiesnonamechange", Method="PUT")]
        public ExtendedObjectVersion SetPropertiesDisallowingNameChange(string typeID, string objectID, string version, List<PropertyValue> properties)
        {
            // Writes only the differing properties under permission checks, dropping the class
            // property, unless a class change forces a full write.
            return this.SetProperties(typeID, objectID, version, false, properties);
        }

        /// <summary>
        /// Compares the client's properties with the latest version on the server and writes only
        /// when something differs. If nothing differs, it returns the latest version unchanged
        /// without any write.
        /// </summary>
        private ExtendedObjectVersion SetProperties(string typeID, string objectID, string version, bool allowNameChange, List<PropertyValue> properties)
        {
            // Set when the class property changed, which forces the full-write path even when name
            // changes are not allowed.
            bool bResend = false;
            // get input
            IDs ids = new IDsClass();
            var objVer = Parser.GetObjVer(typeID, objectID, version);

            // The comparison always uses the latest version's properties, whatever version the
            // route names, while the writes below target the parsed objVer.
            var objectAndProperties = LogicContext.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(objVer.ObjID, true, false);

            // Check if the client wants to change the name. 
            bool wantsToChangeName = properties.Any(x => x.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle);

            // different flags the need to write; paramMatch counts client properties that matched
            // a server property, so extra client properties can be spotted after the loop.
            bool different = false;
            int paramMatch = 0;

            foreach (CyviRelAPI.PropertyValue pv in objectAndProperties.Properties)
            {
                // The server's name property takes part in the comparison only when the client
                // sent a name; otherwise a missing name in the request does not count as a
                // difference.
                if (wantsToChangeName || pv.PropertyDef != (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle)
                {
                    bool match = false;

                    // compare the values
                    foreach (PropertyValue newPv in properties)
                    {
                        // Client properties are matched to server properties by definition ID;
                        // each match increments paramMatch, including timestamp properties.
                        if (pv.PropertyDef == newPv.PropertyDef)
                        {
                            // get the typevalue from the new property
                            CyviRelAPI.PropertyValue newMFPropertyValue = newPv.toMFType();
                            match = true;
                            paramMatch++;

                            // Timestamp properties never count as changed, since their values are
                            // later taken from the server anyway.
                            if (pv.TypedValue.DataType != MFDataType.MFDatatypeTimestamp)
                            {
                                // Differences are judged by display value with the default
                                // culture-sensitive, case-sensitive String.Compare. A sent
                                // property with definition 33 always counts as different, even
                                // when its text is equal.
                                if (String.Compare(newMFPropertyValue.TypedValue.DisplayValue, pv.TypedValue.DisplayValue) != 0 ||
                                    pv.PropertyDef == 33)
                                {
                                    // A change of the class property requires setting all properties
                                    if (newMFPropertyValue.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
                                    {
                                        // A changed class means the property set may need to
                                        // follow the new class, so the full-write path is chosen
                                        // later.
                                        bResend = true;
                                    }
                                    different = true;
                                    break;
                                }
                            }

                        }
                    }

                    // if no matches => missing values, to keep them
                    if (!match)
                    {
                        // A server property the client did not send counts as a difference, and
                        // its definition ID is recorded in ids, which is passed to
                        // SetWithPermissions on the permissions path.
                        different = true;
                        ids.Add(-1, pv.PropertyDef);
                    }

                    // The outer loop stops at the first difference, so paramMatch then counts only
                    // matches found so far and the check after the loop sees a shortfall.
                    if (different)
                        break;
                }
            }

            // if the number of the params is not the same => treat as different
            if (paramMatch != properties.Count)
                different = true;

            if (different == true)
            {
                // The client list is converted to vault PropertyValues; this collection is what
                // gets written in either path.
                PropertyValues intPropertyValues = PropertyValue.ParseProperties(properties);

                // Timestamp values are taken from the server.
                foreach (CyviRelAPI.PropertyValue pv in intPropertyValues)
                {
                    // Each timestamp in the client list takes the server's value for the same
                    // definition, so client-sent timestamps are not written as given.
                    if (pv.TypedValue.DataType == MFDataType.MFDatatypeTimestamp)
                    {
                        CyviRelAPI.TypedValue unitTV = null;
                        try
                        {
                            // When the server has no such property the lookup throws, the catch
                            // swallows it, and the timestamp's TypedValue is set to null.
                            CyviRelAPI.PropertyValue getValue = objectAndProperties.Properties.SearchForProperty(pv.PropertyDef);
                            unitTV = getValue.TypedValue;
                        }
                        catch
                        {
                        }
                        pv.TypedValue = unitTV;

                    }
                }

                // Set the properties.
                if (allowNameChange || bResend)
                {
                    // With this endpoint, we set all of the object's properties.
                    objectAndProperties = LogicContext.Vault.ObjectPropertyOperations.SetAllProperties(objVer, true, intPropertyValues);
                }
                else
                {
                    // Remove the class property from the intPropertyValues and set the other properties with permissions.
                    for (int i = 1; i <= intPropertyValues.Count; ++i)
                    {
                        // The vault collection is 1-based, hence the loop from 1 to Count. The
                        // first class property found is removed and the loop exits at once, so
                        // removal never shifts an index that is still to be read.
                        CyviRelAPI.PropertyValue pv = intPropertyValues[i];
                        if (pv.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
                        {
                            intPropertyValues.Remove(i);
                            break;
                        }
                    }

                    // A batch of one is built so the write can use SetWithPermissions, which takes
                    // the ids list, merge-overwrite flags and an ACL mode that the plain setters
                    // do not take.
                    SetPropertiesParamsOfMultipleObjects setProps = new SetPropertiesParamsOfMultipleObjectsClass();
                    SetPropertiesParams setProp = new SetPropertiesParamsClass();
                    setProp.SetWithPermissions(objVer, true, true, intPropertyValues, false, ids, MFObjectOperationFlags.MFObjectOperationFlagAllowOverwriteExternalMergeProperties, MFACLEnforcingMode.MFACLEnforcingModeNone, null);
                    setProps.Add(-1, setProp);
                    ObjectVersionAndPropertiesOfMultipleObjects objOfMultipleObjects = LogicContext.Vault.ObjectPropertyOperations.SetPropertiesOfMultipleObjects(setProps);

                    // The result replaces objectAndProperties only when exactly one object came
                    // back; otherwise the latest version read before the write is returned.
                    if (objOfMultipleObjects.Count == 1)
                        objectAndProperties = objOfMultipleObjects[1];
                }
            }

            // parse output
            return ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(
                   objectAndProperties,
                   this.GetParameter("include", ""),
                   LogicContext);
        }
        /// <summary>
        /// Renames the object
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="objectID"></param>
        /// <param name="version"></param>
        /// <param name="newObjectName"></param>
        /// <returns></returns>
        [RestMethod("/objects/(int:typeID)/(id:objID)/(ver:version)/titlews", Method = "PUT", Deprecated = true)]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/titlews", Method = "PUT", Deprecated = true)]
        [RestMethod("/objects/(int:typeID)/(id:objID)/(:version)/rename", Method = "PUT", Deprecated = true)]
        [RestMethod("/objects/(type)/(objectid)/(version)/title", Method = "PUT")]
        public ObjectVersion RenameObject(string typeID, string objectID, string version, PrimitiveType<string> newObjectName)
        {
            // parse inputs
            var newName = newObjectName.Value;
            // Parses the route without the extra argument used by GetObject, then fetches the
            // version data together with its properties.
            var objVer = Parser.GetObjVer(typeID, objectID, version);
            var objectAndProperties = LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(objVer, true);

            // bail out if the title isn't different
            CyviRelAPI.ObjectVersion objVersion = objectAndProperties.VersionData;
            // An unchanged title returns the current version without checking out, so no new
            // version is created.
            if (objVersion.Title == newName)
            {
                return new ObjectVersion(objVersion);
            }

            // Get the object's class and the class's name property def.
            var classId = objectAndProperties.Properties.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass).TypedValue.GetValueAsLookup().Item;
            // Reads the class from the class property's lookup; the class decides which property
            // definition holds the object's name.
            var objectClass = LogicContext.Vault.ClassOperations.GetObjectClass(classId);
            var classNamePropertyID = objectClass.NamePropertyDef;

            PropertyDef classNamePropertyDef = LogicContext.Vault.PropertyDefOperations.GetPropertyDef(classNamePropertyID);

            // A name property with an automatic value type cannot be set by hand, so the request
            // fails with HTTP 403 before any check-out.
            if( classNamePropertyDef.AutomaticValueType != MFAutomaticValueType.MFAutomaticValueTypeNone)
            {
                throw new HttpException(403, $"The property '{classNamePropertyDef.Name}' has an automatically generated value.");
            }

            // The name change and any file rename happen inside one check-out scope, and Commit is
            // called only after both calls succeed.
            using (var checkOutScope = new CheckOutScope(LogicContext, objVersion))
            {
                // Set the name with properties.
                var classNameProperty = new CyviRelAPI.PropertyValue();
                classNameProperty.PropertyDef = classNamePropertyID;
                classNameProperty.TypedValue.SetValue(MFDataType.MFDatatypeText, newName);
                // Writes the name to the scope's checked-out version; the returned version data is
                // needed to see whether the object is single-file and what its file is.
                objVersion = LogicContext.Vault.ObjectPropertyOperations.SetProperty(checkOutScope.ObjectVersion.ObjVer, classNameProperty).VersionData;

                // If it's a singlefileobject, rename the file as well.
                if (objVersion.SingleFile)
                {
                    // This should be the only file.
                    var file = objVersion.Files[1];
                    // In a single-file object the first file, at 1-based index 1, gets the new
                    // name and keeps its extension, so the file title follows the object title.
                    LogicContext.Vault.ObjectFileOperations.RenameFile(objVersion.ObjVer, file.FileVer, newName, file.Extension, false);
                }

                checkOutScope.Commit();

                // Get view with updated information (this gets file changes).
                CyviRelAPI.ObjectVersion finalWorkingVersion = checkOutScope.ObjectVersion.ObjectCheckedOut ?
                    LogicContext.Vault.ObjectOperations.GetObjectInfo(checkOutScope.ObjectVersion.ObjVer, false, false) :
                    checkOutScope.ObjectVersion;

                // Return done objectview
                return new ObjectVersion(finalWorkingVersion);
            }
        }

        /// <summary>
        /// Sets or clears the single-file flag from the request body and returns the object's info
        /// re-read after the change.
        /// </summary>
        [RestMethod("/objects/(int:typeID)/(int:objectID)/(latest)/singlefile", Method = "PUT")]
        public ObjectVersion SetSingleFileObject(string typeID, string objectID, string version, bool singleFile)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version);
            // Changes the single-file flag on the parsed version; the version is fetched again
            // afterwards so the returned data includes the change.
            LogicContext.Vault.ObjectOperations.SetSingleFileObject(objVer, singleFile);
            return new ObjectVersion(LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, false, false));
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(:version)/setsinglefile", Deprecated = true)]
        public ObjectVersion SetSingleFileObject(string typeIDParam, string objectIDParam, string versionParam)
        {
            // get input
            var objVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam);
            // Deprecated route that always turns the object into a single-file object.
            LogicContext.Vault.ObjectOperations.SetSingleFileObject(objVer, true);
            return new ObjectVersion(LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, false, false));
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(:version)/setmultifile", Deprecated = true)]
        public ObjectVersion SetMultiFileObject(string typeIDParam, string objectIDParam, string versionParam)
        {
            // get input
            var objVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam);
            // Deprecated route that always turns the object into a multi-file object.
            LogicContext.Vault.ObjectOperations.SetSingleFileObject(objVer, false);
            return new ObjectVersion(LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, false, false));
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/complete", Method="PUT")]
		[RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/complete", Method="PUT")]
        public ObjectVersion MarkComplete(string typeIDParam, string objectIDParam, string versionParam, AssignmentState assignmentState)
        {
            // Only a true value is accepted; a request to mark the assignment not complete is
            // rejected with ArgumentException before anything changes.
            if (!assignmentState.Value)
                throw new ArgumentException("Value must be 'true'", "complete");
            
            // The object version to complete; the checkout scope below works on the checked-out
            // version derived from it.
            var objVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam);

            // Check out the task (if it's not already).
            using (var scope = new PRIVITOR.Utils.CheckOutScope(LogicContext, objVer))
            {
                // Mark complete.
                ObjectVersion objVersion = new ObjectVersion(LogicContext.Vault.ObjectPropertyOperations.MarkAssignmentComplete(scope.ObjectVersion.ObjVer).VersionData);

                // Leave a comment, if user set it.
                if (!String.IsNullOrEmpty(assignmentState.Comment))
                {
                    // The optional comment is stored as multi-line text under property definition
                    // 33 through SetVersionComment, on the version returned by marking the
                    // assignment complete.
                    var propertyValue = new CyviRelAPI.PropertyValue();
                    propertyValue.PropertyDef = 33;
                    propertyValue.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, assignmentState.Comment);
                    LogicContext.Vault.ObjectPropertyOperations.SetVersionComment(objVersion.ObjVer.toMFType(), propertyValue);
                }

                // Check in and return
                scope.Commit();
                // After Commit, a scope version still checked out is re-read from the server;
                // otherwise the scope's version is returned as is.
                CyviRelAPI.ObjectVersion finalVersion = scope.ObjectVersion.ObjectCheckedOut ?
                    LogicContext.Vault.ObjectOperations.GetObjectInfo(scope.ObjectVersion.ObjVer, false, false) :
                    scope.ObjectVersion;
                return new ObjectVersion(finalVersion);
            }
        }

		[RestMethod("/objects/(int:typeID)/(int:objID)/(:version)/markcomplete", Deprecated = true)]
        public ObjectVersion MarkComplete(string typeIDParam, string objectIDParam, string versionParam)
        {
            var objVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam);
            // Deprecated route that marks the assignment complete on the given version directly,
            // with no check-out scope and no comment.
            return new ObjectVersion(LogicContext.Vault.ObjectPropertyOperations.MarkAssignmentComplete(objVer).VersionData);
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/displayproperties")]
		[RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/displayproperties")]
        public PropertyValue[] GetPropertiesForDisplay(string typeIDParam, string objectIDParam, string versionParam)
        {
            // Get the properties
            PropertyValuesForDisplay propValues = LogicContext.Vault.ObjectPropertyOperations.GetPropertiesForDisplay(Parser.GetObjVer(typeIDParam, objectIDParam, versionParam));
            var resultsvalues = new List<PropertyValue>();
            // Each display-form property value is converted one by one, keeping the vault's order.
            foreach (CyviRelAPI.PropertyValueForDisplay pv in propValues)
            {
                resultsvalues.Add(new PropertyValue(pv));
            }
            return resultsvalues.ToArray();
        }

        [RestMethod("/objects/propertycollection", Method="POST")]
        [RestMethod("/objects/properties", Method="POST")]
        [RestMethod("/objects/getpropsofmultipleobjects", Method="POST", Deprecated=true)]
        public PropertyValue[][] GetPropertiesOfMultipleObjects(CyviRel.Web.Service.Structs.ObjVer[] objVers) 
        {
            // Converts the posted ObjVer structs into a vault ObjVers collection; index -1 appends
            // each one in input order.
            var objverContainer = new ObjVersClass();
            foreach (var objVer in objVers)
            {
                objverContainer.Add(-1, objVer.toMFType());
            }

            // Shares the conversion of results with the semicolon-list GET route through the
            // private overload.
            return this.GetPropertiesOfMultipleObjects(objverContainer);
        }

        /// <summary>
        /// Gets the properties of multiple objects.
        /// </summary>
        /// <param name="objverContainer">Collection of ObjVers</param>
        /// <returns></returns>
        private PropertyValue[][] GetPropertiesOfMultipleObjects(ObjVers objverContainer) 
        {
             //call the api
            CyviRelAPI.PropertyValuesOfMultipleObjects result = LogicContext.Vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjects(objverContainer);

            // parse results
            var parsedResult = new List<PropertyValue[]>();
            CyviRelAPI.PropertyValues pvs;
            // Each result item is the property set of one requested object, in the same order as
            // the input, so the outer array lines up with the request.
            foreach( var enumPartialListObject in result)
            {
                pvs = (CyviRelAPI.PropertyValues)enumPartialListObject;

                var innerList = new List<PropertyValue>();
                foreach (CyviRelAPI.PropertyValue pv in pvs)
                {
                    // Converts every vault property value in the set to the web-service struct.
                    innerList.Add(new PropertyValue(pv));
                }
                parsedResult.Add(innerList.ToArray());
            }
            return parsedResult.ToArray();
        }


        [RestMethod("/objects/(type)/(objectid)/(version)/checkedout", Method = "GET")]
        public PrimitiveType<MFCheckOutStatus> GetCheckOutStatus(string typeParam, string objIdParam, string versionParam)
        {
            // The last argument is true, and the latest version is always examined, so the status
            // reflects the object's current check-out state whatever version is named.
            ObjVer objVer = Parser.GetObjVer(typeParam, objIdParam, versionParam, true);
            CyviRelAPI.ObjectVersion objInfo = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true /*latest version*/);
            // The to-this-user test comes first because an object checked out to the current user
            // is also checked out; reversing the order would never report CheckedOutToCurrentUser.
            if (objInfo.ObjectCheckedOutToThisUser)
                return MFCheckOutStatus.CheckedOutToCurrentUser;
            else if (objInfo.ObjectCheckedOut)
                return MFCheckOutStatus.CheckedOut;
            else
                return MFCheckOutStatus.CheckedIn;
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/checkedout", Method = "PUT")]
        public ObjectVersion SetCheckOutStatus(string typeParam, string objIdParam, string versionParam, PrimitiveType<MFCheckOutStatus> checkOutStatus)
        {
            ObjVer objVer = Parser.GetObjVer(typeParam, objIdParam, versionParam, true);
            CyviRelAPI.ObjectVersion objInfo = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true /*latest version*/);
            // A request for plain CheckedOut is read as a check-out by the current user, since no
            // one else can be made the holder through this call.
            if (checkOutStatus == MFCheckOutStatus.CheckedOut)
                checkOutStatus = MFCheckOutStatus.CheckedOutToCurrentUser;

            MFCheckOutStatus currentStatus;
            // Same mapping as GetCheckOutStatus, so the requested and current states can be
            // compared directly.
            if (objInfo.ObjectCheckedOutToThisUser)
                currentStatus = MFCheckOutStatus.CheckedOutToCurrentUser;
            else if (objInfo.ObjectCheckedOut)
                currentStatus = MFCheckOutStatus.CheckedOut;
            else
                currentStatus = MFCheckOutStatus.CheckedIn;

            // don't do anything if it's already in that state
            if (checkOutStatus == currentStatus)
                return new ObjectVersion(objInfo);

            // if we're doing a force undo operation
            CyviRelAPI.ObjectVersion resultInfo;
            // Only an object checked out to someone else, with CheckedIn requested and force=true,
            // is force-undone; without force the check-in below is attempted instead.
            if (currentStatus == MFCheckOutStatus.CheckedOut &&
                    checkOutStatus == MFCheckOutStatus.CheckedIn &&
                    GetBooleanParameter("force", false))
            {
                resultInfo = LogicContext.Vault.ObjectOperations.ForceUndoCheckout(objInfo.ObjVer);
                return new ObjectVersion(resultInfo);
            }

            // Check-in uses the latest version's ObjVer read above rather than the parsed one.
            if (checkOutStatus == MFCheckOutStatus.CheckedIn)
            {
                // check in
                resultInfo = LogicContext.Vault.ObjectOperations.CheckIn(objInfo.ObjVer);
                return new ObjectVersion(resultInfo);
            }
            else
            {
                // check out
                CyviRelAPI.ObjectVersion checkedOutInfo = LogicContext.Vault.ObjectOperations.CheckOut(objVer.ObjID);
                // Check-out works on the ObjID, so the version segment in the route does not
                // matter for this branch.
                return new ObjectVersion(checkedOutInfo);
            }
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/checkedout", Method = "PUT")]
        public ObjectVersion SetCheckedOut(string typeID, string objID, bool state)
        {
            // Routes without a version use "latest", so check-in then acts on the latest version.
            return this.SetCheckedOut(typeID, objID, "latest", state);
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(:versionID)/checkedout", Method = "PUT")]
        public ObjectVersion SetCheckedOut(string typeID, string objectID, string version, bool state)
        {
            CyviRel.Web.Service.Structs.ObjectVersion result;
            // Checking out needs only type and ID; checking in uses the full ObjVer, so the
            // version matters only for state false.
            if (state)
            {
                ObjID objid = Parser.GetObjID(typeID, objectID);
                CyviRelAPI.ObjectVersion ovs = LogicContext.Vault.ObjectOperations.CheckOut(objid);
                result = new ObjectVersion(ovs);
            }
            else
            {
                ObjVer objver = Parser.GetObjVer(typeID, objectID, version);
                CyviRelAPI.ObjectVersion oVersion = LogicContext.Vault.ObjectOperations.CheckIn(objver);
                result = new ObjectVersion(oVersion);
            }

            // A last-modified time later than the server's current UTC time is replaced by that
            // time. For example, a timestamp five minutes ahead becomes now, so the cache header
            // never points into the future.
            if (result.LastModifiedUtc.CompareTo(System.DateTime.Now.ToUniversalTime()) > 0)
            {
                // LastMod date appears to be in the future, let's use the server's local time instead
                result.LastModifiedUtc = System.DateTime.Now.ToUniversalTime();
            }
            // The HTTP Last-Modified header is set from the UTC value converted to local time.
            HttpContext.Response.Cache.SetLastModified(result.LastModifiedUtc.ToLocalTime());
            // The ETag is "Version" followed by the version number; for example, version 7 gives
            // "Version7".
            HttpContext.Response.Cache.SetETag(String.Concat("Version", result.ObjVer.Version));

            return result;
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/checkout", Deprecated = true)]
        public ObjectVersion CheckOut(string typeIDParam, string objectIDParam)
        {
            // Deprecated check-out route that delegates to SetCheckedOut with state true, so it
            // also sets the cache headers.
            return SetCheckedOut(typeIDParam, objectIDParam, true);
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(:version)/checkin", Deprecated = true)]
        public ObjectVersion CheckIn(string typeIDParam, string objectIDParam, string versionParam)
        {
            // Deprecated check-in route that delegates to SetCheckedOut with state false for the
            // given version.
            return SetCheckedOut(typeIDParam, objectIDParam, versionParam, false);
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(:version)/forceundocheckout", Deprecated = true)]
        public ObjectVersion ForceUndoCheckOut(string typeIDParam, string objectIDParam, string versionParam)
        {
            // parse inputs
            ObjVer ovID = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam);
            // Checkin the object
            CyviRelAPI.ObjectVersion result = LogicContext.Vault.ObjectOperations.ForceUndoCheckout(ovID);
            // A null result from the vault is passed on as null instead of being wrapped.
            if (result != null)	return new CyviRel.Web.Service.Structs.ObjectVersion(result);
            else return null;
        }
        #endregion

        #region DELETE
        /// <summary>
        /// Removes the object and returns the version the caller can still see, or null when none
        /// remains visible to them.
        /// </summary>
        [RestMethod("/objects/(int:typeID)/(id:objectID)", Method="DELETE")]
        public ObjectVersion DeleteObject(string typeID, string objectID)
        {
            // Parse input parameters
            ObjID objid = Parser.GetObjID(typeID, objectID);
            // delete the object
            CyviRelAPI.ObjectVersion ov = LogicContext.Vault.ObjectOperations.RemoveObject(objid);

            //return null if it actualy did delete the object, as it is not accessible by the user other than by permissions
            if (ov.Deleted || !ov.VisibleAfterOperation) return null;
            // Reached only when the object is neither marked deleted nor hidden after the removal,
            // so the caller still has a visible version to receive.
            return new CyviRel.Web.Service.Structs.ObjectVersion(ov);
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/undelete", Deprecated = true)]
        public ObjectVersion UndeleteObject(string typeID, string objectID)
        {
            ObjID objid = Parser.GetObjID(typeID, objectID);
            // Deprecated route that restores a deleted object by ObjID and returns the resulting
            // version.
            return new ObjectVersion(LogicContext.Vault.ObjectOperations.UndeleteObject(objid));
        }

        [RestMethod("/objects/(type)/(objectid)/deleted", Method = "PUT")]
        public ObjectVersion ChangeDeletedState(string typeID, string objectID, PrimitiveType<bool> deleteFlag)
        {
            // Reads the latest version, with the last argument set to true, so a deleted object
            // can still be found and compared.
            ObjVer objVer = Parser.GetObjVer(typeID, objectID, "latest", true /*anyDeletedState*/);
            CyviRelAPI.ObjectVersion objInfo = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true /*latest version*/);
            ObjectVersion result = new ObjectVersion(objInfo);

            // Nothing changes when the requested flag equals the current deleted state; the
            // current version is returned.
            if (deleteFlag == result.Deleted)
                return result;

            // Deletion and restore go through the DeleteObject and UndeleteObject endpoints, so a
            // delete can return null exactly as DeleteObject does.
            if (deleteFlag == true)
                result = this.DeleteObject(typeID, objectID);
            else if (deleteFlag == false)
                result = this.UndeleteObject(typeID, objectID);

            return result;
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/files/(int:fileID)/(int:fileVersion)", Method="DELETE")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/files/(int:fileID)/(int:fileVersion)", Method = "DELETE")]
        public ObjectVersion DeleteFile(string typeID, string objectID, string version, string fileID, string fileVersion)
        {
            CyviRelAPI.ObjVer resolvedObjVer = Parser.GetObjVer(typeID, objectID, version);
            // The file is addressed by numeric ID and version from the route; both are parsed into
            // a FileVer before removal.
            CyviRelAPI.FileVer resolvedFileVer = Parser.GetFileVer(fileID, fileVersion);

            return new CyviRel.Web.Service.Structs.ObjectVersion(LogicContext.Vault.ObjectFileOperations.RemoveFile(resolvedObjVer, resolvedFileVer));
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)/title", Method = "PUT")]
        public ObjectVersion RenameFile(string typeID, string objectID, string version, string fileParam, PrimitiveType<string> fileNewName)
        {
            // parse parameters
            ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);
            ObjectFiles objVerFiles = LogicContext.Vault.ObjectFileOperations.GetFiles(objVer);
            // The file segment is resolved against the object's file list by ID or GUID, then the
            // rename runs on that file's FileVer.
            ObjectFile currentFileVersion = Parser.GetFileByIDOrGUID(objVerFiles, fileParam);
            return RenameFileVersion(currentFileVersion.FileVer, fileNewName, objVer);
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)", Method = "DELETE")]
        public ObjectVersion DeleteFile(string typeID, string objectID, string version, string fileParam)
        {
            // parse parameters
            ObjVer resolvedObjVer = Parser.GetObjVer(typeID, objectID, version);
            ObjectFiles objVerFiles = LogicContext.Vault.ObjectFileOperations.GetFiles(resolvedObjVer);
            // Same resolution by ID or GUID as RenameFile, then the file is removed from the
            // parsed version.
            ObjectFile currentFileVersion = Parser.GetFileByIDOrGUID(objVerFiles, fileParam);
            return new ObjectVersion(LogicContext.Vault.ObjectFileOperations.RemoveFile(resolvedObjVer, currentFileVersion.FileVer));
        }
        #endregion

        #region POST


        /// <summary>
        /// Renames a file addressed by numeric file ID and version; the check-out and single-file
        /// handling is shared through RenameFileVersion.
        /// </summary>
        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/files/(int:fileID)/(int:fileVersion)/title", Method="PUT")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(:version)/files/(int:fileID)/(int:fileVersion)/rename", Method="PUT", Deprecated=true)]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/files/(int:fileID)/(int:fileVersion)/title", Method = "PUT")]
        public ObjectVersion RenameFile(string typeID, string objectID, string version, string fileID, string fileVersion, PrimitiveType<string> fileNewName)
        {
            // parse input parameters
            var resolvedObjVer = Parser.GetObjVer(typeID, objectID, version);
            var resolvedFileVer = Parser.GetFileVer(fileID, fileVersion);

            return this.RenameFileVersion(resolvedFileVer, fileNewName, resolvedObjVer);
        }

        /// <summary>
        /// Return itself if no modifications are made, otherwise return a new object version representing the change
        /// </summary>
        /// <param name="fileVer"></param>
        /// <param name="fileNewName"></param>
        /// <param name="objVer"></param>
        /// <returns></returns>
        internal ObjectVersion RenameFileVersion(CyviRelAPI.FileVer fileVer, PrimitiveType<string> fileNewName, CyviRelAPI.ObjVer objVer)
        {
            // Parse the new name and extension from this objver
            string title = fileNewName.Value;
            // title and nameFromObjVer start equal; title is cut to the part before the last dot
            // while the extension is taken from nameFromObjVer.
            string nameFromObjVer = fileNewName.Value;
            string extension = "";
            int fileID = fileVer.ID;

            // Splits at the last dot. For example, "report.v2.pdf" gives title "report.v2" and
            // extension "pdf", while "notes" keeps the full name and an empty extension.
            int indexOfDot = nameFromObjVer.LastIndexOf('.');
            if (indexOfDot != -1)
            {
                title = title.Substring(0, indexOfDot);
                extension = nameFromObjVer.Substring(indexOfDot + 1);
            }

            // Get the latest version of the object
            var objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true, true);

            // Return itself if no modifications are made
            foreach (CyviRelAPI.ObjectFile file in objVersion.Files)
            {
                // Only the file with the same file ID is compared; an exact title and extension
                // match returns the current version without any change.
                if (file.FileVer.ID != fileVer.ID) continue;
                if (file.Title == title && file.Extension == extension)
                {
                    return new ObjectVersion(objVersion);
                }
                else
                {
                    // We can break out here, since the changes will be made later by the property operation
                    break;
                }
            }


            // Rename handling of single file objects. Also ensures the NamePropertyDef is not automatically generated by its value function
            int? nameDefIdForSFO = null;
            // In a single-file object whose new title differs from the object title, the object's
            // name property also has to change, and it is validated before checking out.
            if (objVersion.SingleFile == true && title != objVersion.Title)
            {
                // Since we need to do two separate property and filename actions, ensure API validation is run on current class of the object
                var properties = LogicContext.Vault.ObjectPropertyOperations.GetProperties(objVersion.ObjVer);

                // Get the object's class and the class's name property def.
                var SFOclassId = properties.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass).TypedValue.GetValueAsLookup().Item;
                // The object's class gives the name property definition that will receive the new
                // title.
                var SFOLclass = LogicContext.Vault.ClassOperations.GetObjectClass(SFOclassId);
                var SFOclassNamePropertyDefId = SFOLclass.NamePropertyDef;

                // Check if the property is automatically generated
                PropertyDef classNamePropertyDef = LogicContext.Vault.PropertyDefOperations.GetPropertyDef(SFOclassNamePropertyDefId);

                // An automatic name can be overwritten only when the object's IsTemplate property
                // is present and true; otherwise the rename is refused with an exception.
                if (classNamePropertyDef.AutomaticValueType != MFAutomaticValueType.MFAutomaticValueTypeNone)
                {
                    // If the value is automatical, ensure there is some value causing the auto value.
                    object inpValue = null;
                    try
                    {
                        // A missing IsTemplate property makes SearchForProperty throw, which is
                        // rethrown naming the automatic property.
                        inpValue = properties.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefIsTemplate).TypedValue.Value;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(string.Format("The property '{0}' has an automatically generated value.", classNamePropertyDef.Name), ex);
                    }
                    // A NULL or false IsTemplate value also refuses the rename; only a true value
                    // lets the code continue.
                    if (properties.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefIsTemplate).TypedValue.IsNULL() || !(bool)inpValue)
                    {
                        // If the value is NULL, no value exists to be used
                        // => no input property value for the value function => trigger now
                        throw new Exception(string.Format("The property '{0}' has an automatically generated value.", classNamePropertyDef.Name));
                    }

                }

                // A class whose name property ID is 0 leaves nameDefIdForSFO null, so only the
                // file is renamed and no property is set.
                if (SFOclassNamePropertyDefId != 0)
                {
                    nameDefIdForSFO = SFOclassNamePropertyDefId;
                }
            }

            // Remembers whether the caller already had the object checked out, which decides both
            // the final check-in and the rollback.
            bool wasCheckedOut = objVersion.ObjectCheckedOutToThisUser;
                        
            // Need to be checked out to do the file rename (and sfo property change)
            if (wasCheckedOut == false)
            {
                // The rename needs a checked-out object; a check-out done here is undone if a
                // later step throws.
                objVersion = LogicContext.Vault.ObjectOperations.CheckOut(objVer.ObjID);
            }

            try
            {
                // Find the fileVer in this objectversion
                foreach (CyviRelAPI.ObjectFile ff in objVersion.Files)
                {
                    // After a check-out the file's FileVer can differ from the one passed in, so
                    // the matching ID in the checked-out version supplies the FileVer that is
                    // renamed.
                    if (ff.FileVer.ID == fileVer.ID)
                    {
                        fileVer = ff.FileVer;
                        break;
                    }
                }

                // Rename with properties if SFO and name property is not automatical
                if (objVersion.SingleFile == true && nameDefIdForSFO != null)
                {
                    // For single-file objects the name property is set to the title before the
                    // file rename.
                    var cnp = new CyviRelAPI.PropertyValue();
                    cnp.PropertyDef = nameDefIdForSFO.Value;
                    cnp.TypedValue.SetValue(MFDataType.MFDatatypeText, title);
                    LogicContext.Vault.ObjectPropertyOperations.SetProperty(objVersion.ObjVer, cnp);
                }

                // Do rename and create new revision if we are checked in
                objVersion = LogicContext.Vault.ObjectFileOperations.RenameFile(objVersion.ObjVer, fileVer, title, extension, true);

                // If we were checked out this already includes the change
                if (wasCheckedOut == true)
                {
                    // An object that was already checked out is returned still checked out, with
                    // the rename included.
                    return new ObjectVersion(objVersion);
                } 
                else // Otherwise check in
                {
                    // An object checked out by this method is checked in, and the checked-in
                    // version is returned.
                    return new ObjectVersion(LogicContext.Vault.ObjectOperations.CheckIn(objVersion.ObjVer));
                }

            } catch (Exception)
            {
                // Only a check-out made by this method is undone; a check-out the caller held is
                // left as it was before the exception is rethrown.
                if (!wasCheckedOut)
                {
                    LogicContext.Vault.ObjectOperations.UndoCheckout(objVersion.ObjVer);
                }

                throw;
            }
           
        }

        /// <summary>
        /// Creates an object of the given type from properties, uploaded files, blank templates and
        /// template-object files, optionally with a workflow and an ACL, then checks it in unless
        /// checkIn=false.
        /// </summary>
        [RestMethod("/objects/(type)", Method = "POST")]
        public ObjectVersion CreateObject(string typeID, CyviRel.Web.Service.Structs.Input.ObjectCreationInfo creationInfo)
        {
            // input arguments
            int type;
            bool checkIn;

            // A non-numeric type or a checkIn value other than a boolean string raises a
            // FormatException, which is wrapped in an ArgumentException.
            try
            {
                type = Int32.Parse(typeID);
                checkIn = Boolean.Parse(GetParameter("checkIn", "true"));
            }
            catch (FormatException e)
            {
                throw new ArgumentException("Could not parse arguments", e);
            }

            // A null file list is treated as empty, so the loops below need no null checks.
            if( creationInfo.Files == null )
            {
                creationInfo.Files = new List<UploadInfo>();
            }

            // A file cannot be empty if the endpoint commits a transaction
            if (checkIn)
            {
                foreach (UploadInfo fileObj in creationInfo.Files)
                {
                    // When the object will be checked in, every file entry must carry a non-zero
                    // upload ID; an entry without one rejects the request before anything is
                    // created.
                    if (fileObj.UploadID == null || fileObj.UploadID.Value == 0)
                    {
                        throw new ArgumentException("All files must be present if the object is checked in");
                    }
                }
            }

            // Source files object to insert file into
            CyviRelAPI.SourceObjectFiles sourceFiles = new SourceObjectFilesClass();

            // add given files to creationInfo
            foreach (var fileObj in creationInfo.Files)
            {
                // Every requested file gets an empty slot in creation order; uploaded contents are
                // committed into these slots later by 1-based index.
                sourceFiles.AddEmptyFile(fileObj.Title, fileObj.Extension);
            }

            // Object version to get template from
            CyviRelAPI.ObjectVersion templateVersion = null;

            // If we have some files to use, place them in the creationInfo.
            if (creationInfo.TemplateForFiles != null)
            {
                // Template files are appended after the requested files, so their slots follow the
                // requested files' slots in the new object.
                templateVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(creationInfo.TemplateForFiles.toMFType(), false, false);
                foreach (CyviRelAPI.ObjectFile objFile in templateVersion.Files)
                {
                    sourceFiles.AddEmptyFile(objFile.Title, objFile.Extension);
                }
            }


            // Add new properties
            var properties = new CyviRelAPI.PropertyValues();

            // check for singlefileobject
            bool singleFileFound = false;
            // Exactly one source file makes the object single-file by default; an explicit
            // SingleFileObject property sent by the client overrides that.
            if (sourceFiles.Count == 1)
            {
                singleFileFound = true;
            }

            // loop through the properties and set them in the NewObjectInfo
            foreach (CyviRel.Web.Service.Structs.PropertyValue property in creationInfo.PropertyValues)
            {
                // Property entries without a TypedValue are skipped, so they neither reach the
                // vault nor affect the single-file flag.
                if (property.TypedValue != null)
                {
                    properties.Add(-1, property.toMFType());
                    if (property.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject)
                    {
                        // The client's SingleFileObject value overrides the file-count default, so
                        // two files can still be marked single-file, or one file multi-file.
                        singleFileFound = (bool)property.TypedValue.Value;
                    }
                }
            }

            // The workflow is set as a lookup property at creation, with version -1 on the lookup;
            // its state is written after creation.
            if (creationInfo.Workflow.HasValue)
            {
                // Add new state.
                var newLookup = new CyviRelAPI.Lookup();
                newLookup.Item = creationInfo.Workflow.Value;
                newLookup.Version = -1;
                var tv = new CyviRelAPI.TypedValue();
                tv.SetValueToLookup(newLookup);

                var pv = new CyviRelAPI.PropertyValue();
                pv.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow;
                pv.Value = tv;
                properties.Add(-1, pv);
            }

            CyviRelAPI.AccessControlList acl = null;
            // A named ACL takes precedence over an explicit ACL; with neither, the object is
            // created without an ACL argument.
            if (creationInfo.NamedACL.HasValue)
            {
                try
                {
                    var nacl = LogicContext.Vault.NamedACLOperations.GetNamedACL(creationInfo.NamedACL.Value);
                    acl = nacl.AccessControlList;
				}
                catch
                {
                    // A failed named-ACL lookup is rethrown unless Helper.GARTANOCompatibility is
                    // set, in which case the object is created without that ACL.
                    if (!Helper.GARTANOCompatibility)
                        throw;
                }
            }
            else if (creationInfo.ACL != null)
            {
                acl = creationInfo.ACL.ToMFType();
            }

            // Passed to CreateNewObjectEx as false; the checkIn query parameter is applied
            // separately after the files and workflow are written.
            var checkOut = false;
            CyviRelAPI.ObjectVersionAndProperties resultVersion;
            if (acl == null)
            {
                // The two calls differ only in the ACL argument, which is passed only when one was
                // resolved.
                resultVersion = LogicContext.Vault.ObjectOperations.CreateNewObjectEx(type, properties, sourceFiles, singleFileFound, checkOut);
            }
            else
            {
                resultVersion = LogicContext.Vault.ObjectOperations.CreateNewObjectEx(type, properties, sourceFiles, singleFileFound, checkOut, acl);
            }

            // Rollback on exception
            try
            {
                // Copy the file(s), if requested.
                var destFileCounter = 1;
                // destFileCounter walks the new object's 1-based file list in the same order the
                // empty files were added.
                foreach (UploadInfo uploadInfoObj in creationInfo.Files)
                {
                    var destFile = resultVersion.VersionData.Files[destFileCounter];

                    // For a blank template, the template file named by the entry's title is
                    // uploaded into the current slot if it exists on disk; Path.GetFileName strips
                    // any folder part from the title.
                    if (creationInfo.IsBlankTemplate)
                    {
                        var path = Path.Combine(CyviRel.Web.Service.Registry.TemplateDialogState.GetTemplatePath(type), Path.GetFileName(uploadInfoObj.Title));
                        if (File.Exists(path))
                        {
                            LogicContext.Vault.ObjectFileOperations.UploadFile(destFile.FileVer.ID, destFile.FileVer.Version, path);
                            ++destFileCounter;
                        }
                    }

                    // An entry with an upload ID commits that upload into the current slot, and a
                    // size must be given for the commit.
                    if (uploadInfoObj.UploadID != null && uploadInfoObj.UploadID != 0)
                    {
                        // Check if file title is given
                        if (uploadInfoObj.Size == null)
                        {
                            var errorPath = uploadInfoObj.Title;
                            if (uploadInfoObj.Extension != "")
                            {
                                errorPath += "." + uploadInfoObj.Extension;
                            }

                            // The error names the file as title plus "." and extension, or the
                            // bare title when the extension is empty.
                            throw new System.ArgumentException(String.Format("Size must be specified when committing uploads. File '{0}' does not have size specified.", errorPath));
                        }

                        // The commit ties the earlier upload session to the new file's ID and
                        // version with the declared byte size.
                        LogicContext.Vault.ObjectFileOperations.UploadFileCommit(uploadInfoObj.UploadID.Value, destFile.FileVer.ID, destFile.FileVer.Version, uploadInfoObj.Size.Value);
                        ++destFileCounter;
                    }
                }

                if (templateVersion != null)
                {
                    // Copy files & metadata
                    foreach (CyviRelAPI.ObjectFile objFile_tv in templateVersion.Files)
                    {
                        // Template files fill the slots after the requested files; the counter
                        // already points past them.
                        var objFile_Added = resultVersion.VersionData.Files[destFileCounter++];

                        // Download & upload file contents
                        var blockSize = 8192;
                        long bytesUploaded = 0;
                        // One upload session per template file; blocks are read from a download
                        // session and written straight into it.
                        var sessionId = LogicContext.Vault.ObjectFileOperations.UploadFileBlockBegin();
                        CyviRelAPI.FileDownloadSession dl;
                        // When the template is checked out to this user and the file version is
                        // above 1, the previous file version is read instead of the current one.
                        if (templateVersion.ObjectCheckedOutToThisUser && objFile_tv.Version > 1)
                            dl = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_Begin(objFile_tv.ID, objFile_tv.Version - 1);
                        else
                            dl = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_Begin(objFile_tv.ID, objFile_tv.Version);
                        // Copies in blocks of at most 8192 bytes. For example, a 20000-byte file
                        // is copied as 8192, 8192 and 3616 bytes, and bytesUploaded ends at 20000,
                        // which is the size committed.
                        while (bytesUploaded < dl.FileSize)
                        {
                            var bytesToRead = (int)Math.Min(blockSize, dl.FileSize - bytesUploaded);
                            LogicContext.Vault.ObjectFileOperations.UploadFileBlock(sessionId, bytesToRead, bytesUploaded, LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(dl.DownloadID, bytesToRead, bytesUploaded /*byte read position*/));

                            bytesUploaded += bytesToRead;
                        }
                        LogicContext.Vault.ObjectFileOperations.UploadFileCommit(sessionId, objFile_Added.FileVer.ID, objFile_Added.FileVer.Version, bytesUploaded);
                    }
                }

                // Update object workflow and state.
                if (creationInfo.Workflow.HasValue)
                {
                    // Reads the new object's workflow state and writes PSEUDOVALUE_FIRSTSTATE into
                    // its state lookup before saving it back.
                    var workflowState = LogicContext.Vault.ObjectPropertyOperations.GetWorkflowState(resultVersion.VersionData.ObjVer);
                    workflowState.State.TypedValue.SetValue(MFDataType.MFDatatypeLookup, PSEUDOVALUE_FIRSTSTATE);
                    resultVersion = LogicContext.Vault.ObjectPropertyOperations.SetWorkflowState(resultVersion.VersionData.ObjVer, workflowState);
                }

                // Check in, unless disabled
                if (checkIn == true)
                {
                    // With checkIn true the created object is checked in and the checked-in
                    // version is returned.
                    return new ObjectVersion(LogicContext.Vault.ObjectOperations.CheckIn(resultVersion.VersionData.ObjVer));
                }
                else
                {
                    // With checkIn=false the object stays as created and its version data is
                    // returned.
                    return new ObjectVersion(resultVersion.VersionData);
                }
            }
            catch
            {
                // If anything fails above, we discard it all and delete the object, if it was created.
                LogicContext.Vault.ObjectOperations.UndoCheckout(resultVersion.VersionData.ObjVer);
                // Any failure after creation undoes the check-out of the new version and then
                // rethrows the original exception.
                throw;
            }
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/comments")]
        public List<VersionComment> GetVersionCommentHistory(string typeID, string objectID, string version)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version);
            // All comments recorded in the object's version history, each converted to the
            // web-service struct in the order the vault returns them.
            var comments = LogicContext.Vault.ObjectPropertyOperations.GetVersionCommentHistory(objVer);
            var results = new List<VersionComment>();
            foreach (CyviRelAPI.VersionComment comment in comments)
            {
                results.Add(new VersionComment(comment));
            }
            return results;
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/comments", Method="PUT")]
        public ExtendedObjectVersion SetVersionComment(string typeID, string objectID, string version, PrimitiveType<string> comment)
        {
            // parse input parameters
            CyviRelAPI.ObjVer parsedObjVer = Parser.GetObjVer(typeID, objectID, version);
            // The comment is written as multi-line text under property definition 33 on the parsed
            // version.
            CyviRelAPI.PropertyValue comments = new CyviRelAPI.PropertyValueClass();

            // set properties
            comments.PropertyDef = 33;
            comments.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, comment.Value);

            // Set the comments
            CyviRelAPI.ObjectVersionAndProperties result = LogicContext.Vault.ObjectPropertyOperations.SetVersionComment(parsedObjVer, comments);

            // return result
            return ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(result, this.GetParameter("include", ""), LogicContext);
        }

        [RestMethod("/objects/(int:fromStateID)/(int:toStateID)/getstatetransitionsettings")]
        public StateTransitionSettings GetStateTransitionSignatureSettings(string fromStateID, string toStateID)
        {
            //returns laststate signaturesettings
            // parse input parameters
            string authType = this.LogicContext.CurrentAuthenticationToken.GetMFAuthType().ToString();
            // Both state IDs are parsed with Int32.Parse, so non-numeric segments throw a
            // FormatException.
            Int32 fromState = Int32.Parse(fromStateID);
            Int32 toState = Int32.Parse(toStateID);

            // The signature settings are fetched twice, once for the meaning and once for the
            // reason; the authentication type of the current token is returned with them.
            string signatureMeaning = this.LogicContext.Vault.WorkflowOperations.GetStateTransitionSignatureSettings(fromState, toState).Meaning;
            string signatureReason = this.LogicContext.Vault.WorkflowOperations.GetStateTransitionSignatureSettings(fromState, toState).Reason;

            // return result
            return new StateTransitionSettings(signatureMeaning, signatureReason, authType);
		}

        [RestMethod("/objects/workflowstates", Method="POST")]
        public ObjectWorkflowState GetWorkflowStates(List<CyviRel.Web.Service.Structs.ObjVer> objVers)
        {
            // Merges the workflow states of several objects into one value: shared values are
            // kept, and a differing workflow or state is blanked.
            bool isDifferentObjs = false,
                isDifferentStates = false,
                allObjsDontHaveWfs = true;
			// Starts empty; becomes an alias of the last object's state when no object has a
			// workflow.
			ObjectWorkflowState differentValue = new ObjectWorkflowState();
            var wfInfos = new List<ObjectWorkflowState>();

            foreach (CyviRel.Web.Service.Structs.ObjVer objVer in objVers)
            {
                // get input
                var objtype = System.Convert.ToString(objVer.Type);
                var objid = System.Convert.ToString(objVer.ID);
                var objvers = System.Convert.ToString(objVer.Version);

                // Notify we have access
                NotifyObjectAccess(objtype, objid, objvers);
                // Get the object workflow state
                wfInfos.Add(GetWorkflowState(objtype, objid, objvers));
            }

            // The list must hold at least one entry, since the first state is read without a
            // check. Each state is compared only with the one before it.
            var lastWfInfo = wfInfos[0];
            for (int i = 1; i < wfInfos.Count; i++)
            {
                // A pair is compared only when the earlier object has a workflow. For example,
                // with [workflow A, none] the workflow IDs differ and isDifferentObjs is set.
                if (lastWfInfo.HasWorkflow.Value)
                {
                    // If any of the objects has not WF, we dont want to show a value
                    allObjsDontHaveWfs = false;

                    if (lastWfInfo.WorkflowID != wfInfos[i].WorkflowID)
                    {
                        isDifferentObjs = true;
                    }

                    if (lastWfInfo.StateID != wfInfos[i].StateID)
                    {
                        isDifferentStates = true;
                    }
                }
                // Save it for the loop
                lastWfInfo = wfInfos[i];
            }

            // Still true when none of the first Count-1 objects has a workflow, so the remaining
            // entries are checked for one.
            if (allObjsDontHaveWfs)
            {
                // For example, with [none, workflow A] the first loop compares nothing, and here
                // the second entry's workflow sets isDifferentObjs.
                for (int i = 1; i < wfInfos.Count; i++)
                {
                    if (wfInfos[i].HasWorkflow.Value)
                    {
                        allObjsDontHaveWfs = false;
                    }
                }

                //if all false by now
                if (allObjsDontHaveWfs)
                {
                    // No object has a workflow, so the last object's state is used; this also
                    // covers a single-object request.
                    differentValue = lastWfInfo;
                }
                else
                {
                    isDifferentObjs = true;
                }
            }

            // build a new wf with the information
            // if different => null values, no wf, no state
            if (isDifferentObjs)
            {
                // Objects in different workflows, or a mix with and without a workflow, produce a
                // result with neither workflow nor state.
                differentValue.HasWorkflow = false;
                differentValue.HasState = false;
                differentValue.Workflow = null;
                differentValue.State = null;

            }
            else if ( isDifferentStates)
            {
                // Same workflow but differing states: the shared workflow is kept and the state is
                // left empty.
                differentValue.HasWorkflow = true;
                differentValue.HasState = false;
                differentValue.Workflow = lastWfInfo.Workflow;
                differentValue.State = null;
            }
            else
            {
                // Same workflow and same state, or no workflow at all: the objects' own flags
                differentValue.HasWorkflow = lastWfInfo.HasWorkflow;
                // All objects share workflow and state, or none has a workflow, so the last
                // object's values are copied.
                differentValue.HasState = lastWfInfo.HasState;
                differentValue.Workflow = lastWfInfo.Workflow;
                differentValue.State = lastWfInfo.State;
            }

            return differentValue;
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/workflowstate")]
        public ObjectWorkflowState GetWorkflowState(string typeID, string objectID, string version)
        {
            // Get the state
            CyviRelAPI.ObjectVersionWorkflowState state = LogicContext.Vault.ObjectPropertyOperations.GetWorkflowState(Parser.GetObjVer(typeID, objectID, version));
            // Wraps the vault's workflow state for the parsed version without further processing.
            return new ObjectWorkflowState(state);
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/workflowstate/transitions")]
        public WorkflowState[] GetWorkflowStateTransitions(string typeID, string objectID, string version)
        {
            // parse parameters
            var objVer = Parser.GetObjVer(typeID, objectID, version);
            // A workflow of -1, the default, means the object's own workflow is used.
            var workflow = Parser.ParseInteger(this.GetParameter("workflow", "-1"), "workflow");

            // Return error, if the object has no workflow and any workflow was asked for
            var objectVersionWorkflowState = LogicContext.Vault.ObjectPropertyOperations.GetWorkflowState(Parser.GetObjVer(typeID, objectID, version));
            // Asking for the object's own workflow when it has none fails with
            // InvalidOperationException instead of returning an empty list.
            if (workflow == -1 && objectVersionWorkflowState.Workflow.TypedValue.IsNULL())
                throw new System.InvalidOperationException("The object has no workflow");

            // If workflow ID is any, resolve the workflow ID using the object version's workflow
            if (workflow == -1)
                workflow = objectVersionWorkflowState.Workflow.TypedValue.GetLookupID();

            // The current state is passed to the vault so it can return the states reachable from
            // it in the chosen workflow.
            var currentState = objectVersionWorkflowState.State.TypedValue;

            // Get the transitions of the current object.
            var states = LogicContext.Vault.WorkflowOperations.GetWorkflowStatesEx(workflow, currentState, objVer);
            return CyviRel.Web.Service.Structs.WorkflowState.ParseCollection(states);
        }

		[RestMethod("/objects/(type)/(objectid)/(version)/setworkflowstate", Method="PUT", Deprecated = true)]
		[RestMethod("/objects/(type)/(objectid)/(version)/workflowstate", Method="PUT")]
        public ExtendedObjectVersion SetWorkflowState(string typeId, string objectId, string version, ExtendedObjectWorkflowState workflowState)
        {
			// input arguments
			CyviRelAPI.ObjVer parsedObjVer = Parser.GetObjVer(typeId, objectId, version);

            // Resolve IDs
            var newWorkflow = workflowState.WorkflowID;
            // A workflow lookup in the body overrides WorkflowID; a lookup without a value turns
            // the workflow into null, which clears it.
            if (workflowState.Workflow != null)
                newWorkflow = workflowState.Workflow.TypedValue.HasValue ? (int?)workflowState.Workflow.TypedValue.Lookup.Item : null;
            // State resolution follows the same rule as the workflow: a lookup overrides StateID,
            // and an empty lookup yields null.
            var newState = workflowState.StateID;
            if (workflowState.State != null)
                newState = workflowState.State.TypedValue.HasValue ? (int?)workflowState.State.TypedValue.Lookup.Item : null;

            // Make versionstate pv
            var versionState = new CyviRelAPI.ObjectVersionWorkflowState();
            int xWorkflowPropertyDefID = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow;
            int xStatePropertyDefID = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState;
            int xCommentPropertyDefID = 33;

            // Set workflow
            versionState.Workflow.PropertyDef = xWorkflowPropertyDefID;
            // A null workflow is written as a NULL lookup, so the request clears the workflow
            // rather than leaving it unchanged.
            if (newWorkflow != null)
                versionState.Workflow.TypedValue.SetValue(MFDataType.MFDatatypeLookup, newWorkflow.Value);
            else
                versionState.Workflow.TypedValue.SetValueToNULL(MFDataType.MFDatatypeLookup);

            // State
            versionState.State.PropertyDef = xStatePropertyDefID;
            if (newState != null)
                versionState.State.TypedValue.SetValue(MFDataType.MFDatatypeLookup, newState.Value);
            else
                versionState.State.TypedValue.SetValueToNULL(MFDataType.MFDatatypeLookup);

            // Comment
            versionState.VersionComment.PropertyDef = xCommentPropertyDefID;
            // The version comment is always set, even when empty; whether anything is written is
            // decided below.
            versionState.VersionComment.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, workflowState.VersionComment);

            // Get the latest object version to use in comparing workflow state
            var objectInfo = LogicContext.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(parsedObjVer.ObjID, true, false);

            // Update workflow state if it's different
            // Use try-catch since we might throw an exception when trying to get a property that doesnt exist
            bool workflowDifferent = false;
            try
            {
                var currentWorkflow = objectInfo.Properties.SearchForProperty(xWorkflowPropertyDefID);
                var currentVal = currentWorkflow.TypedValue.GetValueAsLookup().Item;
                // A null requested workflow always counts as different; otherwise the lookup IDs
                // are compared. For example, current 4 and requested 4 give false.
                workflowDifferent = newWorkflow != currentVal || newWorkflow == null;
            }
            catch (Exception)
            {
                // We didnt find the state, so if the user wants to set something then it is different.
                // Otherwise set to non-different so nothing happens
                if (!versionState.Workflow.Value.IsNULL())
                    workflowDifferent = true;
            }
            bool stateDifferent = false;
            try
            {
                // We might throw an exception when unable to find the state with PDef
                var currentState = objectInfo.Properties.SearchForProperty(xStatePropertyDefID);
                var currentVal = currentState.TypedValue.GetValueAsLookup().Item;
                // The state comparison follows the same rule as the workflow: for example, current
                // state 12 and requested 12 give false, while requesting null gives true.
                stateDifferent = newState != currentVal || newState == null;
            }
            catch (Exception)
            {
                if (!versionState.State.Value.IsNULL())
                    stateDifferent = true;
            }

            // Only set it analyzed different
            if (!String.IsNullOrEmpty(workflowState.VersionComment) || workflowDifferent || stateDifferent)
            {
                Vault authVault = null;
                // Authentication in the body opens a second connection and vault session, which is
                // passed to SetWorkflowStateEx and logged out after the write.
                if (workflowState.Authentication != null)
                {
                    // Log in with sso vault
                    var ssoConn = new CyviRel.Web.Service.Context.Connection.BasicConnection(HttpContext.Request.Url.Authority, LogicContext.Options);
                    ssoConn.Connect(workflowState.Authentication, LogicContext.Settings.SystemLevel);
                    authVault = ssoConn.LogInToVault(LogicContext.Vault.GetGUID());
                }

                // Set it with sso if not null
                objectInfo = LogicContext.Vault.ObjectPropertyOperations.SetWorkflowStateEx(parsedObjVer, versionState, authVault);

                // Log out the vault again if it is signature sso
                if (authVault != null)
                    authVault.LogOutSilent();
            }

            // return result
            return ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(objectInfo, this.GetParameter("include", ""), LogicContext);
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/addtofavorites", Method="PUT")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/addtofavorites", Method="PUT")]
        public ObjectVersionAndProperties AddToFavorites(string typeID, string objectID, string version)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version );
            // Only the ObjID is used, so the version in the route does not affect which object is
            // added to favorites.
            return new ObjectVersionAndProperties(LogicContext.Vault.ObjectOperations.AddFavorite(objVer.ObjID));
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/removefromfavorites", Method="PUT")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/removefromfavorites", Method="PUT")]
        public ObjectVersionAndProperties RemoveFromFavorites(string typeID, string objectID, string version)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version );
            // Removes by ObjID; the version segment is parsed but not otherwise used.
            return new ObjectVersionAndProperties(LogicContext.Vault.ObjectOperations.RemoveFavorite(objVer.ObjID));
        }
        [RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/notifyObjectAccess", Method="PUT")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/notifyObjectAccess", Method="PUT")]
        public CyviRel.Web.Service.Structs.ObjectVersionAndProperties NotifyObjectAccess(string typeID, string objectID, string version)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version);
            // Reports access to the object by ObjID and returns the resulting version data and
            // properties.
            return new CyviRel.Web.Service.Structs.ObjectVersionAndProperties(LogicContext.Vault.ObjectOperations.NotifyObjectAccess(objVer.ObjID));
        }

        [RestMethod("/objects/(int:typeID)/(int:objectID)/(latest)/nacl")]
        [RestMethod("/objects/(int:typeID)/(int:objectID)/(int:version)/nacl")]
        public NamedACL GetNACL(string typeID, string objectID, string version)
        {
            // Get the permissions
            var objVer = Parser.GetObjVer(typeID, objectID, version);
            // The returned NamedACL depends on whether the object version uses a custom ACL or a
            // named one.
            CyviRelAPI.ObjectVersionPermissions objectVersionPermissions = LogicContext.Vault.ObjectOperations.GetObjectPermissions(objVer);

            CyviRelAPI.NamedACL namedACL = null;
            if (objectVersionPermissions.CustomACL)
            {
                // A custom ACL linked to a named ACL returns that named ACL; a lookup failure is
                // swallowed and the custom ACL itself is returned.
                if (objectVersionPermissions.AccessControlList.CustomComponent != null && objectVersionPermissions.AccessControlList.CustomComponent.HasNamedACLLink)
                {
                    try
                    {
                        var namedACLId = objectVersionPermissions.AccessControlList.CustomComponent.NamedACLLink;
                        namedACL = LogicContext.Vault.NamedACLOperations.GetNamedACL(namedACLId);
                    }
                    catch (Exception)
                    {
                    }
                }

                if (namedACL != null)
                {
                    return new NamedACL(namedACL);
                }
                else
                {
                    return new NamedACL(objectVersionPermissions.AccessControlList);
                }
            }
            else
            {
                // A version without a custom ACL returns its named ACL directly.
                return new NamedACL(objectVersionPermissions.NamedACL);
            }
        }

        [RestMethod("/objects/(int:typeID)/(int:objectID)/(int:version)/aclist")]
        [RestMethod("/objects/(int:typeID)/(int:objectID)/(latest)/aclist")]
        public AccessControlList GetAccessControlList(string typeID, string objectID, string version)
        {
            // Get the permissions
            var objVer = Parser.GetObjVer(typeID, objectID, version);

            CyviRelAPI.ObjectVersionPermissions objectVersionPermissions = LogicContext.Vault.ObjectOperations.GetObjectPermissions(objVer);
            // The custom component is asked for a named-ACL link, and when one exists its name is
            // filled in.
            var retVal = new AccessControlList(objectVersionPermissions.AccessControlList);
            if (retVal.CustomComponent.HasNamedACLLink)
            {
                var namedACLId = objectVersionPermissions.AccessControlList.CustomComponent.NamedACLLink;
                try
                {
                    CyviRelAPI.NamedACL namedACL = LogicContext.Vault.NamedACLOperations.GetNamedACL(namedACLId);
                    // The name is set only when the linked named ACL can be read; a failure leaves
                    // the name unset and the list is still returned.
                    retVal.CustomComponent.NamedACLName = namedACL.Name;
                }
                catch (Exception)
                {
                }
            }

            return retVal;
        }

        [RestMethod("/objects/(int:typeID)/(int:objectID)/(int:version)/permissions")]
        public ObjectVersionPermissions GetObjectVersionPermissions(string typeID, string objectID, string version)
        {
            // Get the ObjectPermissions
            var objVer = Parser.GetObjVer(typeID, objectID, version);

            CyviRelAPI.ObjectVersionPermissions objectVersionPermissions = LogicContext.Vault.ObjectOperations.GetObjectPermissions(objVer);
            // Wraps the full permission set of the exact version.
            return new ObjectVersionPermissions(objectVersionPermissions);
        }

        [RestMethod("/objects/(int:typeID)/(int:objectID)/(int:version)/acl")]
        public List<AccessControlEntry> GetACL(string typeID, string objectID, string version)
        {
            //get the acl and return only the entries.
            NamedACL nacl = GetNACL(typeID, objectID, version);
            // Goes through GetNACL, so for a linked custom ACL the entries come from the named
            // ACL, otherwise from the object's own list.
            return nacl.AccessControlList.CustomComponent.AccessControlEntries;
        }

		[RestMethod("/getvaluelistdefaultacl/(:id)")]
		public NamedACL GetValueListDefaultACL(string id) {

			// Returns the default ACL of a value list as a NamedACL, or null when the value list
			// yields none.
			int realTypeId = 0;
			CyviRelAPI.ObjType objType = null;

			// A non-integer ID throws ArgumentException; an integer ID fetches the value list
			// first.
			if (Int32.TryParse(id, out realTypeId))
				objType = LogicContext.Vault.ValueListOperations.GetValueList(realTypeId);
			else							
				throw new ArgumentException();
			

			NamedACL objNamedACL2 = null;
			CyviRelAPI.NamedACL objNamedACL = null;
			if (objType != null) {

				int valueLIstId = 0;
				CyviRelAPI.ObjectClass objClass = null;
				CyviRelAPI.AccessControlList acl_x = null;
                // Get objecttype permissions
                if (10 == realTypeId)
                {
                    // Value list IDs 10 and 15 look first at the objects ACL of the classes -100
                    // and 100 respectively.
                    objClass = LogicContext.Vault.ClassOperations.GetObjectClass(-100);
                }
                else if (15 == realTypeId)
                {
                    objClass = LogicContext.Vault.ClassOperations.GetObjectClass(100);
                }
                if( objClass != null ) {
					acl_x = objClass.ACLForObjects;
					// Only a class ACL linked to a named ACL gives a result at this step; an
					// unlinked class ACL is ignored.
					if (acl_x != null && acl_x.CustomComponent != null && acl_x.CustomComponent.HasNamedACLLink) {
						valueLIstId = acl_x.CustomComponent.NamedACLLink;
						objNamedACL = LogicContext.Vault.NamedACLOperations.GetNamedACL(valueLIstId);
						objNamedACL2 = new NamedACL(objNamedACL);
					}
				}
				// null the acl, objllist defaults are in the othe place, not objectclasses
				acl_x = null;

	            // get the proper ACL
                // Custom implementation for these two value lists
                if (10 == realTypeId || 15 == realTypeId)
                {
					// if already have, dint check this
					if (objNamedACL2 == null) 
						acl_x = objType.DefaultAccessControlList;
				} else {
					// Other value lists use their own AccessControlList property; 10 and 15 fall
					// back to DefaultAccessControlList only when the class step found nothing.
					acl_x = objType.AccessControlList;
				}

				// A linked ACL resolves to its named ACL; an unlinked one is wrapped directly; a
				// null acl_x leaves any earlier result in place.
				if (acl_x != null && acl_x.CustomComponent != null && acl_x.CustomComponent.HasNamedACLLink) {
					valueLIstId = acl_x.CustomComponent.NamedACLLink;
					objNamedACL = LogicContext.Vault.NamedACLOperations.GetNamedACL(valueLIstId);
					objNamedACL2 = new NamedACL(objNamedACL);
				} else if (acl_x != null) {
					objNamedACL2 = new NamedACL(acl_x);
				}
			}
			return objNamedACL2;
		}

		[RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/(bool:changeAllVersions)/nacl", Method = "PUT")]
		[RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/(bool:changeAllVersions)/nacl", Method = "PUT")]
		public ObjectVersion SetNACL(string typeID, string objectID, string version, string changeAllVersions, NamedACL nacl) {
			// parse input parameters
			CyviRelAPI.ObjVer parsedObjVer = Parser.GetObjVer(typeID, objectID, version);

			// update stays true unless the request has an automatic component, no name, or an ACL
			// equal to the current one.
			bool update = true;
			CyviRelAPI.ObjectVersion objver = null;

			CyviRelAPI.ObjectVersionPermissions oldPerms = LogicContext.Vault.ObjectOperations.GetObjectPermissions(parsedObjVer);
			CyviRelAPI.AccessControlList acl = new CyviRelAPI.AccessControlList();

			// Set the ACL into the new object
			acl = nacl.AccessControlList.ToMFType();

			// Update only if the permissions are different
			if( nacl.HasAutomaticComponent == true || 
				string.IsNullOrEmpty(nacl.Name) || 
				oldPerms.AccessControlList.EqualTo(acl) == true) {

				update = false;
				// When skipped, the object's current info is returned unchanged.
				objver = LogicContext.Vault.ObjectOperations.GetObjectInfo(parsedObjVer);
			}

			// set the ACL
			if (update) {

				// SetPermissions
				if (nacl.Name != "Custom" && nacl.Name != null) {
					// A name other than "Custom" applies the named ACL by ID; "Custom" applies the
					// ACL entries. changeAllVersions must be the text "true" or "false" for
					// Convert.ToBoolean.
					objver = LogicContext.Vault.ObjectOperations.ChangePermissionsToNamedACL(parsedObjVer, nacl.ID, Convert.ToBoolean(changeAllVersions));
				} else {
					objver = LogicContext.Vault.ObjectOperations.ChangePermissionsToACL(parsedObjVer, nacl.AccessControlList.ToMFType(), Convert.ToBoolean(changeAllVersions));
				}
            }

			// call the api
			return new ObjectVersion(objver);
		}
        #endregion

        #region Thumbnails & previews
        /// <summary>
        /// Writes a preview of a single-file object's file straight to the response. The force
        /// parameter set to "true" or "size" turns any failure into an empty PNG instead of a
        /// not-found error.
        /// </summary>
        [RestMethod("/objects/(type)/(objectid)/(version)/preview", RawOutput=true)]
        public void GetObjectPreview(string typeID, string objectID, string versionID)
        {
            // Return an empty preview if we request with some special values..
            var returnEmptyPreview = GetParameter("force", "false").ToLower();
            // Both "true" and "size" enable the empty fallback; GetEmptyPreview reads the same
            // parameter again to choose its dimensions.
            var exceptionIsNotFound = returnEmptyPreview == "true" || returnEmptyPreview == "size";

            try
            {
                ObjVer ovID = Parser.GetObjVer(typeID, objectID, versionID, true); 
                CyviRelAPI.ObjectVersion ov = LogicContext.Vault.ObjectOperations.GetObjectInfo(ovID, ovID.Version == -1);
                // Only single-file objects have a preview, taken from their first file; a
                // multi-file object gets the empty image or a not-found error.
                if (ov.SingleFile)
                    GetObjectFilePreview(ovID, ov.Files[1].FileVer);
                else if (exceptionIsNotFound)
                    GetEmptyPreview();
                else
                    throw new NotFoundException("Preview not found");
            }
            catch (Exception e)
            {
                // Errors from the try block, including the not-found thrown inside it, end up here
                // and are either replaced by the empty image or wrapped in NotFoundException.
                if (exceptionIsNotFound)
                    GetEmptyPreview();
                else
                    throw new NotFoundException("Preview not found", e);
            }
        }

        // old
        [RestMethod("/objects/(int:TypeID)/(id:objectID)/(ver:version)/files/(int:fileID)/thumbnail", RawOutput=true, Deprecated=true)]
        // new
        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)/preview", RawOutput=true)]
        public void GetFileThumbnail(string typeID, string objectID, string version, string fileParam)
        {
            // Return an empty preview if we request with some special values..
            var returnEmptyPreview = GetParameter("force", "false").ToLower();
            // Only "true" enables the empty fallback here; "size" does not, unlike the other
            // preview routes.
            var exceptionIsNotFound = returnEmptyPreview == "true";
            try
            {
                // parse input parameters
                var parser = new Utils.IDParser(LogicContext);
                // The ObjVer is parsed with a new IDParser built from LogicContext rather than the
                // handler's Parser.
                ObjVer resolvedObjVer = parser.GetObjVer(typeID, objectID, version);

                // Get object versions
                var objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(resolvedObjVer, /*useLatestVersion*/ resolvedObjVer.Version == -1);
                // The file segment is resolved by ID or GUID within the version's files; the
                // version is also passed to the resolver.
                var objectFile = Parser.GetFileByIDOrGUID(objectVersion.Files, fileParam, objectVersion);
                // Write and return the preview
                GetObjectFilePreview(resolvedObjVer, objectFile.FileVer);
            }
            catch (Exception e)
            {
                if (exceptionIsNotFound)
                    GetEmptyPreview();
                else
                    throw new NotFoundException("Preview not found", e);
            }
        }
        #endregion


		[RestMethod("/objects/(int:typeID)/(int:objID)/(int:version)/files/(int:fileID)/(int:fileVersion)/preview", RawOutput = true, Extension = "GARTANO")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/files/(int:fileID)/(int:fileVersion)/preview", RawOutput = true, Extension = "GARTANO")]
        public void GetObjectFileThumbnail(string typeID, string objectID, string version, string fileID, string fileVersion)
        {
            // Return an empty preview if we request with some special values..
            var returnEmptyPreview = GetParameter("force", "false").ToLower();
            // Same fallback rules as GetObjectPreview, for a file addressed by numeric ID and
            // version.
            var exceptionIsNotFound = returnEmptyPreview == "true" || returnEmptyPreview == "size";
            try
            {
                ObjVer resolvedObjVer = Parser.GetObjVer(typeID, objectID, version);
                FileVer resolvedFileVer = Parser.GetFileVer(fileID, fileVersion);
                GetObjectFilePreview(resolvedObjVer, resolvedFileVer);
            }
            catch (Exception e)
            {
                if (exceptionIsNotFound)
                    GetEmptyPreview();
                else
                    throw new NotFoundException("Preview not found", e);
            }
        }

        [RestMethod("/objects/(int:typeID)/(int:objID)/(:version)/files/(int:fileID)/(int:fileVer)/thumbnail", RawOutput=true)]
        public void GetThumbnailForFile(string typeID, string objectID, string version, string fileId, string fileVersion)
        {
            ObjVer resolvedObjVer = Parser.GetObjVer(typeID, objectID, version);
            FileVer resolvedFileVer = Parser.GetFileVer(fileId, fileVersion);
            // Fixed thumbnail size
			var i_width = 96;
            var i_height = 96;
            // A fixed 96 by 96 thumbnail is requested with icons allowed, so the query's size
            // parameters have no effect here.
            var wsImageBytes = (byte[])LogicContext.Vault.ObjectOperations.GetThumbnailAsBytes(resolvedObjVer, resolvedFileVer, i_width, i_height, true);

            // A null byte array means no thumbnail, reported as not found; otherwise the bytes are
            // written as PNG.
            if (wsImageBytes != null)
            {
               // Write the bytes directly 
                HttpContext.Response.OutputStream.Write(wsImageBytes, 0, wsImageBytes.Length);
				HttpContext.Response.ContentType = "image/png";
            } else {
                throw new NotFoundException("Thumbnail not found");
            }
        }
        #region Helpers
        #region Helpers for GET

        [RestMethod("/objects/getCheckedoutCount", CaseSensitiveParameters = true)]
        public PrimitiveType<int> GetCheckoutObjectsCount()
        {
            // Counts only the items checked out to the current user among the search results.
            FolderContentItem[] CheckedOutObjects = GetCheckoutFolderContentItems();
            int resultCount = 0;

            for (int i = 0; i < CheckedOutObjects.Length; i++)
            {
                if (CheckedOutObjects[i].ObjectVersion.ObjectCheckedOutToThisUser == true)
                    ++resultCount;
            }

            return resultCount;
        }

        [RestMethod("/objects/getCheckedoutObjects", CaseSensitiveParameters = true)]
        public List<ObjectVersion> GetCheckoutObjects()
        {
            // Same filtering as GetCheckoutObjectsCount, returning the versions themselves.
            FolderContentItem[] CheckedOutObjects = GetCheckoutFolderContentItems();
            var resultVersions = new List<ObjectVersion>();

            for(int i = 0; i < CheckedOutObjects.Length; i++)
            {
                if (CheckedOutObjects[i].ObjectVersion.ObjectCheckedOutToThisUser == true)
                    resultVersions.Add(CheckedOutObjects[i].ObjectVersion);
            }

            return resultVersions;
        }

        /// <summary>
        /// Runs a checked-out status search as a folder listing under the root view and returns at
        /// most 2000 parsed items.
        /// </summary>
        private FolderContentItem[] GetCheckoutFolderContentItems()
        {
            // Construct search condition
            var conditions = new SearchConditions();
            var condition = new SearchCondition();

            // Checked out searchconditions
            {
                condition.ConditionType = MFConditionType.MFConditionTypeEqual;
                condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeCheckedOutTo, null);
                // The condition compares the checked-out-to status with the multi-select lookup
                // value -100.
                condition.TypedValue.SetValue(MFDataType.MFDatatypeMultiSelectLookup, -100);
                conditions.Add(-1, condition);
            }

            // Construct search definition and create dummy folder
            var searchDef = new SearchDef();
            searchDef.Conditions = conditions;
            var foldDef = new FolderDef();
            foldDef.SetSearchDef(searchDef);
            // Use the root folder as the folder def
            var folderDefs = FolderDefConverter.ToFolderDefs("/");
            // The search folder is appended to the root folder's definitions, so the listing is
            // evaluated as a search under the root.
            folderDefs.Add(-1, foldDef);

            // Get the folder contents with the search condition and folderDefs
            CyviRelAPI.FolderContentItems contents = LogicContext.Vault.ViewOperations.GetFolderContents(folderDefs);

            // Extract the filter, file title format and iconformat parameters
            string iconFormat;
            CyviRelAPI.ExpressionEx filter;
            string fileTitleFormat = string.Empty;
            // Extracts the view's filter, which is applied when the results are parsed; the icon
            // and file title formats are not used afterwards.
            FolderDefConverter.ExtractViewParametersFromFolderPath(LogicContext, folderDefs, out iconFormat, out filter, out fileTitleFormat);
            // Parse the results into web service format
            int limit = 2000;														// default limit
            FolderContentItem[] wsContents = FolderContentItem.ParseCollection(contents, filter, limit);

            return wsContents;
        }

        /// <summary>
        /// Is it deleted
        /// </summary>
        [RestMethod("/objects/(type)/(objectid)/deleted", Method = "GET")]
        public PrimitiveType<bool> GetDeletedState(string typeID, string objectID)
        {
            ObjVer objVer = Parser.GetObjVer(typeID, objectID, "latest", true /*anyDeletedState*/);
            CyviRelAPI.ObjectVersion objInfo = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true /*latest version*/);
            // Finds the latest version even if deleted and returns only its deleted flag.
            return objInfo.Deleted;
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/title", Method = "GET")]
        public string GetObjectName(string typeID, string objectID, string version)
        {
            ObjVer objVer = Parser.GetObjVer(typeID, objectID, version, true /*anyDeletedState*/);
            // Version -1 reads the latest version; any other number reads that version's title.
            CyviRelAPI.ObjectVersion objInfo = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1 /*latest version*/);
            return objInfo.Title;
        }
        #endregion

        #region Helpers for PUT
        [RestMethod("/objects/(type)/(objectid)/(version)/properties", Method = "POST")]
        public ExtendedObjectVersion MergeProperties(string typeID, string objectID, string version, PropertyValue[] propertyValues)
        {
            // Merge properties
            var objID = Parser.GetObjVer(typeID, objectID, version);
            // The posted values are merged into the version by SetProperties, so properties left
            // out of the request keep their values, unlike the full write in
            // SetPropertiesAllowingNameChange.
            var properties = PropertyValue.ParseProperties(propertyValues);

            var objVer = LogicContext.Vault.ObjectPropertyOperations.SetProperties(objID, properties);

            return ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(
                objVer,
                this.GetParameter("include", ""),
                LogicContext);
        }
        #endregion

        #region Helpers for GETSET


        [RestMethod("/objects/(type)/(objectid)/(version)/properties/(id)", Method="GET")]
        public PropertyValue GetSinglePropertyValue(string typeID, string objectID, string version, string propertyDef)
        {
            // Same as GetProperty: reads one property by numeric definition ID from the parsed
            // version.
            var propValue = LogicContext.Vault.ObjectPropertyOperations.GetProperty(Parser.GetObjVer(typeID, objectID, version), Parser.ParseInteger(propertyDef, "Property ID"));
            return new PropertyValue(propValue);
        }

		[RestMethod("/objects/(type)/(objectid)/(version)/properties/(id)", Method = "PUT")]
        public ExtendedObjectVersion SetSinglePropertyValue(string typeID, string objectID, string version, string propertyDef, PropertyValue singlePropertyValue)
        {
            // The property written is the one named in the body; the propertyDef route segment is
            // not read.
            var objectAndProperties = LogicContext.Vault.ObjectPropertyOperations.SetProperty(Parser.GetObjVer(typeID, objectID, version), singlePropertyValue.toMFType());

            return ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(
                   objectAndProperties,
                   this.GetParameter("include", ""),
                LogicContext);
    }

        [RestMethod("/objects/(type)/(objectid)/(version)/properties/(id)", Method="DELETE")]
        public ExtendedObjectVersion DeletePropertyValue(string typeID, string objectID, string version, string propertyDef)
        {
            // input parameters
            CyviRelAPI.ObjVer parsedObjVer = Parser.GetObjVer(typeID, objectID, version);
            // The definition ID must be an integer; the property is removed from the parsed
            // version.
            int parsedPropertyDef = Parser.ParseInteger(propertyDef, "propertyDef");

            // call the api
            CyviRelAPI.ObjectVersionAndProperties result = LogicContext.Vault.ObjectPropertyOperations.RemoveProperty(parsedObjVer, parsedPropertyDef);

            // parse output
            return ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(result, this.GetParameter("include", ""), LogicContext);
        }
        #endregion

        #region Helpers for POST
        /// <summary>
        /// CheckIn if the object is checked out to me, if it is not, it will check it out to me
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="objectID"></param>
        /// <returns></returns>
        [RestMethod("/objects/(int:typeID)/(id:objID)/checkedouttome", Method="PUT")]
        public ObjectVersion CheckedInCheckedOut(string typeID, string objectID, PrimitiveType<bool> forceAction)
        {
            // Parsing the ObjID first validates the type and ID segments before anything else
            // runs.
            Parser.GetObjID(typeID, objectID);

            //call api
            try
            {
                CyviRelAPI.ObjectVersion checkedin = LogicContext.Vault.ObjectOperations.GetObjectInfo(Parser.GetObjVer(typeID, objectID, "latest", true), true, false);

                ObjectVersion ret = new ObjectVersion(checkedin);

                // Without forceAction the current state is only reported. With it, an object
                // checked out to this user is checked in, an unchecked-out object is checked out,
                // and one held by someone else is left unchanged.
                if (forceAction)
                {
                    // We are checked outto me
                    if (ret.ObjectCheckedOut)
                    {
                        // Checkin, if the checkedout to is me
                        if (ret.ObjectCheckedOutToThisUser)
                            ret = this.CheckIn(typeID, objectID, "latest");
                    }
                    else // not checked out, ckeckout
                        ret = this.CheckOut(typeID, objectID);
                }

                return ret;
            } catch (Exception e)
            {
                // Any failure, including parsing errors, is wrapped in a generic exception with
                // the original as inner exception.
                throw new Exception("Operation Failed", e);
            }
        }
        #endregion

        #region Helpers for DELETE
        [RestMethod("/objects/(type)/(objectid)/(version)/checkedout", Method="DELETE", Deprecated=true, Extension = "GARTANO")]
        [RestMethod("/objects/(type)/(objectid)/(version)", Method="DELETE")]
        public Union<ObjectVersion, HttpStatus> UndoCheckout(string typeID, string objectID, string version)
        {
            // Both flags must parse as booleans; allVersions destroys the object, while force
            // chooses a forced undo of the check-out.
            bool allVersions = Parser.ParseBoolean(GetParameter("allVersions", "false"), "allVersions");
            bool bForce = Parser.ParseBoolean(GetParameter("force", "false"), "force");

            // parse inputs
            CyviRelAPI.ObjVer ovID = Parser.GetObjVer(typeID, objectID, version);
            // allVersions destroys every version, undoing any check-out, and answers with HTTP 204
            // and no object.
            if (allVersions)
            {
                // Delete all version history / undo checkout any version
                LogicContext.Vault.ObjectOperations.DestroyObject(ovID.ObjID, true /*undoCheckOut*/, -1 /*Destroy all versions*/);
                return new Union<ObjectVersion, HttpStatus>(new HttpStatus(204));
            }
            else
            {
                // UndoCheckOut, forced if requested
                CyviRelAPI.ObjectVersion result = bForce ? LogicContext.Vault.ObjectOperations.ForceUndoCheckout(ovID) : LogicContext.Vault.ObjectOperations.UndoCheckout(ovID);
                // A null from the undo call is returned as null instead of as an empty union.
                if (result == null) return null;
                return new Union<ObjectVersion, HttpStatus>(new ObjectVersion(result));
            }
        }

        #endregion

        [RestMethod("/objects/properties;(*objects)", Method = "GET")]
        public PropertyValue[][] GetPropertiesOfMultipleObjects(string objects)
        {
            // Each object is given as type/id[/version], separated by semicolons
            var objectGroups = objects.Split(';');
            // Each segment is type/id with an optional version. For example, "0/12/3;0/15" gives
            // (0, 12, "3") and (0, 15, ""); a segment without a slash throws when the ID is read.
            var objVers = objectGroups
                .Select(objectGroup => objectGroup.Split('/'))
                .Select(objectGroup => Parser.GetObjVer(objectGroup[0], objectGroup[1], objectGroup.Length > 2 ? objectGroup[2] : ""));

            var objverContainer = new ObjVersClass();
            foreach (var objVer in objVers)
            {
                objverContainer.Add(-1, objVer);
            }

            return this.GetPropertiesOfMultipleObjects(objverContainer);
        }

        [RestMethod("/objects/(type)/(objectid)/history")]
        public ObjectVersion[] GetHistoryVersions(string typeID, string objectID)
        {
            ObjID objid = Parser.GetObjID(typeID, objectID);
            // Returns every version of the object as a plain array, without the virtual-folder
            // wrapping of GetHistory.
            ObjectVersions oVersion = LogicContext.Vault.ObjectOperations.GetHistory(objid);
            List<ObjectVersion> versions = ObjectVersion.ParseVersions(oVersion);
            return versions.ToArray();
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/GetPropertiesPaneObject")]
        public PropertiesPaneObject GetPropertiesPaneObject(string typeID, string objectID, string version)
        {
            // Builds the properties pane from three separate calls, each with its own vault round
            // trip, for the object, its display properties and its comment history.
            return new PropertiesPaneObject
            {
                ExtendedObjectVersion = GetObject(typeID, objectID, version),
                PropertyValues = GetPropertiesForDisplay(typeID, objectID, version),
                VersionComments = GetVersionCommentHistory(typeID, objectID, version)
            };
        }

        [RestMethod("/session/recenttemplates/(id)", Method = "POST")]
        public ObjectTemplateSelectorItem NotifyRecentlyUsedTemplate(string objectTypeParam, ObjectTemplateSelectorItem item)
        {
            // The route's ID segment is the object type whose recent-template list is updated.
            int objectType = Parser.ParseInteger(objectTypeParam, "Object type");
            var dialogState = new CyviRel.Web.Service.Registry.TemplateDialogState(LogicContext);
            List<ObjectTemplateSelectorItem> recentTemplates = dialogState.GetRecentTemplates(objectType).ToList();

            // Remove an earlier entry of the same template
            if (item.Type == 0)
            {
                // An item of type 0 replaces any earlier entry with the same object ID, so a
                // template appears once in the list.
                recentTemplates = recentTemplates.Where(t => t.ObjectID != item.ObjectID).ToList();
            }

            // The latest used template goes first
            recentTemplates.Insert(0, item);
            dialogState.WriteRecentTemplates(objectType, recentTemplates);

            // Remember the template as the default of its class
            if (item.Type == 0 && item.ClassID >= 0)
            {
                // Only items of type 0 with a class ID of zero or more become the default template
                // for their class.
                dialogState.WriteDefaultTemplate(objectType, item.ClassID, item.ObjectID);
            }

            return item;
        }

        protected void GetObjectFilePreview(CyviRelAPI.ObjVer objVer, CyviRelAPI.FileVer fileVer)
        {
            // Download the file preview. Try multiple sources depending on parameters
            string widthParam = GetParameter("width", "");
            string heightParam = GetParameter("height", "");
            string sizeParam = GetParameter("size", "32");
            // Width and height fall back to size, which defaults to 32. For example, width=64
            // alone gives 64 by 32.
            int width = Parser.ParseInteger(widthParam != "" ? widthParam : sizeParam, "width");
            int height = Parser.ParseInteger(heightParam != "" ? heightParam : sizeParam, "height");
            string allowIconString = GetParameter("allowIcon", "false").ToLower();
            // Only the exact text "true", in any case, allows the vault to return an icon instead
            // of a thumbnail.
            bool allowIcon = allowIconString == "true";

            // Get the picture
            var wsImageBytes = (byte[])LogicContext.Vault.ObjectOperations.GetThumbnailAsBytes(objVer, fileVer, width, height, allowIcon);
            // The thumbnail bytes go straight to the response, and the content type is set to PNG.
            HttpContext.Response.BinaryWrite(wsImageBytes);
            HttpContext.Response.ContentType = "image/png";
        }

        /// <summary>
        /// Return an empty preview
        /// </summary>
        protected void GetEmptyPreview()
        {
            string force = GetParameter("force", "false").ToLower();
            // force=size makes the empty image match the requested dimensions; otherwise a 1 by 1
            // image is used.
            bool sizeForce = force == "size";
            int width;
            int height;

            if (sizeForce)
            {
                string widthParam = GetParameter("width", "");
                string heightParam = GetParameter("height", "");
                string sizeParam = GetParameter("size", "32");
                // Same width and height fallback as GetObjectFilePreview, so an empty image has
                // the size a real preview would have had.
                width = Parser.ParseInteger(widthParam != "" ? widthParam : sizeParam, "width");
                height = Parser.ParseInteger(heightParam != "" ? heightParam : sizeParam, "height");
            }
            else // Empty preview
            {
                width = 1;
                height = 1;
            }

            // Create image
            System.Drawing.Bitmap theImage = new System.Drawing.Bitmap(width, height);
            // The bitmap is cleared to transparent so the empty preview draws nothing.
            using (Graphics g = Graphics.FromImage(theImage))
            {
                g.Clear(Color.Transparent);
            }

            // Write the image to http response
            MemoryStream ms = new MemoryStream();
            // The bitmap is encoded as PNG into memory, then the stream's buffer is written to the
            // response.
            theImage.Save(ms, ImageFormat.Png);
            HttpContext.Response.BinaryWrite(ms.GetBuffer());
            HttpContext.Response.ContentType = "image/png";
        }

        protected CyviRelAPI.ObjectVersionAndProperties GetObjectVersionAndProperties(string typeIDParam, string objectIDParam, string versionParam)
        {
            // get input arguments
            CyviRelAPI.ObjVer resolvedObjVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam, true);

            CyviRelAPI.ObjectVersionAndProperties result = null;
            // Version -1 reads the latest version through the ObjID; any other version is read
            // exactly.
            if (resolvedObjVer.Version == -1)
            {
                // We are getting the latest version, get it via the objid and use only latest

                // Only latest version
                CyviRelAPI.ObjID objID = resolvedObjVer.ObjID;  // get ObjID from Lookup
                result = LogicContext.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(objID, true, false);
            }
            else
            {
                // Get the specific object version
                result = LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(resolvedObjVer, false);
            }

            return result;
        }
        #endregion Helpers
    }
}
