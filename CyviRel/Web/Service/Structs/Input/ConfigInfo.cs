/*
 * Holds two strings, Guid and SaveValue, and has no logic of its own.
 */
namespace CyviRel.Web.Service.Structs.Input
{
	public class ConfigInfo
	{
		public string Guid;
		public string SaveValue;
	}
}
