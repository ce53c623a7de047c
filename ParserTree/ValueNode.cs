/*
 * Records a fixed token, then optionally runs one child on the input and returns that child's
 * remainder.
 */
using System.Collections.Generic;

namespace ParserTree
{
    public class ValueNode : MatchNode
    {
        private string name;
        private object value;
        IParserNode child;

        public ValueNode(string name, object value, IParserNode child)
            : base()
        {
            this.name = name;
            this.value = value;
            this.child = child;
        }

        public ValueNode(string name, object value)
            : this(name, value, null)
        {
        }
        public override bool Match(string str)
        {
            return child == null || child.Match(str);
        }

        public override string Process(string str, IDictionary<string, object> tokens)
        {
            // On the Dictionary created by Tree.Parse, Add throws if name already exists.
            tokens.Add(name, value);
            if (child != null)
            {
                return child.Parse(str, tokens);
            }
            return str;
        }
    }
}
