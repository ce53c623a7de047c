/*
 * Matches one fixed character or one fixed string at the start of the input, and can ignore case.
 * On a match it consumes that text and can record a preset token. Each primary constructor calls
 * Init, which clears both patterns, and then sets one of them. A non-null s means string mode;
 * otherwise c is compared. Match lowercases the input when case is ignored, to agree with the
 * pattern lowercased at construction, and the inherited MatchNode.Parse passes what Process leaves
 * to the first matching child.
 */
using System;
using System.Collections.Generic;

namespace ParserTree
{
    public class CharNode : MatchNode
    {
        string s;
        char c;
        private string name;
        private object value;
        private bool insensitive;

        public CharNode(char c, string name, object value, bool insensitive, params IParserNode[] parsers)
            : base(parsers)
        {
            // Init must run before the pattern is assigned, because it resets both c and s.
            Init(insensitive, name, value);
            this.c = c;
            if (insensitive)
            {
                this.c = char.ToLower(c);
            }
        }

        public CharNode(string s, string name, object value, bool insensitive, params IParserNode[] parsers)
            : base(parsers)
        {
            Init(insensitive, name, value);
            this.s = s;
            if (insensitive)
            {
                this.s = s.ToLower();
            }
        }

        public CharNode(char c, string name, object value, params IParserNode[] parsers)
            : this(c, name, value, false, parsers)
        {
        }

        public CharNode(char c, bool insensitive, params IParserNode[] parsers)
            : this(c, null, null, insensitive, parsers)
        {
        }

        public CharNode(char c, params IParserNode[] parsers)
            : this(c, null, null, parsers)
        {
        }

        public CharNode(string s, string name, object value, params IParserNode[] parsers)
            : this(s, name, value, false, parsers)
        {
        }

        public CharNode(string s, bool insensitive, params IParserNode[] parsers)
            : this(s, null, null, insensitive, parsers)
        {
        }

        public CharNode(string s, params IParserNode[] parsers)
            : this(s, null, null, parsers)
        {
        }

        private void Init(bool insensitive, string name, object value)
        {
            c = '\0';
            s = null;
            this.name = name;
            this.value = value;
            this.insensitive = insensitive;
        }
        
        public override bool Match(string str)
        {
            if (insensitive)
            {
                str = str.ToLower();
            }
            if (str.Length > 0)
            {
                if (s != null)
                {
                    // In string mode the whole pattern must be a prefix, e.g. s "ab" matches "abc"
                    // but not "a".
                    return (str.StartsWith(s));
                }
                return str[0] == c;
            }
            return false;

        }
        public override string Process(string str, IDictionary<string, object> tokens)
        {
            if (value != null)
            {
                tokens.Add(name, value);
            }
            // Process does not recheck the match. It drops one character, or s.Length characters
            // in string mode, e.g. "abc" with s "ab" leaves "c".
            int length = 1;
            if (s != null)
            {
                length = s.Length;
            }
            return str.Substring(length);

        }
    }
}
