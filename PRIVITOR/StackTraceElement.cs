/*
 * Turns multi-line stack trace text into StackTraceElement records, one for each line that
 * matches, and drops lines that match no pattern. Parse reads lines of the form 'at
 * Class.Method(args) in file:line N' with stackRegex. ParseCyviRel reads 'file, line, rest' lines
 * with comRegex and leaves class and method empty.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace PRIVITOR
{
    public class StackTraceElement
    {
        public string FileName { get; set; }
        public int LineNumber { get; set; }
        public string ClassName { get; set; }
        public string MethodName { get; set; }

        public static Regex stackRegex = new Regex(@"^\s{3}at (?:([^(]*)\.)?(.*\))(?: in (.*?)(?::line (\d*)))?$");

        public static Regex comRegex = new Regex(@"^([^,]*), (\d*), (.*)$");

        public static List<StackTraceElement> Parse(string stack)
        {
            List<StackTraceElement> r = new List<StackTraceElement>();
            // Splitting on '\n' and stripping '\r' below lets both LF and CRLF text parse the same
            // way.
            string[] l = stack.Split(new Char[] { '\n' });
            foreach (string i in l)
            {
                string s = i.Replace("\r", "");
                Match m = stackRegex.Match(s);

                if (m.Success)
                {
                    StackTraceElement e = new StackTraceElement();
                    e.ClassName = m.Groups[1].Value;
                    e.MethodName = m.Groups[2].Value;
                    e.FileName = m.Groups[3].Value;

                    // TryParse writes 0 on failure, so -1 is set again; an empty or out-of-range
                    // digit group therefore yields -1, never 0.
                    int num = -1;
                    if (!int.TryParse(m.Groups[4].Value, out num))
                    {
                        num = -1;
                    }
                    e.LineNumber = num;
                    r.Add(e);
                }
            }
            return r;
        }

        public static List<StackTraceElement> ParseCyviRel(string stack)
        {
            List<StackTraceElement> r = new List<StackTraceElement>();
            string[] l = stack.Split(new Char[] { '\n' });
            foreach (string i in l)
            {
                string s = i.Replace("\r", "");
                Match m = comRegex.Match(s);

                if (m.Success)
                {
                    StackTraceElement e = new StackTraceElement();
                    e.ClassName = "";
                    e.MethodName = "";
                    e.FileName = m.Groups[1].Value;

                    int num = -1;
                    if (!int.TryParse(m.Groups[2].Value, out num))
                    {
                        num = -1;
                    }
                    e.LineNumber = num;
                    r.Add(e);
                }
            }
            return r;
        }
    }
}
