/*
 * Serves REST endpoints for browsing vault views and folders and for reading and storing per-user
 * view settings. Folder paths in URLs are turned into FolderDefs by FolderDefConverter and listed
 * through the session vault in LogicContext. The listing is wrapped in FolderContentItems together
 * with view parameters, a stored view mode and a folder UI state. Listings are built in two
 * places, GetViewItems and the helper getFolderContentItems; the favorites and recently-accessed
 * endpoints use the helper with the fixed paths "V15" and "V14". Registry-backed settings are read
 * and written under either LogicContext.VaultUserRegistryLock or the session's "RegistryLock"
 * object, depending on the method. Other methods create or reset folder UI state through
 * FolderUIStateProvider.
 */
namespace PRIVITOR.RestHandlers
{
    using System;
    using System.Collections.Generic;
    using CyviRelAPI;
    using MivaLia;
    using System.IO;
    using System.Text;
    using CyviRel.Web.Service;
    using CyviRel.Web.Service.Structs.Input;
    using PRIVITOR.Utils;

    /// <summary>
    /// Handles Views(VaultView) based requests.
    /// </summary>
    public class ViewHandler : RestHandler
    {
        #region Methods
        /// <summary>
        /// Gets the name and GUID of the currently logged in vault.
        /// </summary>
        /// <returns> Returns the vault information.</returns>
        [RestMethod("/views/baseroot", CaseSensitiveParameters = true)]
        public object GetBaseRootItem()
        {            
            // Built fresh from the session vault on each call; nothing is cached.
            return new CyviRel.Web.Service.Structs.Vault
                                    { 
                                        Name = LogicContext.Vault.Name,
                                        GUID = LogicContext.Vault.GetGUID()
                                    };
        }

        /// <summary>
        /// Gets the hierarchy of the given view up to its topmost parent.
        /// </summary>
        /// <param name="viewID"> ID of the view.</param>
        /// <returns>Returns the IDs of the view and its parents as a delimited path.</returns>
        [RestMethod("/views/(*viewID)/getviewhierarchy", CaseSensitiveParameters = true)]
        public CyviRel.Web.Service.Structs.PrimitiveType<string> GetViewHierarchy(string viewID)
        {
            // Walks from the given view up through each parent, so the output lists the child
            // first and the topmost view last.
            StringBuilder viewLabel = new StringBuilder();
            // Convert.ToInt32 throws FormatException for a non-numeric viewID, and
            // OverflowException for one outside the int range.
            View view = LogicContext.Vault.ViewOperations.GetView(Convert.ToInt32(viewID));
            viewLabel.Append("/V" + view.ID);
            while (view.HasParent)
            {
                view = LogicContext.Vault.ViewOperations.GetView(view.Parent);
                viewLabel.Append("/V" + view.ID);
            }
            // Drops the leading slash. For view 12 whose parent is 5, which has no parent,
            // "/V12/V5" becomes "V12/V5".
            return viewLabel.ToString().Remove(0, 1);
        }

