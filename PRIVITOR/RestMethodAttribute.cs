using CyviRel.Web.Service;

namespace PRIVITOR
{
	/// <summary>
	/// Metadata attribute is used to mark a handler for specific URL with method restrictions.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = true)]
	public class RestMethodAttribute : System.Attribute
	{
		/// <summary>
		/// Defaults are GET, case-insensitive parameters, no raw output, no caching and no write
		/// lock.
		/// </summary>
		public RestMethodAttribute(string pattern)
		{
			Pattern = pattern;
			Method = "GET";
			CaseSensitiveParameters = false;
			RawOutput = false;
			Cache = false;
			RequiresWriteLock = false;
		}

		/// <summary>
		/// Url pattern this method is associated with.
		/// </summary>
		public string Pattern { get; protected set; }

		/// <summary>
		/// HTTP method which is supported for this url pattern.
		/// </summary>
		public string Method { get; set; }
		public bool CaseSensitiveParameters { get; set; }
		public bool RawOutput { get; set; }
		public bool Cache { get; set; }
		public bool RequiresWriteLock { get; set; }
		public bool Deprecated { get; set; }
		public string Extension { get; set; }
	}
}
