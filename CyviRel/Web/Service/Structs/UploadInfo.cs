using System;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;

namespace CyviRel.Web.Service.Structs {
	/// <summary>
	/// Upload item, that is sent to browser after each finished chunk
	/// </summary>
	[Serializable]
	public class UploadInfo {
		/// <summary>
		/// Nullable fields let the chunk response leave out values that are not known yet.
		/// </summary>
		public Int32? UploadID;
		public String Title;
		public String Extension;
		public Int64? Size;

		public UploadInfo(Int32? uploadID, String title, String extension, Int64? size) {
			UploadID = uploadID;
			Title = title;
			Extension = extension;
			Size = size;
		}

		public UploadInfo() { }
	}
}
