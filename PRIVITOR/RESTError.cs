/*
 * Turns an exception into a serializable error body with the request URL and method, a
 * RESTException tree that mirrors the inner-exception chain, flattened stack text, a message and
 * an HTTP status. parseMessageAndStack builds the tree and the stack text together. For a COM
 * exception whose message ends in a parenthesized number, the text before that number becomes the
 * message, and an extra CyviRelException node is added. InitFromContext adds the login state
 * afterwards.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using MivaLia;
using CyviRel.Web.Service;
using PRIVITOR.Utils;

namespace PRIVITOR
{
	public class RESTError
	{
		/// <summary>
		/// Matches digits in parentheses at the very end of a message, e.g. "(12)"; the digits may
		/// be empty.
		/// </summary>
		private static Regex comRegex = new Regex(@"\((\d*)\)$", RegexOptions.Compiled);

		/// <summary>
		/// XmlSerializer needs this parameterless constructor on the XML output path.
		/// </summary>
		public RESTError() { }

		public RESTError(string url, string method, System.Exception e)
		{
			this.URL = url;
			this.Method = method;

			StringBuilder stack = new StringBuilder();
			this.Exception = parseMessageAndStack(stack, e);
			// This is the top node's message. It is shortened only when the top exception is
			// itself the matched COM exception, because that node is the one parseMessageAndStack
			// trims.
			this.Message = this.Exception.Message;
			this.Stack = stack.ToString();

			// A non-empty debugStringReplacement setting replaces the message text of every error,
			// while Exception and Stack keep the details.
			var debugString = System.Configuration.ConfigurationManager.AppSettings["debugStringReplacement"];
			if (!string.IsNullOrEmpty(debugString))
			{
				this.Message = debugString;
			}

			// Try to resolve a simple http status code of the exception
			if (e is NotSupportedException) this.Status = 405; 
			else if (e is NotFoundException) this.Status = 404; 
			else if (e is System.UnauthorizedAccessException 
			      || e is ForbiddenException) this.Status = 403; 
			else if (e is System.ArgumentException || e is System.FormatException) this.Status = 400; 
			else if (e is IllegalStateException) this.Status = 409; 
			else if (e is System.Runtime.InteropServices.COMException)
			{
				// Only the top exception's type is tested, and subclasses match too:
				// ArgumentNullException gives 400. COM errors get their status from ErrorHelper,
				// and anything unmatched gives 500.
				this.Status = ErrorHelper.GetHttpStatusCode(e);
			}
			else this.Status = 500;
		}

		/// <summary>
		/// HttpHandler calls this after construction and skips it when acquiring the context fails.
		/// </summary>
		public void InitFromContext(LogicContext context)
		{
			this.IsLoggedToApplication = context.IsLoggedOnToApplication;
			this.IsLoggedToVault = context.IsLoggedOnToVault;
		}

		/// <summary>
		/// The resulting HTTP Status code.
		/// </summary>
		public int Status { get; set; }

		/// <summary>
		/// Request URL.
		/// </summary>
		public string URL { get; set; }

		/// <summary>
		/// Request method (HTTP POST/GET/PUT...).
		/// </summary>
		public string Method { get; set; }

		/// <summary>
		/// The exception details that contains Message, StackTrace and MFEvents object 
		/// that may or may not include exception details.
		/// </summary>
		public RESTException Exception { get; set; }
		/// <summary>
		/// Complete stack trace.
		/// </summary>
		public string Stack { get; set; }
		/// <summary>
		/// Error message.
		/// </summary>
		public string Message { get; set; }
		/// <summary>
		/// Is context logged to archive.
		/// </summary>
		public bool IsLoggedToVault { get; set; }
		/// <summary>
		/// Is user authenticated.
		/// </summary>
		public bool IsLoggedToApplication { get; set; }

		/// <summary>
		/// Walks the InnerException chain once. For each inner exception it appends the type name
		/// and stack text to stackBuilder and links a new RESTException node under the previous
		/// one. Only the top node gets a parsed Stack. After the loop, innerException is the
		/// deepest exception and parentNode is its node.
		/// </summary>
		protected static RESTException parseMessageAndStack(StringBuilder stackBuilder, Exception e)
		{
			var exception = new RESTException();
			exception.Name = e.GetType().Name;
			exception.Message = e.Message;
			exception.Stack = StackTraceElement.Parse(e.StackTrace);
			stackBuilder.AppendLine(e.StackTrace);

			var innerException = e;
			var parentNode = exception;
			while (innerException.InnerException != null)
			{
				innerException = innerException.InnerException;
				stackBuilder.AppendLine();
				stackBuilder.Append(innerException.GetType().Name);
				stackBuilder.AppendLine(":");
				stackBuilder.AppendLine(innerException.StackTrace);
				var innerNode = new RESTException();
				innerNode.Message = innerException.Message;
				innerNode.Name = innerException.GetType().Name;
				parentNode.InnerException = innerNode;
				parentNode = innerNode;
			}

			// For example, "Access denied (12)" gives the message "Access denied " (with its
			// trailing space) to both the deepest node and the new CyviRelException node attached
			// beneath it.
			if (innerException is System.Runtime.InteropServices.COMException)
			{
				var match = comRegex.Match(innerException.Message);
				if (match.Success)
				{
					var index = match.Index;
					var innerMessage = innerException.Message.Substring(index, innerException.Message.Length - index - match.Length).Trim();
					stackBuilder.AppendLine();
					stackBuilder.AppendLine("CyviRel:");
					foreach (var line in innerMessage.Split('\n'))
					{
						stackBuilder.Append("   ");
						stackBuilder.AppendLine(line.Replace("\r", ""));
					}
					var newInnerNode = new RESTException();
					newInnerNode.Stack = StackTraceElement.ParseCyviRel(innerMessage);
					newInnerNode.Name = "CyviRelException";
					newInnerNode.Message = innerException.Message.Substring(0, index);
					// If code extraction throws, ErrorCode stays unset and the error report is
					// still built.
					try
					{
						newInnerNode.ErrorCode = ErrorHelper.ExtractCyviRelErrorCode(innerException.Message).ToString(System.Globalization.CultureInfo.InvariantCulture);
					}
					catch
					{
					}
					parentNode.Message = innerException.Message.Substring(0, index);
					parentNode.InnerException = newInnerNode;
				}
			}

			return exception;
		}

	}
}
