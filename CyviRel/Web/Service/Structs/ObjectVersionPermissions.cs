/*
 * Converts an object version's permissions, meaning its ACL, custom-ACL flag, named ACL and
 * ObjVer, from the API type into plain forms.
 */
namespace CyviRel.Web.Service.Structs
{
	public class ObjectVersionPermissions
	{
		public AccessControlList AccessControlList;
		public bool CustomACL;
		public NamedACL NamedACL;
		public ObjVer ObjVer;
		public ObjectVersionPermissions(CyviRelAPI.ObjectVersionPermissions objectVersionPermissions)
		{
			AccessControlList = new AccessControlList(objectVersionPermissions.AccessControlList);
			CustomACL = objectVersionPermissions.CustomACL;
			// Uses the named-ACL constructor, so the result always has IsNamedACL true and keeps
			// the API ID and name.
			NamedACL = new NamedACL(objectVersionPermissions.NamedACL);
			ObjVer = new ObjVer(objectVersionPermissions.ObjVer);
		}
	}
}
