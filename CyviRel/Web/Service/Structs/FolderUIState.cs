/*
 * Mirrors the folder UI state from CyviRelAPI as plain public fields, so pane sizes, pane-bar
 * visibility and highlighting settings can be carried as one object.
 */
using System.Web;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	public class FolderUIState
	{
		public bool BottomPaneBarMinimized;
		public bool HitHighlightingEnabled;
		public FolderListingUIState ListingUIState;
		public bool MetadataEditorInRightPane;
		public int RelativeBottomPaneHeight;
		public int RelativeRightPaneWidth;
		public bool RightPaneBarMinimized;
		public bool ShowBottomPaneBar;
		public bool ShowRightPaneBar;
		/// <summary>
		/// Leaves every field at its default: false, 0, or null for ListingUIState.
		/// </summary>
		public FolderUIState()
		{
		}
		public FolderUIState(CyviRelAPI.FolderUIState folderUIState)
		{
			BottomPaneBarMinimized = folderUIState.BottomPaneBarMinimized;
			HitHighlightingEnabled = folderUIState.HitHighlightingEnabled;
			// The listing state is wrapped in a new FolderListingUIState rather than kept as the
			// API object; the remaining fields are plain value copies.
			ListingUIState = new FolderListingUIState(folderUIState.ListingUIState);
			MetadataEditorInRightPane = folderUIState.MetadataEditorInRightPane;
			RelativeBottomPaneHeight = folderUIState.RelativeBottomPaneHeight;
			RelativeRightPaneWidth = folderUIState.RelativeRightPaneWidth;
			RightPaneBarMinimized = folderUIState.RightPaneBarMinimized;
			ShowBottomPaneBar = folderUIState.ShowBottomPaneBar;
			ShowRightPaneBar = folderUIState.ShowRightPaneBar;
		}
	}
}
