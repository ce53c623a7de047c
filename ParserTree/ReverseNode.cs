/*
 * Runs its children on the reversed input, so they consume from the end, then reverses the
 * remainder back. E.g. "abc," becomes ",cba", a ',' child leaves "cba", and "abc" is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ParserTree
{
    public class ReverseNode : MatchNode
    {
        public ReverseNode(params IParserNode[] parsers)
            :base(parsers)
        {
        }
        public override string Parse(string str, IDictionary<string, object> tokens)
        {
            str = ReverseString(str);
            str = base.Parse(str, tokens);
            return ReverseString(str);
        }

        protected string ReverseString(string str)
        {
            char[] arr = str.ToCharArray();
            Array.Reverse(arr);
            return new string(arr);
        }
    }
}