        /// <summary>
        /// Gets the FolderContents for the given path.
        /// For example /views/Name_or_title/items.
        /// </summary>
        /// <param name="path">The path that defines the view and folders, etc. that
        /// define which FolderContents are returned</param>
        /// <returns>FolderContents as RESTResponseResults.</returns>
        [RestMethod("/views/(path)/folders", CaseSensitiveParameters = true, Deprecated = true)]
        [RestMethod("/views/(path)/items", CaseSensitiveParameters = true)]
        public CyviRel.Web.Service.Structs.FolderContentItems GetViewItems(string path)
        {
            // The folder definitions are built from the path before the slash is added below, so
            // they see the raw route value.
            var folderDefs = FolderDefConverter.ToFolderDefs(path);
            var currentUserID = LogicContext.Vault.CurrentLoggedInUserID;
            // An empty path is the home view, and it gets a special-location FolderInfo instead of
            // a path-based one.
            bool isRootFolder = path.Length == 0 ? true : false;

            // Every later comparison and session lookup uses the slash-prefixed form; for example
            // "V14" becomes "/V14".
            path = "/" + path;

            bool isMobileWithNoChange = false;
            FolderContentItems items = null;

            if (!LogicContext.Options.IsMobileApp)
            {
               items = LogicContext.Vault.ViewOperations.GetFolderContents(folderDefs);
            }
            else
            {
                // In the mobile app, any non-null session entry for this path skips the server
                // query. The response is then built with null items and the no-change flag set.
                object ignore = LogicContext.SessionMaintainer[path];
                if (ignore == null)
                {
                    items = LogicContext.Vault.ViewOperations.GetFolderContents(folderDefs);
                    isMobileWithNoChange = false;
                }
                else
                {
                    items = null;
                    isMobileWithNoChange = true;
                }
            }

            CyviRel.Web.Service.Structs.Input.FolderInfo folderInfo;

            if(!isRootFolder)
                folderInfo = new CyviRel.Web.Service.Structs.Input.FolderInfo(path,false);
            else
                folderInfo = new CyviRel.Web.Service.Structs.Input.FolderInfo(MFFolderUIStateLocationType.MFFolderUIStateLocationTypeHomeView);

            // The UI state is always fetched with false as the second argument, the same value
            // GetProgramUIStateForFolder passes.
            CyviRel.Web.Service.Structs.FolderUIState folderUIState = new CyviRel.Web.Service.Structs.FolderUIState(PRIVITOR.Utils.FolderUIStateProvider.GetUIState(folderInfo, false, LogicContext));

            #region look for groupInfo and view mode of the view
            //check for grouping for this folder.
            string currentDirectory;
            ExpressionEx viewDefinationExpression;
            string groupingInformation = string.Empty;

            // Derives the directory key, the view's filter expression and its grouping text from
            // the folder definitions; the directory key is then used to look up the stored view
            // mode.
            FolderDefConverter.ExtractViewParametersFromFolderPath(LogicContext, folderDefs, out currentDirectory, out viewDefinationExpression, out groupingInformation);

            CyviRel.Web.Service.Structs.ViewModeInfo vieModeInfo;

            // The view mode is read from per-user storage under the shared registry lock, so a
            // concurrent PutViewMode cannot interleave with it.
            lock(LogicContext.VaultUserRegistryLock)
            {
                vieModeInfo = CyviRel.Web.Service.Structs.ViewModeInfo.UnserializeViewMode(LogicContext, currentDirectory);
            }
            #endregion

            // Defaults when the query string leaves them out are limit 200, currentPageNumber 0
            // and maximumRows 0. Parser.ParseInteger receives the parameter name along with its
            // text.
            int queryLimit = Parser.ParseInteger(GetParameter("limit", "200"), "limit");
            int currentPageNumber = Parser.ParseInteger(GetParameter("currentPageNumber", "0"), "currentPageNumber");
            int maximumRows = Parser.ParseInteger(GetParameter("maximumRows", "0"), "maximumRows");

            // The "/V14" listing and the mobile no-change case use the constructor that takes page
            // number and row count. Every other path uses the constructor that takes queryLimit.
            if (path == "/V14" || isMobileWithNoChange)
            {
                return new CyviRel.Web.Service.Structs.FolderContentItems ( LogicContext,
                                                                           items,
                                                                           viewDefinationExpression,
                                                                           path,
                                                                           currentDirectory,
                                                                           groupingInformation,
                                                                           currentPageNumber,
                                                                           maximumRows,
                                                                           vieModeInfo,
                                                                           isMobileWithNoChange,folderUIState
                                                                           );
            }
            else
            {
                return new CyviRel.Web.Service.Structs.FolderContentItems( LogicContext,
                                                                          items,
                                                                          viewDefinationExpression,
                                                                          path,
                                                                          currentDirectory,
                                                                          vieModeInfo,
                                                                          queryLimit,
                                                                          groupingInformation,folderUIState);
            }
        }

        /// <summary>
        /// Gets the FolderContents Count (e.g. Items[].Length) for the given path
        /// For example /views/Name_or_title/items
        /// </summary>
        /// <param name="path">The path that defines the view and folders, etc.
        /// that are essentially a FolderDef</param>
        /// <returns>The total count of FolderContents.</returns>
        [RestMethod("/views/(path)/items/count", CaseSensitiveParameters = true)]
        public CyviRel.Web.Service.Structs.PrimitiveType<int> GetViewItemsCount(string path)
        {
            // Counts the folder's items as the listing shows them (hidden views left out), but
            // without the listing's limit, so the count is the true total.
            var items = LogicContext.Vault.ViewOperations.GetFolderContents(FolderDefConverter.ToFolderDefs(path));
            // int.MaxValue as the limit lets ParseCollection keep every item, so Length is the
            // full count; the int converts to PrimitiveType<int> on return.
            return CyviRel.Web.Service.Structs.FolderContentItem.ParseCollection(items, null, int.MaxValue).Length;
        }
        #endregion
        #region levelDefinition

