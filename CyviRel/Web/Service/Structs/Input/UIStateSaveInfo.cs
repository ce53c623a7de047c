/*
 * Bundles a folder, its UI state and two flags for saving them.
 */
namespace CyviRel.Web.Service.Structs.Input
{
	public class UIStateSaveInfo
	{
		public FolderInfo FolderInfo;
		public FolderUIState UIState;
		public bool ResetSettingsOfAllUsers;
		public bool SaveAsCommonSettings;
	}
}
