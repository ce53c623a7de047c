using System;
using System.Collections.Generic;
using System.Linq;
using MivaLia;
using CyviRelAPI;
using System.Web;
using System.Text.RegularExpressions;

namespace PRIVITOR
{
    /// <summary>
    /// Base class for REST handlers. A new instance of the handler is created for each request.
    /// </summary>
    /// <remarks>
    /// In addition to the methods defined above, the handler class must have a default
    /// constructor. This constructor is executed before the context is set on the handler.
    /// Implementors are free to instantiate given member variables in the constructor, but
    /// should not attempt to access the request context or logic at this time.
    /// </remarks>
    public abstract class RestHandler
    {
        /// <summary>
        /// Condition type for matching the start of a word, ignoring case.
        /// </summary>
        private const MFConditionType WordStartConditionType = (MFConditionType)15;

        /// <summary>
        /// Condition type used when the filter allows all items.
        /// </summary>
        private const MFConditionType AllowAllConditionType = MFConditionType.MFConditionTypeMatchesWildcardPattern;

        private LogicContext logicContext;

        /// <summary>
        /// Retrieve a query parameter from the request context.
        /// </summary>
        /// <param name="queryParameter">Parameter name.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>The supplied value, or the default if not supplied.</returns>
        public string GetParameter(string queryParameter, string defaultValue)
        {
            // An empty value is treated the same as an absent one, so "?n=" returns the default.
            string param = HttpContext.Request[queryParameter];
            if (String.IsNullOrEmpty(param))
                param = defaultValue;
            return param;
        }

        /// <summary>
        /// Retrieve and parse a query parameter to boolean.
        /// </summary>
        /// <param name="queryParameter">Parameter name.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>The converted value, or the default if not supplied.</returns>
        public bool GetBooleanParameter(string queryParameter, bool defaultValue)
        {
            // The default is turned into a string and parsed again, so it must be text the parser
            // accepts.
            return Parser.ParseBoolean(GetParameter(queryParameter, defaultValue.ToString()), queryParameter);
        }

        /// <summary>
        /// Retrieve and parse a query parameter to an int.
        /// </summary>
        /// <param name="queryParameter">Parameter name.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>The converted value, or the default if not supplied.</returns>
        public int GetIntegerParameter(string queryParameter, int defaultValue)
        {
            return Parser.ParseInteger(GetParameter(queryParameter, defaultValue.ToString()), queryParameter);
        }

        /// <summary>
        /// Logical context for executing operations.
        /// </summary>
        public LogicContext LogicContext { get { return logicContext; } set { logicContext = value; Parser = new Utils.IDParser(value); } }

        /// <summary>
        /// Parser for converting common ID types.
        /// </summary>
        public Utils.IDParser Parser { get; protected set; }

        /// <summary>
        /// Context of the current request.
        /// </summary>
        public HttpContext HttpContext { get; set; }
		
		/// <summary>
        /// Create a new instance of a RestHandler subclass with the supplied context.
        /// </summary>
        /// <typeparam name="T">The subclass.</typeparam>
        /// <param name="context">The HTTP context.</param>
        /// <returns>The allocated handler.</returns>
        public static T Acquire<T> (HttpContext context) where T : RestHandler
        {
            var type = typeof (T);
            // Subclasses need a public parameterless constructor; the logic and HTTP contexts are
            // set only after it has run.
            var handler = (RestHandler)type.GetConstructor(Type.EmptyTypes).Invoke(null);
            handler.LogicContext = LogicContext.Acquire(context);
            handler.HttpContext = context;
            return (T)handler;
        }

        /// <summary>
        /// To check filter matching by verifing whether a word of the itemText starts with the filter value
        /// </summary>
        /// <param name="conditionType">MFConditionType condion</param>
        /// <param name="itemText">itemText from RequestBody</param>
        /// <param name="filter">fitler param</param>
        /// <returns>true if a word of itemText starts with the filter value</returns>
        public static bool CheckFilterMatch(MFConditionType conditionType, string itemText, string filter)
        {
            if (conditionType == WordStartConditionType)
            {
                // Each word start found here is tried in turn, so "new York" matches the filter
                // "yo" through its second word.
                List<int> wordStartBoundaries = GetWordStartBoundaries(itemText);
                foreach (int wordStart in wordStartBoundaries)
                    if (itemText.Substring(wordStart).ToLowerInvariant().StartsWith(filter.ToLowerInvariant()))
                    {
                        return true;
                    }
            }

            return false;
        }

