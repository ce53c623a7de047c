/*
 * Contract for nodes: Match tests input, Parse consumes it and records tokens.
 */
using System.Collections.Generic;

namespace ParserTree
{
    public interface IParserNode
    {
        bool Match(string str);
        string Parse(string str, IDictionary<string, object> tokens);
    }
}
