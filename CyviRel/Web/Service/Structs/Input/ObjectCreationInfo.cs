using System.Collections.Generic;

namespace CyviRel.Web.Service.Structs.Input
{
	/// <summary>
	/// Input for creating an object with properties, files, permissions and workflow.
	/// </summary>
	public class ObjectCreationInfo
	{
		public List<PropertyValue> PropertyValues;
		public List<UploadInfo> Files;

		/// <summary>
		/// If set, will retrieve all necessary properties
		/// in order to have a valid ObjectVersion.
		/// If template is Virtual, it will be Realized.
		/// If template is Real, PV will be assigned to it,
		/// and it will be checked in, ultimately creating a clone.
		/// </summary>
		public ObjVer TemplateForFiles;
		/// <summary>
		/// Nullable so that "not given" differs from ID 0.
		/// </summary>
		public int? NamedACL;
		public AccessControlList ACL;
		public int? Workflow;
		public bool IsBlankTemplate;
	}
}