        /// <summary>
        /// Returns the grouping text that ExtractViewParametersFromFolderPath derives for the path,
        /// converted from string to PrimitiveType&lt;string&gt; on return.
        /// </summary>
        [RestMethod("/views/(path)/levelDefinition")]
        public CyviRel.Web.Service.Structs.PrimitiveType<string> GetLevelDefinition(string path)
        {
            // Uses the session's "RegistryLock" object, not VaultUserRegistryLock, around the
            // extraction.
            lock (LogicContext.Session["RegistryLock"])
            {
                var folderDefs = FolderDefConverter.ToFolderDefs(path);
                string currentDirectory;
                ExpressionEx viewDefinationExpression;
                string groupingInformation = string.Empty;
                FolderDefConverter.ExtractViewParametersFromFolderPath(LogicContext, folderDefs, out currentDirectory, out viewDefinationExpression, out groupingInformation);
                return groupingInformation;
            }
        }

        #endregion	
	//?viewmode={viewmode}
        [RestMethod("/viewsettings/(path)/viewmode", CaseSensitiveParameters = true, Method = "PUT")]
        public void PutViewMode(string viewSettingsID,int viewMode)
        {
            var currentUserID = LogicContext.Vault.CurrentLoggedInUserID;


            // Writes hold the same lock that GetViewItems holds while reading the view mode, so a
            // read never overlaps a write.
            lock (LogicContext.VaultUserRegistryLock)
            {
                CyviRel.Web.Service.Structs.ViewModeInfo.SerializeViewMode(LogicContext, viewSettingsID, viewMode);
            }
        }

        #region previwEnabled
        [RestMethod("/viewsettings/(path)/previewenabled", CaseSensitiveParameters = true, Method = "PUT")]
        public void PutPreviewEnabled(string viewSettingsID, int previewEnabled)
        {
            var currentUserID = LogicContext.Vault.CurrentLoggedInUserID;

            lock (LogicContext.VaultUserRegistryLock)
            {
                CyviRel.Web.Service.Structs.ViewModeInfo.SerializePreviewEnabled(LogicContext, viewSettingsID, previewEnabled);
            }
        }

        #endregion

        #region metadataRightPane
        [RestMethod("/viewsettings/(path)/metadataRightPane", CaseSensitiveParameters = true, Method = "PUT")]
        public void MetadataRightPane(string viewSettingsID, int metadataRightPane)
        {
            var currentUserID = LogicContext.Vault.CurrentLoggedInUserID;

            lock (LogicContext.VaultUserRegistryLock)
            {
                CyviRel.Web.Service.Structs.ViewModeInfo.SerializeMetadataAtRightPane(LogicContext, viewSettingsID, metadataRightPane);
            }
        }
        #endregion

        /// <summary>
        /// Stores the grouping settings for one settings key, under the same registry lock as the
        /// view-mode writes.
        /// </summary>
        [RestMethod("/viewsettings/(*viewSettingsID)/groupinfo", CaseSensitiveParameters = true, Method = "PUT")]
        public void PutGroupInfo(string groupInfoSettingsID, CyviRel.Web.Service.Structs.GroupingInfo groupInfo)
        {
            var currentUserID = LogicContext.Vault.CurrentLoggedInUserID;

            lock (LogicContext.VaultUserRegistryLock)
            {
                CyviRel.Web.Service.Structs.ViewModeInfo.SerializeGroupInfo(LogicContext, groupInfoSettingsID, groupInfo);
            }
        }



        /// <summary>
        /// Reads the stored go-to items while holding the session's "RegistryLock" object.
        /// </summary>
        [RestMethod("/views/taskpanegotoitems", CaseSensitiveParameters = true)]
        public CyviRel.Web.Service.Structs.TaskPaneGoToItem[] GetTaskPaneGoToItems()
        {
            lock (LogicContext.Session["RegistryLock"])
            {
                return CyviRel.Web.Service.Structs.TaskPaneGoToItem.UnseserializeItems(LogicContext);
            }
        }

