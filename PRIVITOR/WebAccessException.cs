/*
 * Exception types for web access failures, all subclasses of HttpException. WebAccessException is
 * the base that ForbiddenException extends. WrappedException stands apart and carries another
 * exception, copying its message when given only that exception. The serialization constructors
 * let instances be rebuilt from SerializationInfo.
 */
using System;
using System.Web;

namespace PRIVITOR
{
	public class WebAccessException : HttpException
	{
		public WebAccessException()
		{
		}

		public WebAccessException(string message) : base(message)
		{
		}

		public WebAccessException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public WebAccessException(System.Runtime.Serialization.SerializationInfo sInfo, System.Runtime.Serialization.StreamingContext sContext) : base(sInfo, sContext)
		{
		}
	}
	public class ForbiddenException : WebAccessException
	{
		public ForbiddenException()
		{
		}

		public ForbiddenException(string message) : base(message)
		{
		}

		public ForbiddenException(string message, Exception e) : base(message, e)
		{
		}

		public ForbiddenException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}

	public class WrappedException : HttpException
	{
		public WrappedException()
		{
		}

		public WrappedException(string message) : base(message)
		{
		}

		/// <summary>
		/// Example: wrapping an exception whose message is "x" gives a WrappedException whose
		/// Message is also "x".
		/// </summary>
		public WrappedException(System.Exception innerException) : base(innerException.Message, innerException)
		{            
		}

		public WrappedException(string message, System.Exception innerException) : base(message, innerException)
		{
		}

		public WrappedException(System.Runtime.Serialization.SerializationInfo sInfo, System.Runtime.Serialization.StreamingContext sContext) : base(sInfo, sContext)
		{
		}
	}
}
