/*
 * Base node that first consumes its own part of the input in Process, then hands the remainder to
 * the first child whose Match accepts it. Subclasses override Process and usually Match, while
 * Parse fixes the order of these steps.
 */
using System;
using System.Collections.Generic;

namespace ParserTree
{
    public class MatchNode : IParserNode
    {
        protected bool mustMatch;
        IParserNode[] parsers;

        public MatchNode(bool mustMatch, params IParserNode[] parsers)
        {
            this.mustMatch = mustMatch;
            this.parsers = parsers;
        }

        public MatchNode(params IParserNode[] parsers)
            :this(false, parsers)
        {
        }

        public virtual bool Match(string str)
        {
            // With mustMatch set, the base Match accepts anything. Otherwise it accepts when any
            // child accepts the unprocessed input.
            if (mustMatch) return true;
            foreach (IParserNode parser in parsers)
            {
                if (parser.Match(str)) return true;
            }
            return false;
        }

        public virtual string Process(string str, IDictionary<string, object> tokens)
        {
            return str;
        }

        public virtual string Parse(string str, IDictionary<string, object> tokens)
        {
            str = Process(str, tokens);
            // With no children, the node ends the chain and returns what Process left.
            if (parsers.Length == 0) return str;
            foreach (IParserNode parser in parsers)
            {
                bool match;
                try
                {
                    match = parser.Match(str);
                }
                catch
                {
                    // A child whose Match throws is logged and treated as not matching, so the
                    // next child is tried.
                    System.Diagnostics.Trace.TraceError("Parser {0} threw exception when trying to match {1}",
                        parser.GetType(), str);
                    match = false;
                }
                if (match)
                {
                    return parser.Parse(str, tokens);
                }
            }
            throw new ArgumentException(String.Format("Could not parse '{0}'", str));
        }
    }
}
