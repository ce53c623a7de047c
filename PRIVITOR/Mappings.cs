/*
 * Maps single-character codes to CyviRelAPI search flags and data functions; the static
 * constructor fills all three dictionaries before any of them is first used.
 */
using System.Collections.Generic;
using CyviRelAPI;

namespace PRIVITOR
{
	/// <summary>
	/// Encapsulates mappings from strings to CyviRelAPI enumerators
	/// </summary>
	public static class Mappings
	{
		/// <summary>
		/// Looking up a code not added in the static constructor through the indexer throws
		/// KeyNotFoundException, while TryGetValue returns false instead.
		/// </summary>
		public static Dictionary<char, MFFullTextSearchFlags> searchFrom = new Dictionary<char, MFFullTextSearchFlags>();
		public static Dictionary<char, MFFullTextSearchFlags> matchWords = new Dictionary<char, MFFullTextSearchFlags>();
		public static Dictionary<char, MFDataFunction> dataFunctions = new Dictionary<char, MFDataFunction>();
		
		static Mappings()
		{
			// match from
			searchFrom['m'] = MFFullTextSearchFlags.MFFullTextSearchFlagsMetadataCard;
			searchFrom['f'] = MFFullTextSearchFlags.MFFullTextSearchFlagsFileContent;
			searchFrom['b'] = MFFullTextSearchFlags.MFFullTextSearchFlagsBoth;
			// match words
			matchWords['a'] = MFFullTextSearchFlags.MFFullTextSearchFlagsAny;
			// A letter can mean different things in different tables: 'b' is Both in searchFrom
			// but All in matchWords, so each code must be looked up in the table for its own
			// field.
			matchWords['n'] = MFFullTextSearchFlags.MFFullTextSearchFlagsNone;
			matchWords['b'] = MFFullTextSearchFlags.MFFullTextSearchFlagsAll;
			// data functions
			dataFunctions['d'] = MFDataFunction.MFDataFunctionDayOfDate;
			dataFunctions['m'] = MFDataFunction.MFDataFunctionMonthOfDate;
			dataFunctions['l'] = MFDataFunction.MFDataFunctionValueList;
		}
	}
}
