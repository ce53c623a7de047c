/*
 * Serves REST endpoints that turn query-string parameters into vault search conditions and run
 * them as plain object searches, view-folder searches, saved filter views or CSV exports. A static
 * constructor builds two parser trees, the character lookup tables they read, and a table of
 * opposite condition types. ParseSearchConditions passes each query key through those parsers, and
 * the search, view and add/update view methods all share it. SearchInPath also reads limit,
 * maximumRows and isPerformSearch request headers, which ExportDataToFile adds before calling it
 * so the export can reuse the view search. The CSV export is written straight to the response
 * through constructExportData, constructExportRow and exportObjectsData.
 */
using System;
using System.Linq;
using System.Web;
using System.Globalization;
using System.Collections.Generic;
using System.Web.Security;
using System.Text;
using System.Web.Script.Serialization;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Structs;
using CyviRel.Web.Service.Structs.Input;
using System.Collections;
using CyviRelAPI;
using PRIVITOR.Utils;
using MivaLia;
using CyviRel.Web.Resources;
using ParserTree;
using ObjectVersion = CyviRel.Web.Service.Structs.ObjectVersion;
using ObjVer = CyviRel.Web.Service.Structs.ObjVer;
using View = CyviRel.Web.Service.Structs.View;
using FolderContentItems = CyviRel.Web.Service.Structs.FolderContentItems;
using FolderContentItem = CyviRel.Web.Service.Structs.FolderContentItem;
using PropertyValue = CyviRel.Web.Service.Structs.PropertyValue;
using ObjType = CyviRel.Web.Service.Structs.ObjType;
using ObjectVersionAndProperties = CyviRel.Web.Service.Structs.ObjectVersionAndProperties;
using FolderUIState = CyviRel.Web.Service.Structs.FolderUIState;

namespace PRIVITOR.RestHandlers
{
	/// <summary>
	/// REST methods for searching.
	/// </summary>
	public class SearchHandler : RestHandler
	{
        /// <summary>
        /// Kind of condition a query key asks for. operatorParser stores one of these under the
        /// "search" option, and ParseSearchConditions branches on it.
        /// </summary>
        private enum ParamType
        {
            QuickSearch,
            Property,
            TypedValue,
            ExportedSearch,
            ObjectType,
            Deleted,
            ObjectID,
        }
        
        /// <summary>
        /// Lookup tables for the operator parser, each keyed by the single character that appears
        /// in a query key. Values are typed as object so they can be handed to DictionaryNode, and
        /// ParseSearchConditions casts the parsed value back to its enum type. The static
        /// constructor fills them only after the trees are built.
        /// </summary>
        static Dictionary<char, object> searchFrom;
        static Dictionary<char, object> matchWords;
        static Dictionary<char, object> propertyTypes;
        static Dictionary<char, object> statusSearches;
        static Dictionary<char, object> dataFunctions;

        /// <summary>
        /// Parses a lowercased query key into options: "condition" (a condition type), "negated"
        /// (the count of '!' characters) and "search" (a ParamType). Depending on the key's prefix
        /// it also sets "target", "words", "type", "id" and "func". Parse returns the unconsumed
        /// rest of the key, and callers treat a non-empty rest as a key that is not a search
        /// parameter.
        /// </summary>
        public static Tree operatorParser;
        static Tree valueParser;
        /// <summary>
        /// The static initializer of negatedOperators, declared further down, runs before this
        /// body, so the dictionary already exists when it is filled here.
        /// </summary>
        static SearchHandler()
        {
            searchFrom = new Dictionary<char, object>();
            matchWords = new Dictionary<char, object>();
            propertyTypes = new Dictionary<char, object>();
            statusSearches = new Dictionary<char, object>();
            dataFunctions = new Dictionary<char, object>();
            // Operator tree: a single '<' or '>' gives the or-equal form and a doubled one gives
            // the strict comparison. '*' gives contains, '**' a wildcard match and '^'
            // starts-with, and no operator character gives equal. Because a parameter like p5<=3
            // has the key p5<, the '=' of the query string completes the visible operator.
            operatorParser = new Tree(new SequentialNode
            (
                new ReverseNode
                (
                    new SequentialNode
                    (
                        new MatchNode
                        (
                            new CharNode('<', 
                                new CharNode('<', "condition", MFConditionType.MFConditionTypeLessThan), 
                                new ValueNode("condition", MFConditionType.MFConditionTypeLessThanOrEqual)
                            ),
                            new CharNode('>',
                                new CharNode('>', "condition", MFConditionType.MFConditionTypeGreaterThan), 
                                new ValueNode("condition", MFConditionType.MFConditionTypeGreaterThanOrEqual)
                            ),
                            new CharNode('*', 
                                new CharNode('*', "condition", MFConditionType.MFConditionTypeMatchesWildcardPattern), 
                                new ValueNode("condition", MFConditionType.MFConditionTypeContains)
                            ),
                            new CharNode('^', "condition", MFConditionType.MFConditionTypeStartsWith),
                            new ValueNode("condition", MFConditionType.MFConditionTypeEqual)
                        ),
                        new WhileNode("negated",
                            new CharNode('!')
                        )
                    )
                ),
                new MatchNode
                (
                    new CharNode
                    (
                        'q', "search", ParamType.QuickSearch,
                        new SequentialNode
                        (
                            new DictionaryNode(searchFrom, "target", true),
                            new DictionaryNode(matchWords, "words", true),
                            new Leaf()
                        )
                    ),
                    new CharNode
                    (
                        "exported", "search", ParamType.ExportedSearch
                    ),
                    new CharNode
                    (
                        'p', "search", ParamType.Property,
                        new SequentialNode
                        (
                            new DictionaryNode(propertyTypes, "type", true, false),
                            new IntegerNode("id"),
                            new CharNode('f',
                                new DictionaryNode(dataFunctions, "func", true, true)
                            ),
                            new Leaf()
                        )
                    ),
                    new CharNode
                    (
                        "vl", "search", ParamType.TypedValue, 
                        new SequentialNode
                        (
                            new IntegerNode("id"),
                            new Leaf()
                        )
                    ),
                    new DictionaryNode(statusSearches, "search", new Leaf())
                )
            ));
            // Value tree used only in compatibility mode: the text "$0" sets the "null" option,
            // and any other text is collected into the "value" option.
            valueParser = new Tree(new MatchNode
            (
                new CharNode("$0", "null", true, new Leaf()),
                new SequentialNode
                (
                    new StringBuilderNode("value", ""),
                    new WhileNode(new StringBuilderNode("value", 1))
                )
            ));
            // Single-character status keys: 'o' for object type, 'd' for deleted state and 'i' for
            // object ID.
            statusSearches['o'] = ParamType.ObjectType;
            statusSearches['d'] = ParamType.Deleted;
            statusSearches['i'] = ParamType.ObjectID;
            // Copies the shared mappings into the object-valued tables. Add would throw on a
            // duplicate key, but keys taken from a source dictionary are already unique.
            foreach (KeyValuePair<char, MFFullTextSearchFlags> entry in Mappings.searchFrom)
            {
                searchFrom.Add(entry.Key, entry.Value);
            }
            foreach (KeyValuePair<char, MFFullTextSearchFlags> entry in Mappings.matchWords)
            {
                matchWords.Add(entry.Key, entry.Value);
            }
            foreach (KeyValuePair<char, MFDataFunction> entry in Mappings.dataFunctions)
            {
                dataFunctions.Add(entry.Key, entry.Value);
            }
            /**
             * These are the possible property types to be used and mapped into the query paramaters.
             */
            foreach (MFDataType type in Enum.GetValues(typeof(MFDataType)))
            {
                // Keys are stored lowercased because ParseSearchConditions lowercases every query
                // key before parsing. If two data types map to the same lowercase character, the
                // later one in enum order wins, because the indexer overwrites.
                char chr = DataTypeCharMapping.GetDataType(type);
                propertyTypes[char.ToLower(chr)] = type;
            }
            /**
             * Mappings for when the operator need to be used in the opposite way (multi condition queries).
             */
            negatedOperators[MFConditionType.MFConditionTypeContains] = MFConditionType.MFConditionTypeDoesNotContain;
            // Each pair maps a condition to its logical complement, for example GreaterThan to
            // LessThanOrEqual rather than to LessThan.
            negatedOperators[MFConditionType.MFConditionTypeEqual] = MFConditionType.MFConditionTypeNotEqual;
            negatedOperators[MFConditionType.MFConditionTypeGreaterThan] = MFConditionType.MFConditionTypeLessThanOrEqual;
            negatedOperators[MFConditionType.MFConditionTypeLessThan] = MFConditionType.MFConditionTypeGreaterThanOrEqual;
            negatedOperators[MFConditionType.MFConditionTypeMatchesWildcardPattern] = MFConditionType.MFConditionTypeDoesNotMatchWildcardPattern;
            negatedOperators[MFConditionType.MFConditionTypeStartsWith] = MFConditionType.MFConditionTypeDoesNotStartWith;
            // The keys are copied into a list first because adding to a dictionary while
            // enumerating it throws. The loop then adds each reverse pair, giving twelve entries
            // in which negating twice returns the start: LessThan becomes GreaterThanOrEqual,
            // which becomes LessThan again.
            List<MFConditionType> keys = new List<MFConditionType>(negatedOperators.Keys);
            foreach (MFConditionType key in keys)
            {
                negatedOperators[negatedOperators[key]] = key;
            }

        }
        /// <summary>
        /// Performs a search for all accessible objects in the vault.
        /// </summary>
        /// <returns>All search results.</returns>
        [RestMethod("/objects")]
        public Results<ObjectVersion> Search()
        {
            // Defaults to 500 results. ParseSearchConditions(false) starts the deleted filter at
            // false, so deleted objects are left out unless a 'd' key says otherwise.
            int limit = Parser.ParseInteger(GetParameter("limit", "500"), "limit");
            SearchConditions searchConditions = ParseSearchConditions(false);
            return PerformSearch(searchConditions, limit);
        }