        /// <summary>
        /// Same route as the GET above, but over PUT: it takes a GUID in the body and builds the
        /// go-to items from it, without taking a lock.
        /// </summary>
        [RestMethod("/views/taskpanegotoitems", Method="PUT", CaseSensitiveParameters = true)]
        public CyviRel.Web.Service.Structs.TaskPaneGoToItem[] GetTaskPaneGoToItems(CyviRel.Web.Service.Structs.PrimitiveType<string> guid)
        {
            return CyviRel.Web.Service.Structs.TaskPaneGoToItem.GetGoToItems(LogicContext, guid.Value);
        }


        #region getactiveview

        [RestMethod("/views/getactiveview")]
        public object GetActiveView()
        {
            // Returns whatever UnserializeSearchInfos reads from the context; SaveSearchState
            // stores it.
            return CyviRel.Web.Service.Structs.View.UnserializeSearchInfos(LogicContext);
        }

        [RestMethod("/views/(id)/getview")]
        public CyviRel.Web.Service.Structs.View GetView(string viewID)
        {
            var view = LogicContext.Vault.ViewOperations.GetView(Convert.ToInt32(viewID));
            return new CyviRel.Web.Service.Structs.View(view);
        }

        /// <summary>
        /// Shared listing builder for the favorites and recently-accessed endpoints; it repeats
        /// GetViewItems' steps, all under the session "RegistryLock".
        /// </summary>
        protected CyviRel.Web.Service.Structs.FolderContentItems getFolderContentItems(string path)
        {
            lock (LogicContext.Session["RegistryLock"])
            {
                var folderDefs = FolderDefConverter.ToFolderDefs(path);

                int queryLimit = Parser.ParseInteger(GetParameter("limit", "200"), "limit");
                int currentPageNumber = Parser.ParseInteger(GetParameter("currentPageNumber", "0"), "currentPageNumber");
                // Unlike GetViewItems, maximumRows defaults to the limit; with no query parameters
                // both are 200.
                int maximumRows = Parser.ParseInteger(GetParameter("maximumRows", queryLimit.ToString()), "maximumRows");

                CyviRel.Web.Service.Structs.FolderUIState folderUIState;

                string currentDirectory;
                ExpressionEx viewDefinationExpression;
                string groupingInformation = string.Empty;
                FolderDefConverter.ExtractViewParametersFromFolderPath(LogicContext, folderDefs, out currentDirectory, out viewDefinationExpression, out groupingInformation);
                // The view mode is read here under the session "RegistryLock", not
                // VaultUserRegistryLock.
                CyviRel.Web.Service.Structs.ViewModeInfo vieModeInfo = CyviRel.Web.Service.Structs.ViewModeInfo.UnserializeViewMode(LogicContext, currentDirectory);
                path = "/" + path;
                bool isMobileWithNoChange = false;
                FolderContentItems items = null;
                // Always treated as a path-based folder; the empty-path home case handled in
                // GetViewItems has no branch here.
                CyviRel.Web.Service.Structs.Input.FolderInfo folderInfo = new CyviRel.Web.Service.Structs.Input.FolderInfo(path,false);
                folderUIState = new CyviRel.Web.Service.Structs.FolderUIState(PRIVITOR.Utils.FolderUIStateProvider.GetUIState(folderInfo, false, LogicContext));

                if (!LogicContext.Options.IsMobileApp)
                {
                     items = LogicContext.Vault.ViewOperations.GetFolderContents(folderDefs);
                }
                else
                {
                    object ignore = LogicContext.SessionMaintainer[path];
                    if (ignore == null)
                    {
                        items = LogicContext.Vault.ViewOperations.GetFolderContents(folderDefs);
                        isMobileWithNoChange = false;
                    }
                    else
                    {
                        items = null;
                        isMobileWithNoChange = true;
                    }
                }
                // Called with "V14" this matches, so the recently-accessed listing is paged by
                // currentPageNumber and maximumRows.
                if (path == "/V14" || isMobileWithNoChange)
                {
                    return new CyviRel.Web.Service.Structs.FolderContentItems
                        (LogicContext,
                         items,
                         viewDefinationExpression,
                         path,
                         currentDirectory,
                         groupingInformation,
                         currentPageNumber,
                         maximumRows,
                         vieModeInfo,
                         isMobileWithNoChange,folderUIState
                        );
                }
                else
                {
                    return new CyviRel.Web.Service.Structs.FolderContentItems
                        (LogicContext,
                         items,
                         viewDefinationExpression,
                         path,
                         currentDirectory,
                         vieModeInfo,
                         queryLimit,
                         groupingInformation,folderUIState);
                }
            }
        }		
        #endregion

