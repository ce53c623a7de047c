using CyviRelAPI;
using MivaLia;
using CyviRel.Web.Service.Structs.Input;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// Reads, changes and resets the vault's UI state of a folder: a special location by its
    /// location type, any other folder by the folder defs of its path.
    /// </summary>
    public static class FolderUIStateProvider
    {
        /// <summary>
        /// Gets the common state of all users, or the state the current user sees.
        /// </summary>
        public static FolderUIState GetUIState(FolderInfo folderInfo, bool common, LogicContext logicContext)
        {
            if (folderInfo.IsSpecialFolder)
                return logicContext.Vault.ViewOperations.GetFolderUIStateForSpecialLocation(common, folderInfo.LocationType);
            return logicContext.Vault.ViewOperations.GetFolderUIStateForFolder(common, FolderDefConverter.ToFolderDefs(folderInfo.Path), folderInfo.IsObjectFolder);
        }

        /// <summary>
        /// Replaces the current user's state with the program default or the common state, and
        /// returns the state the user then sees.
        /// </summary>
        public static CyviRel.Web.Service.Structs.FolderUIState ResetFolderUIState(FolderInfo folderInfo, bool programDefault, bool commonDefault, LogicContext logicContext)
        {
            FolderUIState state = commonDefault ? GetUIState(folderInfo, true, logicContext) : new FolderUIStateClass();
            if (folderInfo.IsSpecialFolder)
                logicContext.Vault.ViewOperations.SaveFolderUIStateForSpecialLocation(false, false, folderInfo.LocationType, state);
            else
                logicContext.Vault.ViewOperations.SaveFolderUIStateForFolder(false, false, FolderDefConverter.ToFolderDefs(folderInfo.Path), folderInfo.IsObjectFolder, state);
            return new CyviRel.Web.Service.Structs.FolderUIState(GetUIState(folderInfo, false, logicContext));
        }

        /// <summary>
        /// Copies the client's state onto the vault's state object; listing columns are matched by
        /// ID.
        /// </summary>
        public static void UpdateMFFolderUIState(FolderUIState target, CyviRel.Web.Service.Structs.FolderUIState changes)
        {
            target.BottomPaneBarMinimized = changes.BottomPaneBarMinimized;
            target.HitHighlightingEnabled = changes.HitHighlightingEnabled;
            target.MetadataEditorInRightPane = changes.MetadataEditorInRightPane;
            target.RelativeBottomPaneHeight = changes.RelativeBottomPaneHeight;
            target.RelativeRightPaneWidth = changes.RelativeRightPaneWidth;
            target.RightPaneBarMinimized = changes.RightPaneBarMinimized;
            target.ShowBottomPaneBar = changes.ShowBottomPaneBar;
            target.ShowRightPaneBar = changes.ShowRightPaneBar;
            if (changes.ListingUIState == null || changes.ListingUIState.Columns == null)
                return;
            foreach (FolderListingColumn column in target.ListingUIState.Columns)
            {
                CyviRel.Web.Service.Structs.FolderListingColumn change = changes.ListingUIState.Columns.Find(c => c.ID == column.ID);
                if (change == null)
                    continue;
                column.Visible = change.Visible;
                column.Width = change.Width;
                column.Position = change.Position;
            }
        }
    }
}