        /// <summary>
        /// To check filter matching by verify with itemText matching caseinsenstively using IsMatch method
        /// </summary>
        /// <param name="itemText">itemText from requestBody</param>
        /// <param name="regexStr">filter value param</param>
        /// <returns></returns>
        public static bool CheckPatternMatchs(string itemText, string regexStr)
        {
            // The pattern is used as a regular expression as given, so callers pass it through
            // GetRegExEquivalantForWildcardPattern first to get wildcard behaviour.
            if (Regex.IsMatch(itemText, @regexStr, RegexOptions.IgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// To get RegularExpression equivavlant string for a wildcard pattern
        /// </summary>
        /// <param name="filter">filter param value</param>
        /// <returns>regexExp</returns>
        public static string GetRegExEquivalantForWildcardPattern(string filter)
        {
            string regexExp = "";
            // Escaping first keeps the other regex characters literal, so only the escaped "*" and
            // "?" are turned back into wildcards.
            regexExp = Regex.Escape(filter);
            // replace * with .* and ? with .
            regexExp = regexExp.Replace("\\*", ".*").Replace("\\?", ".");
            // must start with
            regexExp = "\\A" + regexExp;
            return regexExp;
        }

        /// <summary>
        /// To get the word starting boundaries to loop through it to compare with our filter param 
        /// </summary>
        /// <param name="str">request body string to get the word boundaries</param>
        /// <returns>list of integers pointing to the string boundary</returns>
        public static List<int> GetWordStartBoundaries (string str)
        {
            var starts = new List<int>();
            // A word is a run of letters or digits, so "x-ray 2go" gives starts 0, 2 and 5.
            int position = 0, length = str.Length;
            while (position < length)
            {
                // find the next letter or digit
                while (position < length && !Char.IsLetterOrDigit(str[position]))
                    position++;

                // if not at the end, then we've found another word
                if (position < length)
                    starts.Add(position);

                // read to the end of the word
                while (position < length && Char.IsLetterOrDigit(str[position]))
                    position++;
            }
            return starts;
        }

        /// <summary>
        /// To Get the filter type on the bases of Wildcard type
        /// </summary>
        /// <param name="filterString">filter param value</param>
        /// <param name="conditionType">resulting MFConditionType</param>
        /// <returns>updated filter value</returns>
        public static string GetFilteringType(string filterString, out MFConditionType conditionType)
        {
            conditionType = WordStartConditionType;

            if (filterString.Contains("*") || filterString.Contains("?"))
            {
                // A filter whose only wildcard is one trailing "?" fails this test and stays a
                // word-start match, so "abc?" is treated as the plain text "abc?". Any other "*"
                // or "?" switches to a wildcard pattern.
                if (filterString.Substring(0, filterString.Length - 1).Contains("*") || filterString.Substring(0, filterString.Length - 1).Contains("?") ||
                    (!filterString.EndsWith("?")))
                {
                    conditionType = MFConditionType.MFConditionTypeMatchesWildcardPattern;
                    // The pattern is made open-ended, so "a?c" becomes "a?c*" and matches any text
                    // that starts with three characters like that.
                    if (!filterString.EndsWith("*")) filterString += "*";
                }
            }

            if (conditionType == WordStartConditionType)
            {
                // Leading non-word characters and underscores are stripped because word starts are
                // found only at letters or digits, so "__ab" becomes "ab".
                filterString = Regex.Replace(filterString, @"^[\W_]*", "");
                // A filter of only punctuation, or an empty one, leaves nothing to match and falls
                // back to allowing every item with "*".
                if (String.IsNullOrEmpty(filterString))
                {
                    conditionType = AllowAllConditionType;
                    filterString = "*";
                }
            }

            return filterString;
        }

    }
}