        #region recentlyaccessedbyme and favourites
        /// <summary>
        /// Gets the favorites.	
        /// </summary>	
        /// <returns>Returns the favorites.</returns>	
        [RestMethod("/favorites", Method = "GET")]	
        public CyviRel.Web.Service.Structs.ObjectVersion[] GetFavorites()
        {

            List<CyviRel.Web.Service.Structs.ObjectVersion> ret = new List<CyviRel.Web.Service.Structs.ObjectVersion>();


            // Lists path "V15" and returns only the ObjectVersion of each item, in listing order.
            CyviRel.Web.Service.Structs.FolderContentItems folderContents = getFolderContentItems("V15");
            int itemCount = folderContents.Items.Length;
            for (int i = 0; i < itemCount; ++i)
            {
                CyviRel.Web.Service.Structs.ObjectVersion objVerInfo = folderContents.Items[i].ObjectVersion;
                ret.Add( objVerInfo );
            }


            return ret.ToArray();
        }	
        /// <summary>
        /// Adds an item to favorites.
        /// </summary>
        /// <param name="objectID">ObjID structure.
        /// Should have objid and the type id information.</param>
        /// <returns>Returns the added object version.</returns>
        [RestMethod("/favorites", Method = "POST")]	
            public CyviRel.Web.Service.Structs.ExtendedObjectVersion AddToFavourites(CyviRel.Web.Service.Structs.ObjID objectID)
        {	
            // "latest" makes the helper build an ObjVer whose ObjID is then used; the version part
            // is not used further.
            ObjVer objVer = Parser.GetObjVer(objectID.Type.ToString(),objectID.ID.ToString(),"latest");

            // The "include" query parameter (default empty) chooses which extra parts are filled
            // in from the server.
            return CyviRel.Web.Service.Structs.ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer( LogicContext.Vault.ObjectOperations.AddFavorite(objVer.ObjID),GetParameter("include", ""),LogicContext);
		}
        /// <summary>
        /// Deletes an object from favorites.
        /// </summary>
        /// <param name="typeID">Type of object to be deleted.</param>
        /// <param name="objectID">ID of the object to be deleted.</param>
        [RestMethod("/favorites/(type)/(objectid)", Method = "DELETE")]	
        public void DeleteFavorites(string typeID, string objectID)
        {
            ObjVer objVer = Parser.GetObjVer(typeID, objectID, "latest");

            // Only the object identity is needed for removal, so the "latest" version is used just
            // to build the ObjID.
            LogicContext.Vault.ObjectOperations.RemoveFavorite(objVer.ObjID);
        }	
        /// <summary>
        /// Gets metadata from favorites.
        /// </summary>
        /// <param name="typeID">Type ID for the object.</param>
        /// <param name="objectID">ID of the object to get the data from.</param>
        /// <returns>Returns the object version.</returns>
        [RestMethod("/favorites/(type)/(objectid)", Method = "GET")]		
        public CyviRel.Web.Service.Structs.ObjectVersion GetFromFavorites(string typeID, string objectID)
        {
            ObjVer objVer = Parser.GetObjVer(typeID, objectID, "latest");
            // Reads the latest version's info; the two flags are passed to GetObjectInfo as given.
            return new CyviRel.Web.Service.Structs.ObjectVersion( LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true, false));
        }	
        /// <summary>
        ///  Gets recently accessed by me.
        /// </summary>		
        /// <returns>Returns recently accessed items.</returns>
        [RestMethod("/recentlyaccessedbyme", Method = "GET")]		
        public CyviRel.Web.Service.Structs.ObjectVersion[] GetReecentlyAccessed()
        {

            List<CyviRel.Web.Service.Structs.ObjectVersion> ret = new List<CyviRel.Web.Service.Structs.ObjectVersion>();

            // Path "V14" takes the paged branch in getFolderContentItems, so currentPageNumber and
            // maximumRows (default 200) shape this list.
            CyviRel.Web.Service.Structs.FolderContentItems folderContents = getFolderContentItems("V14");
            int itemCount = folderContents.Items.Length;
            for (int i = 0; i < itemCount; ++i)
            {
                CyviRel.Web.Service.Structs.ObjectVersion objVerInfo = folderContents.Items[i].ObjectVersion;
                ret.Add(objVerInfo);
            }


            return ret.ToArray();
        }
        /// <summary>
        /// Notifies the server that the object was accessed.
        /// </summary>
        /// <param name="objectID">The accessed object.</param>
        /// <returns>Returns the accessed object version.</returns>
        [RestMethod("/recentlyaccessedbyme", Method = "POST")]		
        public CyviRel.Web.Service.Structs.ExtendedObjectVersion NotifyRecentaccess(CyviRel.Web.Service.Structs.ObjID objectID)
        {
            // Records an access on the server and returns the object version that comes back,
            // extended per the "include" parameter.
            return CyviRel.Web.Service.Structs.ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(LogicContext.Vault.ObjectOperations.NotifyObjectAccess(objectID.toMFType()), GetParameter("include", ""),LogicContext);
        }
        #endregion

