using System.Collections.Generic;

namespace ParserTree
{
    public class IntegerNode : MatchNode
    {
        string name;

        public IntegerNode(string name, params IParserNode[] parsers)
            : base(true, parsers)
        {
            this.name = name;
        }
        public override bool Match(string str)
        {
            // Only a leading digit is checked, so signs are not accepted.
            return str.Length > 0 && char.IsDigit(str[0]);
        }

        public override string Process(string str, IDictionary<string, object> tokens)
        {
            int i = 0;
            while (i < str.Length && char.IsDigit(str[i]))
            {
                i++;
            }
            string op = str.Substring(0, i);
            // int.Parse throws OverflowException on digit runs beyond int range, e.g.
            // "99999999999".
            tokens[name] = int.Parse(op);
            return str.Substring(i);
        }
    }
}
