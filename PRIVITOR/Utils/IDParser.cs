using System;
using System.Linq;
using CyviRel.Web.Service.Extension;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// Wrapper class for parsing various IDs and converting them to the 
    /// native CyviRel API objects.
    /// </summary>
    public class IDParser
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logicContext">Required for using the .VaultObjectOperations</param>
        public IDParser(ILogicContext logicContext)
        {
            // All vault calls below go through this context's Vault, so it must be logged on
            // before parsing needs the vault.
            this.LogicContext = logicContext;
        }

        /// <summary>
        /// Holds the logic context.
        /// </summary>
        protected ILogicContext LogicContext
        {
            get;
            set;
        }

        /// <summary>
        /// Gets an ObjID by parsing the type and objectid for an object.
        /// </summary>
        /// <param name="typeIDParam">The internal API type ID, or "guid".</param>
        /// <param name="objectIDParam">The internal API object ID, or an object's GUID if type was "guid".</param>
        /// <returns>An ObjID</returns>
        public CyviRelAPI.ObjID GetObjID(string typeIDParam, string objectIDParam)
        {
            // latestImplicit is true, so a missing version gives Version -1 without a server call.
            CyviRelAPI.ObjVer objVer = this.GetObjVer(typeIDParam, objectIDParam, null, true);
            return objVer.ObjID;
        }

        /// <summary>
        /// Gets an ObjVer by parsing the type, object, and version for an object.
        /// </summary>
        /// <param name="typeIDParam">The internal API type ID, or "guid".</param>
        /// <param name="objectIDParam">The internal API object ID, or an object's GUID if type was "guid".</param>
        /// <param name="versionParam">The internal API objectversion ID, or "latest".</param>
        /// <returns></returns>
        public CyviRelAPI.ObjVer GetObjVer(string typeIDParam, string objectIDParam, string versionParam)
        {
            return GetObjVer(typeIDParam, objectIDParam, versionParam, false);
        }

        /// <summary>
        /// Gets an ObjVer by parsing the type, object, and version for an object.
        /// </summary>
        /// <param name="typeIDParam">The internal API type ID, or "guid".</param>
        /// <param name="objectIDParam">The internal API object ID, or an object's GUID if type was "guid".</param>
        /// <param name="versionParam">The internal API objectversion ID, or "latest".</param>
        /// <returns></returns>
        /// <param name="latestImplicit">If set to true and not version is specified, returned the latest version dependent on current view.</param>
        public CyviRelAPI.ObjVer GetObjVer(string typeIDParam, string objectIDParam, string versionParam, bool latestImplicit)
        {
            // Resolution order: the object (by GUID, external ID or number), then the version
            // (explicit, "latest" or "-1", or implicit).
            CyviRelAPI.ObjVer objVer = new CyviRelAPI.ObjVerClass();
            bool objectIDIsCyviRelDocumentID = false;

            // Type.
            if (typeIDParam.Equals("guid", System.StringComparison.InvariantCultureIgnoreCase))
            {
                string guidNormalized = NormalizeGUID(objectIDParam);
                objVer.ObjID = this.LogicContext.Vault.ObjectOperations.GetObjIDByGUID(guidNormalized);
            }
            else
            {
                // Type is provided, so first convert it to an integer.
                int typeID = ParseInteger(typeIDParam, "Object type");
                objVer.Type = typeID;

                // Does the user want us to search for an external id?
                if (objectIDParam.StartsWith("e", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Get ID without the preceding e.
                    string externalID = objectIDParam.Substring(1);

                    // Compose conditions.
                    CyviRelAPI.SearchConditions scs = new CyviRelAPI.SearchConditionsClass();
                    CyviRelAPI.SearchCondition sc = new CyviRelAPI.SearchConditionClass();

                    // Type
                    sc.Expression.SetStatusValueExpression(CyviRelAPI.MFStatusType.MFStatusTypeObjectTypeID, null);
                    sc.ConditionType = CyviRelAPI.MFConditionType.MFConditionTypeEqual;
                    sc.TypedValue.SetValue(CyviRelAPI.MFDataType.MFDatatypeLookup, typeID);
                    scs.Add(-1, sc);

                    // ExternalID
                    sc.Expression.SetStatusValueExpression(CyviRelAPI.MFStatusType.MFStatusTypeExtID, null);
                    sc.ConditionType = CyviRelAPI.MFConditionType.MFConditionTypeEqual;
                    sc.TypedValue.SetValue(CyviRelAPI.MFDataType.MFDatatypeText, externalID);
                    scs.Add(-1, sc);

                    // Perform search.
                    CyviRelAPI.ObjectSearchResults results = this.LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByConditions(scs, CyviRelAPI.MFSearchFlags.MFSearchFlagNone, false);

                    // Did we actually get any results?
                    if (results.Count == 0)
                    {
                        throw (new NotFoundException(String.Format("No object found with external ID '{0}'.", objectIDParam.Substring(1))));
                    }

                    // Get first search result and set ObjectVersion ID.
                    CyviRelAPI.ObjectVersion foundObject = results[1];
                    objVer = foundObject.ObjVer;

                    // Force use of latest.
                    objectIDIsCyviRelDocumentID = true;
                }
                else
                {
                    // Normal document id, so just simply parse the integer.
                    int objectID = ParseInteger(objectIDParam, "Object ID");
                    objVer.ID = objectID;
                }
            }

            // Cleanup version (if any).
            if (!String.IsNullOrEmpty(versionParam) && versionParam.StartsWith("/"))
                versionParam = versionParam.Substring(1);

            // No versions supplied, or "latest" keyword specified.
            bool noVersionIsSupplied = String.IsNullOrEmpty(versionParam) || versionParam == "latest" || versionParam == "-1";

            // Can we simply return the latest objVer as we have already retieved it?
            if (objectIDIsCyviRelDocumentID)
            {
                // No need to include version.
                if (noVersionIsSupplied)
                    return objVer;
            }

            // Is a version specified in the call?
            if (!noVersionIsSupplied)
            {
                // Yes it is.
                int objectVersion = ParseInteger(versionParam, "Object version");
                objVer.Version = objectVersion;
                return objVer;
            }

            // Signal that version should be latest if none was supplied in the URL.
            if (latestImplicit)
            {
                // -1 is passed on as the marker for the latest version. It is not resolved here.
                objVer.Version = -1;
                return objVer;
            }
            
            // Otherwise, return the latest (we don't have to do two calls since we already know the ObjID).
            return this.LogicContext.Vault.ObjectOperations.GetLatestObjVer(objVer.ObjID, true, false);
        }

        /// <summary>
        /// Gets an FileVer by parsing the file ID and version for a file.
        /// </summary>
        /// <param name="fileIDParam">The internal API file ID.</param>
        /// <param name="fileVersionParam">The internal API file version.</param>
        /// <returns></returns>
        public CyviRelAPI.FileVer GetFileVer(string fileIDParam, string fileVersionParam)
        {
            // Parse values into integers.
            int fileID = this.ParseInteger(fileIDParam, "File ID");
            int fileVersion = this.ParseInteger(fileVersionParam, "File version");

            // Create object and return.
            CyviRelAPI.FileVer fileVer = new CyviRelAPI.FileVerClass();
            fileVer.ID = fileID;
            fileVer.Version = fileVersion;
            return fileVer;
        }
        
        /// <summary>
        /// Gets an ObjectFile from an ObjectFiles objectfiles object, by looking up an id or guid.
        /// </summary>
        /// <param name="files">The object files.</param>
        /// <param name="fileParam">The unique object id or file guid.</param>
        /// <param name="ovCanBeNull">Used only to throw an error with relevant object information if the file does not exist in an object version.</param>
        /// <returns></returns>
        public CyviRelAPI.ObjectFile GetFileByIDOrGUID(CyviRelAPI.ObjectFiles files, string fileParam, CyviRelAPI.ObjectVersion ovCanBeNull = null)
        {
            CyviRelAPI.ObjectFile foundFile = null;

            // See what kind of parameter it is. If it is longer than 36 characters,
            // assume it is a GUID.
            if (fileParam.Length >= 36)
            {
                // Normalize the GUID.
                string fileGuid = NormalizeGUID(fileParam);

                // Retrieve the file using GUID.
                foundFile = GetFileByGUID(files, fileGuid, ovCanBeNull);
            }
            else
            {
                // Parse it into an int.
                int fileID = this.ParseInteger(fileParam, "File ID");

                // Get the requested file using file identifier.
                foundFile = GetFileByID(files, fileID, ovCanBeNull);
            }

            return foundFile;
        }

        /// <summary>
        /// Returns a file from a given set of files, identified by a numeric id.
        /// </summary>
        /// <param name="files">The set of files, typically obtained from objectversionandproperties.objectfiles</param>
        /// <param name="fileID">The id of the file</param>
        /// <param name="ovCanBeNull">Used only to throw an error with sensitive information</param>
        /// <returns></returns>
        public CyviRelAPI.ObjectFile GetFileByID(CyviRelAPI.ObjectFiles files, int fileID, CyviRelAPI.ObjectVersion ovCanBeNull)
        {
            foreach (CyviRelAPI.ObjectFile file in files)
            {
                // Returns the first match, and no match throws NotFoundException. A null
                // collection throws when enumerated.
                if (file.FileVer.ID == fileID)
                {
                    return file;
                }
            }

            // Throw error.
            if (ovCanBeNull != null)
            {
                CyviRelAPI.ObjectVersion ov = ovCanBeNull;
                throw new NotFoundException(string.Format("File ID {0} does not exist on the object '{1}' (ID: {2}, Version: {3}).", fileID, ov.Title, ov.ObjVer.ID, ov.ObjVer.Version));
            }
            else
            {
                throw new NotFoundException(string.Format("File ID {0} does not exist.", fileID));
            }
        }

        /// <summary>
        /// Gets an ObjectFile from an ObjectFiles by its file guid.
        /// </summary>
        /// <param name="files">The ObjectFiles collection.</param>
        /// <param name="fileGUID">The guid.</param>
        /// <param name="ovCanBeNull">Used only to throw an error with relevant object information if the file does not exist in an object version.</param>
        /// <returns></returns>
        public CyviRelAPI.ObjectFile GetFileByGUID(CyviRelAPI.ObjectFiles files, string fileGUID, CyviRelAPI.ObjectVersion ovCanBeNull)
        {
            foreach (CyviRelAPI.ObjectFile file in files)
            {
                // The comparison ignores case, so NormalizeGUID's upper case still matches a
                // stored GUID in lower case. Braces must match as stored.
                if (file.FileGUID.Equals(fileGUID, StringComparison.InvariantCultureIgnoreCase))
                {
                    return file;
                }
            }

            // Throw error.
            if (ovCanBeNull != null)
            {
                CyviRelAPI.ObjectVersion ov = ovCanBeNull;
                throw new NotFoundException(string.Format("File with the GUID {0} does not exist on the object '{1}' (ID: {2}, Version: {3}).", fileGUID, ov.Title, ov.ObjVer.ID, ov.ObjVer.Version));
            }
            else
            {
                throw new NotFoundException(string.Format("File with the GUID {0} does not exist.", fileGUID));
            }
        }

        /// <summary>
        /// Gets an Object by parsing the type, object, and version for an object.
        /// </summary>
        /// <param name="typeIDParam">The internal API type ID, or "guid".</param>
        /// <param name="objectIDParam">The internal API object ID, or an object's GUID if type was "guid".</param>
        /// <param name="versionParam">The internal API objectversion ID, or "latest".</param>
        /// <returns>An ObjectVersionAndProperties.</returns>
        public CyviRelAPI.ObjectVersionAndProperties GetObjectVersionAndProperties(string typeIDParam, string objectIDParam, string versionParam)
        {
            CyviRelAPI.ObjectVersionAndProperties objectVersionAndProperties = null;
            
            // Only the exact keyword "latest" takes the latest-version call. An empty value or
            // "-1" goes through GetObjVer, which resolves the latest there.
            if (versionParam == "latest")
            {
                var objID = GetObjID(typeIDParam, objectIDParam);                
                objectVersionAndProperties = this.LogicContext.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(objID, true, false);
            }
            else
            {
                var objVer = GetObjVer(typeIDParam, objectIDParam, versionParam);
                objectVersionAndProperties = this.LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(objVer, false);
            }

            return objectVersionAndProperties;
        }

        /// <summary>
        /// Parses a string to an integer.
        /// </summary>
        /// <param name="integer"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public int ParseInteger(string integer, string name)
        {
            int integerParsed = 0;

            // TryParse uses the current culture and rejects values outside the range of int, which
            // also raises the ArgumentException.
            if (int.TryParse(integer, out integerParsed))
            {
                return integerParsed;
            }

            throw new ArgumentException(name + " must be an integer.");
        }

        /// <summary>
        /// Parses a string to a long.
        /// </summary>
        /// <param name="integer"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public long ParseLong(string integer, string name)
        {
            long integerParsed = 0;

            if (long.TryParse(integer, out integerParsed))
            {
                return integerParsed;
            }

            throw new ArgumentException(name + " must be an integer.");
        }

        /// <summary>
        /// Parses a string to a boolean.
        /// </summary>
        /// <param name="boolean"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool ParseBoolean(string boolean, string name)
        {
            bool booleanParsed = false;

            if (bool.TryParse(boolean, out booleanParsed))
            {
                return booleanParsed;
            }

            throw new ArgumentException(name + " must be a boolean.");
        }
        
        /// <summary>
        /// Normalizes a GUID.
        /// </summary>
        /// <param name="guidParam"></param>
        /// <returns></returns>
        private static string NormalizeGUID(string guidParam)
        {
            // Decodes percent-encoded braces, converts to upper case and adds any missing braces.
            // For example, "%7babc" becomes "{ABC}" and "abc" becomes "{ABC}".
            string normalized = guidParam.ToUpperInvariant().Replace("%7B", "{").Replace("%7D", "}");

            if (!normalized.StartsWith("{"))
            {
                normalized = "{" + normalized;                
            }

            if (!normalized.EndsWith("}"))
            {
                normalized = normalized + "}";
            }

            return normalized;
        }
    }
}
