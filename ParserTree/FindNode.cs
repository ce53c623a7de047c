/*
 * Takes the text up to the first occurrence of a delimiter character or string, stores it under
 * name and continues after the delimiter. A null s selects character mode. E.g. delimiter ',' on
 * "ab,cd" stores "ab" and leaves "cd".
 */
using System;
using System.Collections.Generic;

namespace ParserTree
{
    public class FindNode : MatchNode
    {
        char c;
        string s;
        string name;
        bool parseOnNotFound;

        public FindNode(char c, string name, bool parseOnNotFound, params IParserNode[] parsers)
            :base(parsers)
        {
            this.c = c;
            s = null;
            this.name = name;
            this.parseOnNotFound = parseOnNotFound;
        }

        public FindNode(string s, string name, bool parseOnNotFound, params IParserNode[] parsers)
            : base(parsers)
        {
            this.s = s;
            c = '\0';
            this.name = name;
            this.parseOnNotFound = parseOnNotFound;
        }

        public FindNode(char c, string name, params IParserNode[] parsers)
            : this(c, name, false, parsers)
        {
        }

        public FindNode(string s, string name, params IParserNode[] parsers)
            : this(s, name, false, parsers)
        {
        }

        public override bool Match(string str)
        {
            // With parseOnNotFound the node always matches, so a missing delimiter is handled in
            // Process instead.
            if (parseOnNotFound) return true;
            if (s == null)
            {
                return str.IndexOf(c) > -1;
            }
            else
            {
                return str.IndexOf(s) > -1;
            }

        }
        public override string Process(string str, IDictionary<string, object> tokens)
        {
            int i;
            if (s == null)
            {
                i = str.IndexOf(c);
            }
            else
            {
                i = str.IndexOf(s);
            }
            // Without the delimiter, the whole remaining text becomes the token and nothing is
            // left to parse.
            if (i == -1 && parseOnNotFound)
            {
                tokens[name] = str;
                return "";
            }
            tokens[name] = str.Substring(0, i);
            // The delimiter is skipped too: one character in char mode, s.Length otherwise.
            return str.Substring(i + (s == null ? 1 : s.Length));

        }

    }
}
