/*
 * Authentication failure whose message is loaded from the resource strings by a fixed error number
 * each time it is read.
 */
using PRIVITOR.Utils;

namespace PRIVITOR
{
	public class AuthenticationFailedException : WebAccessException
	{
		public override string Message
		{
			get
			{
                int apiErrorNum = 20026;
                return Helper.LoadResourceString(0, apiErrorNum, false);
			}
		}

		public AuthenticationFailedException()
		{
		}
	}
}
