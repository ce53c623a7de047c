/*
 * Computes the current session's access flags against either a property definition or an object
 * class ACL, depending on which constructor is used.
 */
namespace CyviRel.Web.Service.Structs
{
	public class Permissions
	{
		public bool CanRead;
		public bool CanEdit;
		public bool CanAttachObjects;
		/// <summary>
		/// CanAttachObjects stays false here, and the object-class constructor in turn leaves
		/// CanEdit false.
		/// </summary>
		public Permissions(CyviRelAPI.PropertyDef pd, CyviRelAPI.SessionInfo sf)
		{
			CanRead = sf.CheckPropertyDefAccess(pd.AccessControlList, CyviRelAPI.MFPropertyDefAccess.MFPropertyDefAccessRead);
			CanEdit = sf.CheckPropertyDefAccess(pd.AccessControlList, CyviRelAPI.MFPropertyDefAccess.MFPropertyDefAccessEdit);
		}
		public Permissions(CyviRelAPI.ObjectClass oc, CyviRelAPI.SessionInfo sf)
		{
			CanRead = sf.CheckObjectAccess(oc.AccessControlList, CyviRelAPI.MFObjectAccess.MFObjectAccessRead);
			CanAttachObjects = sf.CheckObjectAccess(oc.AccessControlList, CyviRelAPI.MFObjectAccess.MFObjectAccessAttachObjects);
		}
	}

}
