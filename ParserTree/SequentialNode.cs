/*
 * Runs every child in order, each on what the previous ones left, and skips any child that does
 * not match.
 */
using System.Collections.Generic;

namespace ParserTree
{
    public class SequentialNode : IParserNode
    {
        bool allMustMatch;
        IParserNode[] parsers;

        public SequentialNode(bool allMustMatch, params IParserNode[] parsers)
        {
            this.allMustMatch = allMustMatch;
            this.parsers = parsers;
        }

        public SequentialNode(params IParserNode[] parsers)
            : this(false, parsers)
        {
        }

        #region IParserNode Members

        public bool Match(string str)
        {
            // With allMustMatch, every child must accept the same original input, not the text it
            // will actually see during Parse. Otherwise the node always matches.
            if (allMustMatch)
            {
                foreach (IParserNode parser in parsers)
                {
                    if (!parser.Match(str))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public string Parse(string str, IDictionary<string, object> tokens)
        {
            foreach (IParserNode parser in parsers)
            {
                // A non-matching child is skipped rather than failing the sequence.
                if (parser.Match(str))
                {
                    str = parser.Parse(str, tokens);
                }
            }
            return str;
        }

        #endregion
    }
}