        /// <summary>
        /// Performs as search for all objects within a certain object type.
        /// </summary>
        /// <param name="typeParam">The internal ID of the object type to search within.</param>
        /// <returns>All search results.</returns>
        [RestMethod("/objects/(type)")]
        public Results<ObjectVersion> SearchWithinObjectType(string typeParam)
        {
            // The route segment must be an integer object type ID. An equality condition on the
            // object type status is then added to whatever the query string produced.
            int type = Parser.ParseInteger(typeParam, "objectType");
            int limit = Parser.ParseInteger(GetParameter("limit", "500"), "limit");
            SearchConditions searchConditions = ParseSearchConditions(false);
            SearchCondition searchCondition = new SearchCondition();
            searchCondition.ConditionType = MFConditionType.MFConditionTypeEqual;
            searchCondition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID, null);
            searchCondition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, type);
            // Added after parsing, so an 'o' key in the query string produces a second object type
            // condition alongside this one.
            searchConditions.Add(-1, searchCondition);

            return PerformSearch(searchConditions, limit);
        }

        Results<ObjectVersion> PerformSearch(SearchConditions SCs, int limit)
        {
            // Runs the conditions with no search flags, the requested limit and 60 as the timeout
            // argument.
            ObjectSearchResults searchResults = LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(SCs, 0, false, limit, 60);
            // sortBy defaults to "score". "score", in any case, sorts the raw results by relevance
            // before conversion. A numeric value such as sortBy=5 sorts the converted results by
            // property 5, and any other text keeps the order the vault returned.
            String strSortBy = GetParameter("sortBy", "score");
            if (strSortBy.Equals("score", StringComparison.InvariantCultureIgnoreCase))
            {
                searchResults.SortByScore(false);
            }
            // MoreResults is carried into the result, so the caller still learns that the limit
            // cut the list short.
            Results<ObjectVersion> results = new Results<ObjectVersion>(ObjectVersion.ParseVersions(searchResults.Cast<CyviRelAPI.ObjectVersion>()), searchResults.MoreResults);
            int propId;
            if (int.TryParse(strSortBy, out propId))
            {
                results.SortByProperty(propId, LogicContext);
            }
            return results;
        }

        /// <summary>
        /// Performs as search for all accessible objects in the vault and returns the number of results.
        /// </summary>
        /// <returns>The number of search results.</returns>
        [RestMethod("/objects/count")]
        public PrimitiveType<int> SearchCount()
        {
            // Runs the full search and counts the returned items, so the count is capped by the
            // limit parameter (500 by default).
            return Search().Items.Length;
        }

        /// <summary>
        /// Performs a search for all objects within a certain object type and returns the number of results.
        /// </summary>
        /// <param name="typeParam">The internal ID of the object type to search witin.</param>
        /// <returns>The number of search results.</returns>
        [RestMethod("/objects/(type)/count")]
        public PrimitiveType<int> SearchWithinObjectTypeCount(string typeParam)
        {
            // Capped in the same way as SearchCount: the count never exceeds the limit used by
            // SearchWithinObjectType.
            return SearchWithinObjectType(typeParam).Items.Length;
        }

        /// <summary>
        /// Performs a search for all objects in a view.
        /// This only returns objects in the view structure, not avaliable views.
        /// </summary>
        /// <param name="path">The view path.</param>
        /// <returns>An ObjectVersion[] containing the results of the view search.</returns>
        [RestMethod("/views/(path)/objects", CaseSensitiveParameters = true)]
        public Results<ObjectVersion> SearchObjects(String path)
        {
            // Keeps only object-version items from the folder contents and drops views and other
            // folder entries. The MoreResults flag of the whole listing is kept.
            FolderContentItems fciArray = SearchInPath(path);
            Results<ObjectVersion> objects = new Results<ObjectVersion>(
                fciArray.Items.Where(i => i.FolderContentItemType == MFFolderContentItemType.MFFolderContentItemTypeObjectVersion)
                .Select(i => i.ObjectVersion), fciArray.MoreResults);
            // sortBy must be an integer here. The default of -1, or any other negative value,
            // keeps the order from SearchInPath.
            int sortPropId = Parser.ParseInteger(GetParameter("sortBy", "-1"), "sortBy");
            if (sortPropId >= 0)
            {
                objects.SortByProperty(sortPropId, LogicContext);
            }
            return objects;
        }

        /// <summary>
        /// Export objects view to file
        /// </summary>
        [RestMethod("/views/exportdatatofile", Method = "POST")]
        public void ExportDataToFile()
        {
            // Form fields PropertyDefIds and PropertyNames are JSON arrays holding the column IDs
            // and header names. The header row and the data rows are built from them separately,
            // in the same order.
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string timezoneOffset = this.HttpContext.Request.Form["timeZoneOffset"];
            string propDefIdsParam = this.HttpContext.Request.Form["PropertyDefIds"];
            string propNamesParam = this.HttpContext.Request.Form["PropertyNames"];
            string isPerformSearch = this.HttpContext.Request.Form["isPerformSearch"];
            // Deserializing a missing or malformed field throws, so both arrays have to be
            // present.
            List<int> propertyIds = ser.Deserialize<int[]>(propDefIdsParam).ToList();
            List<string> propertyNames = ser.Deserialize<string[]>(propNamesParam).ToList();
            
            // Vault-level settings decide where the rows come from. A positive ExportViewMaxLimit
            // re-runs the view search on the server; otherwise the client's own list of object
            // versions is exported.
            Settings settings = new Settings(LogicContext, LogicContext.Vault.GetGUID());
            var vaultLevelsetting = settings.VaultLevel;
            if (vaultLevelsetting.ExportViewMaxLimit > 0)
            {
                // Applying limit for search
                HttpContext.Request.Headers.Add("limit", settings.VaultLevel.ExportViewMaxLimit.ToString());
                // Applying limit for view
                HttpContext.Request.Headers.Add("maximumRows", settings.VaultLevel.ExportViewMaxLimit.ToString());
                // isPerformSearch is forwarded as a header, because SearchInPath reads it only
                // from the headers when deciding whether to append a search level to the view
                // path.
                HttpContext.Request.Headers.Add("isPerformSearch", isPerformSearch);
                // MF WA Header
                HttpContext.Request.Headers.Add("X-Extensions", "GARTANO");
                string viewPath = this.HttpContext.Request.Form["viewPath"];
                // SearchInPath picks up the limit and maximumRows headers added above, and they
                // override its query parameters.
                FolderContentItems searchedItems = SearchInPath(viewPath);
                // Items without an ObjectVersion are dropped. Only the ObjVer identities are kept,
                // and they are reloaded with their properties during export.
                List<ObjVer> objectsDetails = searchedItems.Items.Where(folderContentItem => folderContentItem.ObjectVersion != null).Select(folderContentItem => folderContentItem.ObjectVersion.ObjVer).ToList();
                // MoreResults from the view search is passed on, so the export can add a note that
                // the limit cut the results.
                constructExportData(objectsDetails, propertyNames, propertyIds, timezoneOffset, searchedItems.MoreResults);
            }
            else
            {
                // Without a configured limit the client sends ObjectsDetails, a JSON list of
                // ObjVer values. In this case no truncation note is written.
                string jsonObjDetails = this.HttpContext.Request.Form["ObjectsDetails"];
                var objectsDetails = ser.Deserialize<List<ObjVer>>(jsonObjDetails);
                constructExportData(objectsDetails, propertyNames, propertyIds, timezoneOffset, false);
            }
        }

        /// <summary>
        /// Performs a search on part of a view.
        /// This returns a FolderContentItems, including search results, search views, and redundant views.
        /// </summary>
        /// <param name="path">The view path.</param>
        /// <returns>A FolderContentItems object containing the search results, redundant views, and child views.</returns>
        [RestMethod("/views/(path)/searchws", CaseSensitiveParameters = true)]
        public FolderContentItems SearchInPath(String path)
        {
            // Converts the view path into folder levels. An empty list means the search runs
            // outside any view.
            FolderDefs folderDefs = FolderDefConverter.ToFolderDefs(path);
            // The limit query parameter (default 200) is overridden by the first value of a limit
            // request header when one is present. ExportDataToFile relies on this override.
            int limit = Parser.ParseInteger(GetParameter("limit", "200"), "limit");
            string[] limitHeader = HttpContext.Request.Headers.GetValues("limit");
            if (limitHeader != null && limitHeader.Length > 0)
            {
                limit = Parser.ParseInteger(limitHeader[0], "limit");
            }
            // Paging values default to 0 and go to the FolderContentItems constructor on the
            // folder-listing path. maximumRows can also be overridden by a header in the same way
            // as limit.
            int currentPage = Parser.ParseInteger(GetParameter("currentPageNumber", "0"), "currentPageNumber");
            int maximumRows = Parser.ParseInteger(GetParameter("maximumRows", "0"), "maximumRows");

            // Get maximumRows from request header
            string[] maximumRowsHeader = HttpContext.Request.Headers.GetValues("maximumRows");
            if (maximumRowsHeader != null && maximumRowsHeader.Length > 0)
            {
                maximumRows = Parser.ParseInteger(maximumRowsHeader[0], "maximumRows");
            }

            // Inside a view, ParseSearchConditions(true) leaves out the deleted filter, and the
            // search definition looks in all versions instead of only the latest visible one.
            bool viewSearch = folderDefs.Count > 0;
            SearchConditions searchConditions = ParseSearchConditions(viewSearch);

            // True when no parsed condition is an equality on the object type ID status, meaning
            // the query does not restrict the object type. An 'o' key with the value 0 or 5 and no
            // operator makes it false.
            bool pureObjectSearch = !searchConditions.Cast<SearchCondition>().Any(sc => sc.ConditionType == MFConditionType.MFConditionTypeEqual && sc.Expression.Type == MFExpressionType.MFExpressionTypeStatus && sc.Expression.DataStatusValueType == MFStatusType.MFStatusTypeObjectTypeID);
            SearchDef searchDef = new SearchDef();
            searchDef.Conditions = searchConditions;
            if (viewSearch)
            {
                searchDef.LookInAllVersions = true;
                searchDef.ReturnLatestVisibleVersion = false;
            }
            String metaData;
            ExpressionEx additionalData;
            string nameOrTitleBestFacePropUsedInFolderPath;
            // Extracts the view metadata, an extra expression and the name-or-title property used
            // in the path from the folder levels. Vault-root metadata is swapped for the search
            // folder's before the view mode is read.
            FolderDefConverter.ExtractViewParametersFromFolderPath(LogicContext, folderDefs, out metaData, out additionalData, out nameOrTitleBestFacePropUsedInFolderPath);
            if (metaData == "_vaultroot")
            {
                metaData = "_searchfolder";
            }
            // The view mode can be null, and the fast path below treats null like grouping by
            // object type.
            ViewModeInfo viewMode = ViewModeInfo.UnserializeViewMode(LogicContext, metaData);

            // UI state for the folder-content location is fetched here and handed to both result
            // constructors.
            FolderInfo folderInfo = new FolderInfo(MFFolderUIStateLocationType.MFFolderUIStateLocationTypeFolderContent);
            FolderUIState uiState = new FolderUIState(FolderUIStateProvider.GetUIState(folderInfo, false, LogicContext));

            MFSearchFlags searchFlags = MFSearchFlags.MFSearchFlagNone;
            ObjectSearchResults results = null;
            // Fast path for the first page of a temporary search, when path equals "_tempsearch".
            // The vault is searched directly by conditions, and the results are sorted by
            // relevance and returned without building a folder listing.
            if (currentPage == 0 && path.CompareTo("_tempsearch") == 0)
            {
                // Relevancy ranking is turned off when the query has no object type restriction
                // and the view mode is missing or groups by object type. Inside a view both
                // branches use LookInAllVersions instead.
                if (pureObjectSearch && (viewMode == null || (viewMode.DisplayMode & GroupingInfo.GroupingInfoGroupObjectsByObjectType) == GroupingInfo.GroupingInfoGroupObjectsByObjectType))
                {
                    searchFlags = folderDefs.Count > 0 ? MFSearchFlags.MFSearchFlagLookInAllVersions : MFSearchFlags.MFSearchFlagDisableRelevancyRanking;
                }
                else
                {
                    searchFlags = folderDefs.Count > 0 ? MFSearchFlags.MFSearchFlagLookInAllVersions : MFSearchFlags.MFSearchFlagNone;
                }
                results = LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(searchConditions, searchFlags, false, limit, 60);
                results.SortByScore(false);
                return new FolderContentItems(results, additionalData, "/" + path, metaData, viewMode, limit, nameOrTitleBestFacePropUsedInFolderPath, uiState);
            }
            
            // A missing isPerformSearch header, or one whose first value converts to true, appends
            // the parsed conditions as an extra search level on the path; "false" lists the view's
            // own contents. An empty header array also skips the search level, and
            // Convert.ToBoolean throws on text other than true or false.
            string[] isPerformSearchHeader = HttpContext.Request.Headers.GetValues("isPerformSearch");
            if(isPerformSearchHeader == null || (isPerformSearchHeader.Length > 0 && Convert.ToBoolean(isPerformSearchHeader[0])))
            {
                FolderDef tempFolder = new FolderDef();
                tempFolder.SetSearchDef(searchDef);
                folderDefs.Add(-1, tempFolder);
            }
            
            // Fetches the folder contents for the whole path, including the search level when it
            // was added, and passes currentPage and maximumRows on to FolderContentItems.
            CyviRelAPI.FolderContentItems folderContents = LogicContext.Vault.ViewOperations.GetFolderContents(folderDefs);
            return new FolderContentItems(LogicContext, folderContents, additionalData, "/" + path, metaData, nameOrTitleBestFacePropUsedInFolderPath, currentPage, maximumRows, viewMode, false, uiState);
        }

        /// <summary>
        /// Parses input URL to create MFSearchConditions.
        /// </summary>
        /// <param name="viewSearch">Whether the search is performed within a view.</param>
        /// <returns>SearchConditions that were parsed from the search values.</returns>
        SearchConditions ParseSearchConditions(bool viewSearch)
        {
            SearchCondition searchCondition = new SearchCondition();
            SearchConditions searchConditions = new SearchConditions();

            // Deleted filter state: false keeps deleted objects out, true matches only deleted
            // ones, and null adds no deleted condition. Views start at null, and a 'd' key
            // overrides either default.
            bool? deleted = false;
            if (viewSearch)
            {
                deleted = null;
            }

            //Parse expressions into query values
            foreach (String paramKey in HttpContext.Request.QueryString)
            {
                String fullKey = paramKey;
                String lowerKey = fullKey.ToLower();
                // Paging and routing keys are never parsed as search conditions.
                if (lowerKey == "limit" || lowerKey == "restpath" || lowerKey == "currentpagenumber" || lowerKey == "maximumrows" || lowerKey == "_method")
                {
                    continue;
                }
                /**
                 * Handles special encoding used by WA for Datatype.Text properties and defining "null" values
                 */
                String paramValue = HttpContext.Request.Params[paramKey];
                String[] encodedValues;
                String decodedValues;
                // Values come from Request.Params, which also covers form fields, cookies and
                // server variables, and repeated keys come back comma-joined. When the
                // compatibility flag in Helper is set, "$0" means null, other text is kept, and a
                // value that sets neither option becomes an empty string. Otherwise a single NUL
                // character marks null.
                if (Helper.GARTANOCompatibility)
                {
                    IDictionary<string, object> items = valueParser.Parse(paramValue);
                    decodedValues = items.ContainsKey("null") ? null : "";
                    if (items.ContainsKey("value"))
                    {
                        decodedValues = items["value"].ToString();
                    }
                }
                else
                {
                    if (paramValue == "\0")
                    {
                        decodedValues = null;
                    }
                    else
                    {
                        decodedValues = paramValue;
                    }
                }
                
                /**
                 * Ignore a GUID suffix if present.
                 * Valuelist searches can have GUIDs as a suffix to differentiate multiple searches.
                 * Underscore is illegal in GUIDs so this should always be the separator.
                 */
                int suffixStart = lowerKey.IndexOf('_');
                // Everything up to and including the first underscore is dropped. A key written
                // abc_vl5 is therefore parsed as vl5, which lets several value list parameters use
                // the same vl5 with different leading text.
                if (suffixStart != -1)
                {
                    lowerKey = lowerKey.Substring(suffixStart + 1);
                }

                /**
                 * Check if a negation shows up in the parameters, shown by '!'.
                 * Example: ?Name_or_Title!=True
                 * This shows that Name or Title does not equal true, which could be continued in other parameters passed in.
                 */
                 
                Dictionary<String, object> options = new Dictionary<string, object>();
                //Default values for when these options aren't present.
                options["negated"] = 0;
                // These defaults matter: "negated" stays 0 when no '!' is read, and a "func" of 0
                // becomes the data function for a property key without an 'f' part.
                options["func"] = 0;

                try
                {
                    // A key is ignored, with no error, when it leaves unparsed characters, yields
                    // no "search" option, or makes the parser throw.
                    if (operatorParser.Parse(lowerKey, options).Length > 0 || !options.ContainsKey("search"))
                        continue;
                }
                catch
                {
                    /**
                     * This isn't needed at the moment, but this is called so that we don't have to handle
                     * all of the cases where a parameter doesn't need to be searched on.
                     */
                    continue;
                }

                MFConditionType conditionType = (MFConditionType)options["condition"];

                // Each '!' flips the condition once through negatedOperators, so one '!' turns
                // Equal into NotEqual and two restore Equal. Every condition the operator parser
                // can produce is a key in that table.
                int numRounds = (int)options["negated"];
                while (numRounds > 0)
                {
                    conditionType = negatedOperators[conditionType];
                    numRounds -= 1;
                }

                searchCondition.ConditionType = conditionType;

                ParamType paramType = (ParamType)options["search"];
                
                bool skip = false;
                // Quick search accepts only the equal and contains forms, and both mean contains.
                // A negated key gives NotEqual or DoesNotContain, which is rejected.
                if (paramType == ParamType.QuickSearch)
                {
                    if (searchCondition.ConditionType == MFConditionType.MFConditionTypeEqual)
                    {
                        searchCondition.ConditionType = MFConditionType.MFConditionTypeContains;
                    }
                    if (searchCondition.ConditionType != MFConditionType.MFConditionTypeContains)
                    {
                        throw new ArgumentException("Quick search can only be performed with '*=' or '=' operators. These are handled the same.");
                    }

                    // A missing "target" searches both metadata and file contents, and a missing
                    // "words" means all words. Stemming is always added to the full-text flags.
                    object target = null;
                    options.TryGetValue("target", out target);
                    target = target ?? MFFullTextSearchFlags.MFFullTextSearchFlagsLookInMetaData | MFFullTextSearchFlags.MFFullTextSearchFlagsLookInFileData;
                    object words = null;
                    options.TryGetValue("words", out words);
                    words = words ?? MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAllWords;

                    searchCondition.Expression.SetAnyFieldExpression(MFFullTextSearchFlags.MFFullTextSearchFlagsStemming | (MFFullTextSearchFlags)target | (MFFullTextSearchFlags)words);

                    // The value is URI-decoded again here only in compatibility mode. A null value
                    // becomes a NULL text condition.
                    if (Helper.GARTANOCompatibility)
                    {
                        decodedValues = TypedValueConverter.DecodeURIPart(decodedValues);
                    }
                    if (decodedValues != null)
                    {
                        searchCondition.TypedValue.SetValue(MFDataType.MFDatatypeText, decodedValues);
                    }
                    else
                    {
                        searchCondition.TypedValue.SetValueToNULL(MFDataType.MFDatatypeText);
                    }
                }
                else if (paramType == ParamType.TypedValue)
                {
                    // The "id" from a vlN key names the value list, and the value is a
                    // comma-separated list of item IDs matched as a multi-select lookup. Null or
                    // empty text searches for an empty value.
                    int valueListId = (int)options["id"];
                    searchCondition.Expression.SetTypedValueExpression(MFDataType.MFDatatypeMultiSelectLookup, valueListId, MFParentChildBehavior.MFParentChildBehaviorNone);
                    if (string.IsNullOrEmpty(decodedValues))
                    {
                        searchCondition.TypedValue.SetValueToNULL(MFDataType.MFDatatypeMultiSelectLookup);
                    }
                    else
                    {
                        // encoded ids are splitted by coma, internal ids in a value list search url must be handled manually
                        string[] idValues = decodedValues.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        List<int> ids = new List<int>();
                        foreach (string valueId in idValues)
                        {
                            // Only a lowercase 'e' marks an external ID, which is looked up in
                            // this value list. For example, "3,e17" yields internal ID 3 plus the
                            // item whose external ID is "17". Other entries must be integers, or
                            // int.Parse throws.
                            if (valueId.StartsWith("e"))
                            {
                                ids.Add(ExternalIdToInternal(valueId.Substring(1), valueListId));
                            }
                            else
                            {
                                // The entry itself is decoded; an encoded ',' in it splits it
                                // into further ids.
                                String decodedVl = TypedValueConverter.DecodeURIPart(valueId);
                                string[] vlItems = decodedVl.Split(',');
                                foreach (var vlItem in vlItems)
                                {
                                    ids.Add(int.Parse(vlItem));
                                }
                            }
                        }
                        searchCondition.TypedValue.SetValue(MFDataType.MFDatatypeMultiSelectLookup, ids.ToArray());
                    }
                }
                else if (paramType == ParamType.Property)
                {
                    // The data type comes from the key's type character when one is present;
                    // otherwise it is read from the vault's property definition, one lookup per
                    // such parameter.
                    int propertyDefId = (int)options["id"];
                    MFDataType dataType;
                    if (options.ContainsKey("type"))
                    {
                        dataType = (MFDataType)options["type"];
                    }
                    else
                    {
                        dataType = LogicContext.Vault.PropertyDefOperations.GetPropertyDef(propertyDefId).DataType;
                    }
                    searchCondition.Expression.SetPropertyValueExpression(propertyDefId, MFParentChildBehavior.MFParentChildBehaviorNone);
                    searchCondition.Expression.DataPropertyValueDataFunction = (MFDataFunction)options["func"];
                    // Non-empty text is URI-decoded and converted according to the data type. Null
                    // or empty text searches for an empty value of that type.
                    if (!string.IsNullOrEmpty(decodedValues))
                    {
                        decodedValues = TypedValueConverter.DecodeURIPart(decodedValues);
                        searchCondition.TypedValue = TypedValueConverter.ToValue(decodedValues, dataType);
                    }
                    else
                    {
                        searchCondition.TypedValue.SetValueToNULL(dataType);
                    }
                }
                else if(paramType == ParamType.ObjectType)
                {
                    // Any value containing 'v' is treated as a predefined filter. Its first
                    // character is dropped, the rest is parsed case-insensitively as an
                    // MFPredefinedSearchFilterType name, and that filter's conditions are appended
                    // directly. Enum.Parse throws on an unknown name, and skip keeps the current
                    // condition from being added as well.
                    if (decodedValues.Contains("v"))
                    {
                        skip = true;
                        string criteriaName = decodedValues.Substring(1);
                        SearchCriteria searchCriteria = new SearchCriteria();
                        MFPredefinedSearchFilterType mfilterType = (MFPredefinedSearchFilterType)Enum.Parse(typeof(MFPredefinedSearchFilterType), criteriaName, true);
                        searchCriteria.PredefinedSearchFilter = mfilterType;
                        SearchConditions conds = searchCriteria.GetAsSearchConditions(false, false, false);
                        foreach (SearchCondition condition in conds)
                        {
                            searchConditions.Add(-1, condition);
                        }
                    }
                    else if(decodedValues == "0")
                    {
                        // A value of 0 is replaced by the fixed object type ID -102. Any other
                        // value must be an integer ID, or int.Parse throws.
                        searchCondition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID);
                        searchCondition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, -102);
                    }
                    else
                    {
                        searchCondition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID);
                        searchCondition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, int.Parse(decodedValues));
                    }
                }
                else if (paramType == ParamType.ObjectID)
                {
                    // Object ID equality on the integer value. Non-numeric text makes int.Parse
                    // throw.
                    searchCondition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectID);
                    searchCondition.TypedValue.SetValue(MFDataType.MFDatatypeInteger, int.Parse(decodedValues));
                }
                else if (paramType == ParamType.ExportedSearch)
                {
                    // The value is an exported search string whose conditions are appended as a
                    // block, so the per-key condition is skipped.
                    skip = true;
                    searchConditions.AppendFromExportedSearchString(decodedValues);
                }

                // The deleted key only sets the flag, and its condition is written once after the
                // loop. After negation it must still be plain equality. "include" removes the
                // filter; otherwise bool.Parse accepts true or false in any case and throws on
                // other text.
                if (paramType == ParamType.Deleted)
                {
                    if (searchCondition.ConditionType != MFConditionType.MFConditionTypeEqual)
                    {
                        throw new ArgumentException("The deleted condition must use equality operator");
                    }
                    if (decodedValues == "include")
                    {
                        deleted = null;
                    }
                    else
                    {
                        deleted = bool.Parse(decodedValues);
                    }
                }
                else if(!skip)
                {
                    searchConditions.Add(-1, searchCondition);
                }
            }

            // Added after all query keys, so the deleted filter appears once no matter where 'd'
            // came. Null, from a view search or d=include, adds nothing.
            if (deleted != null)
            {
                searchCondition.ConditionType = MFConditionType.MFConditionTypeEqual;
                searchCondition.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, deleted.Value);
                searchCondition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted);
                searchConditions.Add(-1, searchCondition);
            }

            return searchConditions;
        }

        /// <summary>
        /// Takes a valuelist and external ID and retrieves the internal ID of the item.
        /// </summary>
        /// <param name="externalId">The item's external ID.</param>
        /// <param name="valueListId">The item's valuelist.</param>
        /// <returns></returns>
        private int ExternalIdToInternal(String externalId, int valueListId)
        {
            // Finds the item by text equality on the value list items' external ID property,
            // without refreshing external data.
            SearchCondition search = new SearchCondition();
            SearchConditions searchConditions = new SearchConditions();
            /**
             * The external ID could't be encoded like others because WebArchitect reserves the 'e' prefix for the external IDs.
             * Therefore, we have to set the external id here.
             */
            search.TypedValue.SetValue(MFDataType.MFDatatypeText, externalId);
            search.ConditionType = MFConditionType.MFConditionTypeEqual;
            search.Expression.SetValueListItemExpression(MFValueListItemPropertyDef.MFValueListItemPropertyDefExternalID);
            searchConditions.Add(-1, search);
            ValueListItemSearchResults items = LogicContext.Vault.ValueListItemOperations.SearchForValueListItems(valueListId, searchConditions, false, MFExternalDBRefreshType.MFExternalDBRefreshTypeNone);
            // No match throws NotFoundException, which fails the whole search request. With
            // several matches, only the item at index 1 of the results is used.
            if (items.Count == 0)
            {
                throw new NotFoundException(String.Format("Item with external ID '{0}' not found.", externalId));
            }
            return items[1].ID;
        }


        /// <summary>
        /// Get the SearchInfos (query saved searches).
        /// </summary>
        /// <returns>A list availabe SearchInfos.</returns>
        [RestMethod("/views/searchstate")]
        public object GetSearchState()
        {
            // Returns the saved search states as SearchInfo reads them, with no filtering here.
            return SearchInfo.UnserializeSearchInfos(LogicContext);
        }


        /// <summary>
        /// Store search info (save searches).
        /// </summary>
        /// <returns>True when the search info was stored.</returns>
        [RestMethod("/views/savesearchstate", CaseSensitiveParameters = true, Method = "PUT")]
        public PrimitiveType<bool> SaveSearchState(SearchInfo searchInfo)
        {
            // Returns true whenever serialization does not throw.
            SearchInfo.SerializeSearchInfos(LogicContext, searchInfo);
            return true;
        }

        /// <summary>
        /// Maps each condition type to its opposite and back. The static constructor fills it, and
        /// ParseSearchConditions and GetOperator read it.
        /// </summary>
        static Dictionary<MFConditionType, MFConditionType> negatedOperators = new Dictionary<MFConditionType, MFConditionType>();

        /// <summary>
        /// Parses key with operatorParser and applies any '!' negations to the resulting condition,
        /// and key is replaced by the unparsed rest. Unlike ParseSearchConditions, options start
        /// empty, so "negated" may be missing, and parser exceptions are not caught.
        /// </summary>
        public MFConditionType GetOperator(ref String key)
        {
            Dictionary<String, object> options = new Dictionary<string, object>();
            /**
             * For now, we don't need the key after the operators are found, but this helps when recursion is 
             * applied on queries.
             * For example, ?Name_or_Title<=^^test would have a key returned of "test".
             */
            key = operatorParser.Parse(key, options);
            MFConditionType conditionType = (MFConditionType)options["condition"];
            if (options.ContainsKey("negated"))
            {
                int numRounds = (int)options["negated"];
                while (numRounds > 0)
                {
                    conditionType = negatedOperators[conditionType];
                    numRounds -= 1;
                }
            }
            return conditionType;
        }

        /**
         * Add SearchCondition as a Restview
         */
        [RestMethod("/views", Method = "PUT", CaseSensitiveParameters = true)]
        public View AddView(View searchView)
        {
            CyviRelAPI.View view = new CyviRelAPI.View();
            CyviRelAPI.View addedView = null;
            string PerformSearchPath = searchView.SearchIn;
            // View names are compared case-insensitively and culture-invariantly, against
            // top-level views only. A clash returns null and adds nothing.
            CyviRelAPI.Views availableViews = LogicContext.Vault.ViewOperations.GetViews(MFViewCategory.MFViewCategoryNormal, true);
            foreach (CyviRelAPI.View currentView in availableViews)
            {
                if (String.Compare(searchView.Name, currentView.Name, true, CultureInfo.InvariantCulture) == 0 && !currentView.HasParent)
                {
                    return null;
                }
            }
          
            /*
             * Obtain the searchConditions from the QueryString and add the
             * SerachConditions to the view
             */
            SearchConditions searchConditions = ParseSearchConditions(false);
            // Conditions come from the query string plus, when SearchIn ends at a view, that
            // view's own conditions.
            view.SearchConditions = getAllSearchConditions(PerformSearchPath, searchConditions);
            view.Name = searchView.Name;
            // Stored as a filter view, with Common taken straight from the request.
            view.ViewType = MFViewType.MFViewTypeFilter;
            view.Common = searchView.Common;
            try
            {
                addedView = LogicContext.Vault.ViewOperations.AddView(view);
            }
            catch (Exception)
            {
                throw;
            }

            return new View(addedView);
        }

        /**
         * Remove or delete a view
         */
        [RestMethod("/views/(:viewID)", Method = "DELETE")]
        public void RemoveView(String viewID)
        {
            try
            {
                // The ID must be numeric, or Convert.ToInt32 throws FormatException. Vault errors
                // are rethrown unchanged.
                LogicContext.Vault.ViewOperations.RemoveView(Convert.ToInt32(viewID));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /**
         * Update the SearchCondition of a view.
         */
        [RestMethod("/views/updateview", Method = "PUT")]
        public View UpdateView(View newUpdatedView)
        {
            // Conditions are parsed before the view lookup, so a malformed query fails even when
            // no view matches.
            SearchConditions searchConditions = ParseSearchConditions(false);
            CyviRelAPI.Views availableViews = LogicContext.Vault.ViewOperations.GetViews(MFViewCategory.MFViewCategoryNormal, true);
            CyviRelAPI.View updatedView = null;
            string searchInPath = newUpdatedView.SearchIn;
            foreach (CyviRelAPI.View currentView in availableViews)
            {
                // Updates the first top-level view whose name matches case-insensitively,
                // replacing all its conditions and its Common flag. Returns null when no view
                // matches.
                if ((String.Compare(newUpdatedView.Name, currentView.Name, true, CultureInfo.InvariantCulture) == 0) && !currentView.HasParent)
                {
                    currentView.SearchConditions = getAllSearchConditions(searchInPath, searchConditions);
                    currentView.Common = newUpdatedView.Common;
                    updatedView = LogicContext.Vault.ViewOperations.UpdateView(currentView);
                    return new View(updatedView);
                }
            }
            return null;
        }

        /**
         * Helper method
         * To add the search conditions of all folders selected to search a view
         * and also search condition of the view
         */
        private SearchConditions getAllSearchConditions(string viewPath, SearchConditions currentSearchConditions)
        {
            // Splits the path on '/', 'V' and 'L' and takes the last piece as a view ID. That
            // view's conditions are appended only when the last 'V' comes after the last 'L':
            // "/V12" appends view 12's conditions, "V12L3" throws, and a path with no 'V' is
            // returned unchanged. The markers are case-sensitive.
            char[] viewPathDelimiters = new char[] { '/', 'V', 'L' };
            string[] allFolders = viewPath.Split(viewPathDelimiters);
            int n = allFolders.Length - 1;
            string viewIDPath = allFolders[n];
            SearchConditions currentViewSC = new SearchConditions();
            int lastViewPathIndex = viewPath.LastIndexOf('V');
            int lastValueListPathIndex = viewPath.LastIndexOf('L');
            if (viewPath.Contains('V') && lastValueListPathIndex < lastViewPathIndex)
            {
                // An empty last piece, as in "/V12/", leaves the conditions empty and so throws
                // below. A non-numeric piece makes Convert.ToInt32 throw.
                if (!viewIDPath.Equals(""))
                {
                    CyviRelAPI.View currentView = LogicContext.Vault.ViewOperations.GetView(Convert.ToInt32(viewIDPath));
                    currentViewSC = currentView.SearchConditions;
                }
                // A view with no conditions is rejected for search within a folder.
                if (currentViewSC.Count != 0)
                {
                    foreach (SearchCondition sc in currentViewSC)
                    {
                        currentSearchConditions.Add(-1, sc);
                    }
                }
                else
                {
                    throw new Exception("Search within this folder condition is not supported for this folder");
                }
            }
            if (viewPath.Contains('V') && lastValueListPathIndex > lastViewPathIndex)
            {
                throw new Exception("Search within this folder condition is not supported for this folder");
            }
            // Returns the same collection that was passed in, now extended.
            return currentSearchConditions;
        }

        /// <summary>
        /// Loads each exported object version with its properties, one vault call per object. It
        /// then replaces the response with a CSV download made of a separator hint line, the header
        /// row, one row per object and a closing message.
        /// </summary>
        private void constructExportData(IEnumerable<ObjVer> objVers, IEnumerable<string> propertyNames, List<int> propertyIds, string timezoneOffset, bool haveMoreResults)
        {
            List<ObjectVersionAndProperties> objectVersionAndPropertiesList = new List<ObjectVersionAndProperties>();
            LocalizedResources resources = I18n.GetTranslations();
            string fileName = resources.GetString("ExportToFile.Name");
            foreach (ObjVer objVer in objVers)
            {
                CyviRelAPI.ObjVer objVerExport = objVer.toMFType();
                ObjectVersionAndProperties results = new ObjectVersionAndProperties(LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(objVerExport, false));
                objectVersionAndPropertiesList.Add(results);
            }

            // Clearing first discards anything already buffered, so the CSV makes up the whole
            // response body.
            HttpContext.Response.Clear();
            HttpContext.Response.ClearHeaders();
            HttpContext.Response.ContentType = "text/csv";
            HttpContext.Response.Charset = "utf-8";
            CultureInfo settingsCulture = CultureInfo.InvariantCulture;
            int tempTimezoneOffset;
            // The time in the file name is UTC, shifted by timeZoneOffset minutes when that parses
            // as an integer; 120 moves it two hours ahead. It is formatted with the invariant
            // culture on a 12-hour clock with AM/PM.
            DateTime time = DateTime.UtcNow;
            if(!string.IsNullOrEmpty(timezoneOffset) && Int32.TryParse(timezoneOffset, out tempTimezoneOffset))
            {
                time = time.AddMinutes(tempTimezoneOffset);
            }
            fileName = string.Format("{0} ({1}).csv", fileName, time.ToString("yyyy/MM/dd hh:mm tt", settingsCulture));
            // The name is encoded before it goes into the quoted Content-Disposition filename.
            fileName = Helper.EncodeDocumentFileName(fileName);
            HttpContext.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");
            StringBuilder exportDataBuilder = new StringBuilder();
            try
            {
                // this is done to specify excel as a Seperator to the CSV file
                HttpContext.Response.Write("sep=,");
                HttpContext.Response.Write(Environment.NewLine);

                // Header row from the property names. The data rows follow in the order of
                // propertyIds.
                constructExportRow(propertyNames, exportDataBuilder);

                exportObjectsData(objectVersionAndPropertiesList, propertyIds, exportDataBuilder);
                // The success text receives the number of exported objects in its placeholder. A
                // truncation note is appended when the search reported more results.
                string successMessage = String.Format(resources.GetString("ExportToFile.SuccessMessage"), objectVersionAndPropertiesList.Count());
                if (haveMoreResults)
                {
                    successMessage = successMessage + " " + resources.GetString("ExportToFile.ResultsExceedsMessage");
                }
                addIndicationMessage(successMessage);
            }
            finally
            {
                // Flush and Close run even when building a row throws, so whatever was written is
                // sent and the response is ended.
                HttpContext.Response.Flush();
                HttpContext.Response.Close();
            }
        }

        private void addIndicationMessage(String indicationMessage)
        {
            // Quotes the message CSV-style when it contains a quote or comma, doubling inner
            // quotes: Done, 3 rows becomes "Done, 3 rows". The leading newline leaves a blank line
            // after the last data row.
            if (indicationMessage.IndexOfAny(new char[] { '"', ',' }) != -1)
            {
                indicationMessage = "\"" + indicationMessage.Replace("\"", "\"\"") + "\"";
            }
            HttpContext.Response.Write(Environment.NewLine);
            HttpContext.Response.Write(indicationMessage);
            HttpContext.Response.Write(Environment.NewLine);
        }

        private void constructExportRow(IEnumerable<string> values, StringBuilder exportDataBuilder)
        {
            foreach (String value in values)
            {

                // Fields with a quote or comma are quoted, with inner quotes doubled, and every
                // field gets a trailing comma.
                if (value.IndexOfAny(new char[] { '"', ',' }) != -1)
                {
                    exportDataBuilder.AppendFormat("\"{0}\"", value.Replace("\"", "\"\""));
                }
                else
                {
                    exportDataBuilder.Append(value);
                }
                exportDataBuilder.Append(',');
            }
            // TrimEnd strips all trailing commas, so it removes only the final separator as long
            // as the last field is not empty. Data rows write at least a space for a missing
            // value. The builder is then cleared for the next row.
            HttpContext.Response.Write(exportDataBuilder.ToString().TrimEnd(new char[] { ',' }));
            HttpContext.Response.Write(Environment.NewLine);
            exportDataBuilder.Clear();
        }

        /// <summary>
        /// Builds one CSV row per object, with one cell per entry in propertyIds. Non-negative IDs
        /// are looked up among the object's properties, and negative ones select built-in object
        /// version fields.
        /// </summary>
        private void exportObjectsData(IEnumerable<ObjectVersionAndProperties> objectVersionsAndPropertiesList, List<int> propertyIds, StringBuilder exportDataBuilder)
        {
            // strVal keeps its value between cells, so each cell relies on addedValue to tell
            // whether it was set for that cell.
            string strVal = String.Empty;
            foreach (ObjectVersionAndProperties objectVersionsAndProperties in objectVersionsAndPropertiesList)
            {
                List<String> rawValues = new List<string>();
                
                foreach(int propertyId in propertyIds)
                {
                    bool addedValue = false;
                    if(propertyId >= 0)
                    {
                        foreach (PropertyValue property in objectVersionsAndProperties.Properties)
                        {
                            // The first matching property wins. Timestamps are parsed from their
                            // display text and shown in the server's local time; other types use
                            // the display value as is.
                            if (property.PropertyDef == propertyId)
                            {
                                strVal = property.TypedValue.DataType == MFDataType.MFDatatypeTimestamp ? Convert.ToString(Convert.ToDateTime(property.TypedValue.DisplayValue).ToLocalTime()) : property.TypedValue.DisplayValue;
                                addedValue = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // -9999 adds no cell at all, not even a placeholder.
                        if (propertyId == -9999)
                        {
                            continue;
                        }
                        // -1 gives the title, and -19 and -2 give the object type name, or an
                        // empty value when the lookup throws. -3 gives the file size, -5 the
                        // checked-out user and -6 the checkout time only while the object is
                        // checked out. -7 gives the display ID, -8 the version number, and -13 and
                        // -14 the created and modified times in server local time. Any other
                        // negative ID leaves a placeholder.
                        switch (propertyId)
                        {
                            case -1:
                                strVal = objectVersionsAndProperties.ObjectVersion.Title;
                                addedValue = true;
                                break;
                            case -19:
                            case -2:
                                try
                                {
                                    ObjType objObjType = new ObjType(LogicContext.Vault.ObjectTypeOperations.GetObjectType(objectVersionsAndProperties.ObjectVersion.ObjVer.Type));
                                    strVal = objObjType.Name;
                                }
                                catch (Exception)
                                {
                                    strVal = "";
                                }
                                addedValue = true;
                                break;
                            case -3:
                                // Only single-file objects report a size, taken from their first
                                // file; others get an empty cell.
                                strVal = objectVersionsAndProperties.ObjectVersion.SingleFile ? Convert.ToString(objectVersionsAndProperties.ObjectVersion.Files[0].Size) : "";
                                addedValue = true;
                                break;
                            case -5:
                                strVal = Convert.ToString(objectVersionsAndProperties.ObjectVersion.CheckedOutToUserName);
                                addedValue = true;
                                break;
                            case -6:
                                strVal = objectVersionsAndProperties.ObjectVersion.ObjectCheckedOut ? Convert.ToString(objectVersionsAndProperties.ObjectVersion.CheckedOutAtUtc.ToLocalTime()) : "";
                                addedValue = true;
                                break;
                            case -7:
                                strVal = Convert.ToString(objectVersionsAndProperties.ObjectVersion.DisplayID);
                                addedValue = true;
                                break;
                            case -8:
                                strVal = Convert.ToString(objectVersionsAndProperties.ObjectVersion.ObjVer.Version);
                                addedValue = true;
                                break;
                            case -13:
                                strVal = Convert.ToString(objectVersionsAndProperties.ObjectVersion.CreatedUtc.ToLocalTime());
                                addedValue = true;
                                break;
                            case -14:
                                strVal = Convert.ToString(objectVersionsAndProperties.ObjectVersion.LastModifiedUtc.ToLocalTime());
                                addedValue = true;
                                break;
                            default :
                                break;
                        }
                    }
                    // Missing properties, unknown IDs and null values become a single space. This
                    // keeps a cell in place and protects trailing empty cells from the comma trim.
                    if (addedValue && strVal != null)
                    {
                        rawValues.Add(strVal);
                    }
                    else
                    {
                        rawValues.Add(" ");
                    }
                }
                constructExportRow(rawValues.ToArray(), exportDataBuilder);
            }
        }
	}
}
