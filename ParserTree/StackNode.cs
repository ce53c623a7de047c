/*
 * Moves the token stored under item onto a List of T kept under stack, then passes the unchanged
 * input to a matching child.
 */
using System.Collections.Generic;

namespace ParserTree
{
    public class StackNode<T> : MatchNode
    {
        string stack;
        string item;

        public StackNode(string stack, string item, params IParserNode[] parsers)
            : base(parsers)
        {
            this.stack = stack;
            this.item = item;
        }
        public override string Process(string str, IDictionary<string, object> tokens)
        {
            if (!tokens.ContainsKey(stack))
            {
                tokens[stack] = new List<T>();
            }
            List<T> lst = (List<T>)tokens[stack];
            // Process runs before the children, so the item must already be in tokens from an
            // earlier node.
            lst.Add((T)tokens[item]);
            tokens.Remove(item);
            return str;
        }
    }
}
