/*
 * Groups an object version, a file version, an access token and a folder name.
 */
using CyviRel.Web.Service.Structs.Input;

namespace CyviRel.Web.Service.Structs.Input
{
	public class SkydriveUploadObject
	{
		public ObjVer ObjVer;
		public FileVer FileVer;
		public string AccessToken;
		public string FolderName;
	}
}
