using System;
using System.Globalization;
using System.Runtime.InteropServices;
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
        /// A COM error whose number is an HTTP error status gives that status (as
        /// WebAccessException reads it); any other error gives 500.
        /// </summary>
        public static int GetHttpStatusCode(Exception e)
        {
            if (e is COMException)
            {
                uint code = ExtractCyviRelErrorCode(e.Message);
                if (code >= 400 && code < 600)
                    return (int)code;
            }
            return 500;
        }
    }
}
