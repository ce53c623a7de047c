/*
 * Names a folder either by a path string or as a special folder with a location type, and each
 * constructor fills only its own half.
 */
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs.Input
{
	public class FolderInfo
	{
		public bool IsSpecialFolder;
		public string Path;
		public MFFolderUIStateLocationType LocationType;

		/// <summary>
		/// False if Path points to PropertyDef, e.g. "2/TCL-9/452"
		/// </summary>
		public bool IsObjectFolder;
		public FolderInfo()
		{
		}
		public FolderInfo(string path, bool isObjectFolder)
		{
			Path = path;
			IsObjectFolder = isObjectFolder;
			IsSpecialFolder = false;
		}
		/// <summary>
		/// Path stays null and IsObjectFolder false here, while the path constructor leaves
		/// LocationType at its default enum value.
		/// </summary>
		public FolderInfo(MFFolderUIStateLocationType locationType)
		{
			IsSpecialFolder = true;
			LocationType = locationType;
		}
	}
}