        #region SaveActiveView
        [RestMethod("/views/saveactiveview", CaseSensitiveParameters = true, Method = "PUT")]
        public CyviRel.Web.Service.Structs.PrimitiveType<bool> SaveSearchState(CyviRel.Web.Service.Structs.View viewInfo)
        {
            CyviRel.Web.Service.Structs.View.SerializeViewInfo(LogicContext, viewInfo);
            // Returns true whenever SerializeViewInfo returns; an exception from it propagates to
            // the caller.
            return true;
        }
        #endregion

        #region CheckPathExistence

        [RestMethod("/views/(*path)/checkpathexistence", CaseSensitiveParameters = true, Deprecated = true)]
        public CyviRel.Web.Service.Structs.PrimitiveType<bool> CheckPathExistence(string path)
        {
            // "root" stands for the top level and is mapped to an empty path before conversion.
            if (path == "root")
                path = "";

            CyviRelAPI.FolderDefs folderDefs = FolderDefConverter.ToFolderDefs(path);

            bool toRet=true;

            try
            {
                // Existence is tested by listing the folder; the items are discarded, and any
                // exception from the listing counts as not existing.
                FolderContentItems items = LogicContext.Vault.ViewOperations.GetFolderContents(folderDefs);
            }
            catch(Exception)
            {
                toRet = false;
            }

            return toRet;                  
        }
        #endregion CheckPathExistence

        [RestMethod("/views/checkviewexistence", Method = "PUT", CaseSensitiveParameters = true)]
        public CyviRel.Web.Service.Structs.PrimitiveType<bool> CheckViewExistence(CyviRel.Web.Service.Structs.VaultViewInfo vaultViewInfo)
        {
            View view = null;
            Vault vault = null;
            string guid = vaultViewInfo.VaultID;
            string viewID = vaultViewInfo.ViewID;
            bool useNewVaultConnection = false;
            try
            {
                // "current" selects the session vault. Any other value opens a separate vault
                // login that is closed in the finally block.
                if (guid == "current")
                {
                    guid = LogicContext.Vault.GetGUID();
                    vault = LogicContext.Vault;
                }
                else
                {
                    vault = LogicContext.Connection.GetVault(guid);
                    // Set only after GetVault returns, so a failed open never reaches LogOutSilent
                    // with a null vault.
                    useNewVaultConnection = true;
                }
                // Any failure, whether a bad GUID, a non-numeric view ID or a missing view, is
                // caught and leaves view null, so the result is false.
                view = vault.ViewOperations.GetView(Convert.ToInt32(viewID));
            }
            catch
            {
                view = null;
            }
            finally
            {
                if (useNewVaultConnection)
                    vault.LogOutSilent();
            }

            if (view != null)
                return true;
            else
                return false;
        }
        
        #region FolderUIState GET PUT

