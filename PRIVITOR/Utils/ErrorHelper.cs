using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// Reads the number that the server puts in parentheses at the end of an error message.
    /// </summary>
    public static class ErrorHelper
    {
        private static Regex comRegex = new Regex(@"\((\d+)\)$", RegexOptions.Compiled);

        /// <summary>
        /// The trailing "(n)" of the message as a number; 0 when there is none.
        /// </summary>
        public static uint ExtractCyviRelErrorCode(string message)
        {
            Match match = comRegex.Match(message ?? "");
            if (!match.Success)
                return 0;
            return uint.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The HTTP status of a server error: "not found" (11) gives 404, "access denied" (20) and
        /// "login failed" (21) give 403, "invalid value" (24) 400, any other error 500.
        /// </summary>
        public static int GetHttpStatusCode(Exception e)
        {
            switch (ExtractCyviRelErrorCode(e.Message))
            {
                case 11:
                    return 404;
                case 20:
                case 21:
                    return 403;
                case 24:
                    return 400;
                default:
                    return 500;
            }
        }
    }
}
