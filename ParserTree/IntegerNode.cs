using System.Collections.Generic;
using System.Linq;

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
            // Only a leading digit run that fits an int is accepted, so signs are not accepted.
            int value;
            return str.Length > 0 && char.IsDigit(str[0])
                && int.TryParse(new string(str.TakeWhile(char.IsDigit).ToArray()), out value);
        }

        public override string Process(string str, IDictionary<string, object> tokens)
        {
            int i = 0;
            while (i < str.Length && char.IsDigit(str[i]))
            {
                i++;
            }
            // Match has already refused digit runs beyond int range, e.g. "99999999999".
            tokens[name] = int.Parse(str.Substring(0, i));
            return str.Substring(i);
        }
    }
}