        [RestMethod("/views/commonuistate", Method = "PUT", CaseSensitiveParameters = true)]
        public CyviRel.Web.Service.Structs.FolderUIState GetCommonUIStateForFolder(CyviRel.Web.Service.Structs.Input.FolderInfo folderInfo)
        {
            // Passing true fetches the state GetCommonUIStateForFolder names common;
            // GetProgramUIStateForFolder passes false.
            CyviRelAPI.FolderUIState folderUIStateInfo = PRIVITOR.Utils.FolderUIStateProvider.GetUIState(folderInfo, true, LogicContext);
            return new CyviRel.Web.Service.Structs.FolderUIState(folderUIStateInfo);

        }

        [RestMethod("/views/programuistate", Method = "PUT", CaseSensitiveParameters = true)]
        public CyviRel.Web.Service.Structs.FolderUIState GetProgramUIStateForFolder(CyviRel.Web.Service.Structs.Input.FolderInfo folderInfo)
        {
            CyviRelAPI.FolderUIState folderUIStateInfo = PRIVITOR.Utils.FolderUIStateProvider.GetUIState(folderInfo, false, LogicContext);
            return new 	CyviRel.Web.Service.Structs.FolderUIState(folderUIStateInfo);
        }

        [RestMethod("/views/resettocommonuistate", Method = "PUT", CaseSensitiveParameters = true)]
        public CyviRel.Web.Service.Structs.FolderUIState ResetFolderUIStateToCommonDefault(CyviRel.Web.Service.Structs.Input.FolderInfo folderInfo)
        {
            // The two reset endpoints pass the same pair of flags in opposite order: (false, true)
            // here and (true, false) below.
            return PRIVITOR.Utils.FolderUIStateProvider.ResetFolderUIState(folderInfo, false, true, LogicContext);
        }

        [RestMethod("/views/resettoprogramuistate", Method = "PUT", CaseSensitiveParameters = true)]
        public CyviRel.Web.Service.Structs.FolderUIState ResetFolderUIStateToProgramDefault(CyviRel.Web.Service.Structs.Input.FolderInfo folderInfo)
        {
            return PRIVITOR.Utils.FolderUIStateProvider.ResetFolderUIState(folderInfo, true, false, LogicContext);            
        }

        [RestMethod("/views/saveuistate", Method = "PUT",CaseSensitiveParameters=true)]
        public CyviRel.Web.Service.Structs.FolderUIState SaveFolderUIState(CyviRel.Web.Service.Structs.Input.UIStateSaveInfo uiStateInfo)
        {
            // Reads the current state, applies the sent UI changes to it, then stores it either at
            // the special location or at the folder path.
            CyviRelAPI.FolderUIState folderUIStateInfo = PRIVITOR.Utils.FolderUIStateProvider.GetUIState(uiStateInfo.FolderInfo, true, LogicContext);
            PRIVITOR.Utils.FolderUIStateProvider.UpdateMFFolderUIState(folderUIStateInfo, uiStateInfo.UIState);
            if (uiStateInfo.FolderInfo.IsSpecialFolder)
            {
                LogicContext.Vault.ViewOperations.SaveFolderUIStateForSpecialLocation(uiStateInfo.SaveAsCommonSettings, uiStateInfo.ResetSettingsOfAllUsers, uiStateInfo.FolderInfo.LocationType, folderUIStateInfo);
            }
            else
            {
                // A non-special folder is addressed by its path converted to FolderDefs, and is
                // also given the object-folder flag.
                CyviRelAPI.FolderDefs foldDefs = FolderDefConverter.ToFolderDefs(uiStateInfo.FolderInfo.Path);
                LogicContext.Vault.ViewOperations.SaveFolderUIStateForFolder(uiStateInfo.SaveAsCommonSettings, uiStateInfo.ResetSettingsOfAllUsers, foldDefs, uiStateInfo.FolderInfo.IsObjectFolder, folderUIStateInfo);
            }
            // Reads the state again after saving, so the response shows what the server stored,
            // not just the sent values.
            folderUIStateInfo = PRIVITOR.Utils.FolderUIStateProvider.GetUIState(uiStateInfo.FolderInfo, true, LogicContext);
            return new CyviRel.Web.Service.Structs.FolderUIState(folderUIStateInfo);            
        }
        
        #endregion FolderUIState GET PUT
    }
}
