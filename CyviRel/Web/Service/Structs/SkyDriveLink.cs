/*
 * Plain container with a single settable string property, link.
 */
namespace CyviRel.Web.Service.Structs
{
	public class SkyDriveLink
	{
		public string link { get; set; }
	}
}
