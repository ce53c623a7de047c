/*
 * Root node. Parse(string) creates the token dictionary, hands the input to the first child that
 * matches and returns the collected tokens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ParserTree
{
    public class Tree : IParserNode
    {
        List<IParserNode> parsers;
        public Tree(params IParserNode[] parsers)
        {
            this.parsers = new List<IParserNode>(parsers);
        }

        public IDictionary<string, object> Parse(string str)
        {
            try
            {
                IDictionary<string, object> tokens = new Dictionary<string, object>();
                string remains = Parse(str, tokens);
                // Leftover text only produces a trace warning, and the tokens are still returned.
                if (remains.Length > 0)
                {
                    Trace.TraceWarning("The string wasn't completely parsed. The remainder is: '{0}'",
                        remains);
                }
                return tokens;
            }
            catch (ArgumentException ex)
            {
                // Any ArgumentException from the nodes is wrapped with the full original input,
                // and the inner one is kept for detail.
                throw new ArgumentException(String.Format("Could not parse '{0}'", str), ex);
            }
        }

        #region IParserNode Members

        public string Parse(string str, IDictionary<string, object> tokens)
        {
            foreach (IParserNode parser in parsers)
            {
                if (parser.Match(str))
                {
                    return parser.Parse(str, tokens);
                }
            }
            throw new ArgumentException(String.Format("Could not parse '{0}'", str));
        }

        #endregion


        #region IParserNode Members


        /// <summary>
        /// Always true, so a Tree can be nested as a child of another node.
        /// </summary>
        public bool Match(string str)
        {
            return true;
        }

        #endregion
    }
}
