/*
 * Holds one URL route as a compiled, case-insensitive regex, a string-keyed map of RestMethodInfo
 * entries, and the number of capturing groups in the pattern.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Structs;
using PRIVITOR.Comparers;

namespace PRIVITOR
{
	/// <summary>
	/// Url info.
	/// </summary>
	public class RestUrlInfo
	{
		public RestUrlInfo(string urlPattern)
		{
			Pattern = new Regex(urlPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			Methods = new Dictionary<string, RestMethodInfo>();
			// GetGroupNumbers includes group 0 for the whole match, so one is subtracted. For
			// example, "^/valuelists/(\d+)$" yields 2 numbers and therefore 1 parameter.
			Parameters = (Pattern.GetGroupNumbers().Length - 1);
		}

		/// <summary>
		/// Regular expression matching 
		/// </summary>
		public Regex Pattern { get; protected set; }

		public Dictionary<string, RestMethodInfo> Methods { get; protected set; }

		public int Parameters { get; protected set; }
	}
}
