using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace GARTANO
{
	/// <summary>
	/// WebAccessException is based on .NET's own HttpException (see http://msdn.microsoft.com/en-us/library/system.web.httpexception.aspx)
	///  since they say:
	/// 
	/// "Similar to the HttpException class, regular exceptions inherit
	/// from the System.Exception class. All regular exceptions should
	/// inherit from these classes and you should not define new
	/// exceptions that inherit from the HttpException class. However,
	/// if you do need to handle an exception that is thrown by
	/// reference to a COM component, you can access the properties of
	/// the HttpException class to customize how the exception is
	/// handled."
	/// </summary>
	public class WebAccessException : System.Web.HttpException
	{
		public WebAccessException() : base() {}
		public WebAccessException(string message) : base(message) {}
		public WebAccessException(string message, Exception innerException) : base(message, innerException) { }
		public WebAccessException(int httpCode, string message, Exception innerException) : base(httpCode, message, innerException) { }

		public WebAccessException(SerializationInfo sInfo, StreamingContext sContext)
			: base(sInfo, sContext)
		{}

		/// <summary>
		/// Harvests the true HTTP status code from the COMException's Message, which
		/// is what CyviRel Server sets to get paethrough in code supporting COM interop.
		/// </summary>
		public static void ThrowFromCOMException(COMException lastException)
		{
			// Check if the exception's message contains a true HTTP status code
			Match m = comRegex.Match(lastException.Message);
			if(m.Success)
			{
				// Trim away the code so client does not see it
				int httpCode = int.Parse(m.Groups[1].Value);
				// The message is cut before the parenthesis, so any space before it remains.
				string message = lastException.Message.Substring(0, m.Index);

				// Convert COMException to a .NET Exception based on a true HTTP sttaus code
				throw new WebAccessException(httpCode, message, lastException);
			}
			else
			{
				// Send a generic exception otherwise
				throw new SystemException(lastException.Message, lastException);
			}
		}

		private static Regex comRegex = new Regex(@"\((\d*)\)$", RegexOptions.Compiled);
	}
}
