/*
 * Holds an old and a new password string with no logic of its own.
 */
namespace CyviRel.Web.Service.Structs.Input
{
	public class PasswordChange
	{
		public string OldPassword {get;set;}
		public string NewPassword {get;set;}
		public PasswordChange()
		{
		}
	}
}
