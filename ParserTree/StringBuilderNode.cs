/*
 * Collects text into a StringBuilder token that every node using the same name shares, either
 * appending fixed text without consuming input or moving the next count input characters into it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ParserTree
{
    /// <summary>
    /// Appends either fixed text or the next count input characters to a StringBuilder token.
    /// </summary>
    public class StringBuilderNode : MatchNode
    {
        string name;
        string value;
        int count;

        public StringBuilderNode(string name, string value, params IParserNode[] parsers)
            :base(parsers)
        {
            this.name = name;
            this.value = value;
            count = 0;
        }

        /// <summary>
        /// Chains to the fixed-text constructor only to reach the base; value is then reset to
        /// null, so this node runs in count mode.
        /// </summary>
        public StringBuilderNode(string name, int count, params IParserNode[] parsers)
            : this(name, null, parsers)
        {
            this.name = name;
            value = null;
            this.count = count;
        }

        /// <summary>
        /// With no count given, each match copies one character.
        /// </summary>
        public StringBuilderNode(string name, params IParserNode[] parsers)
            : this(name, 1, parsers)
        {
        }

        public override bool Match(string str)
        {
            // Fixed-text mode always matches and consumes nothing.
            return value != null || str.Length >= count;
        }
        public override string Process(string str, IDictionary<string, object> tokens)
        {
            // The builder is created once and reused, so repeated passes keep appending, e.g.
            // count 2 on "abcd" twice builds "abcd".
            if (!tokens.ContainsKey(name))
            {
                tokens.Add(name, new StringBuilder());
            }
            StringBuilder sb = (StringBuilder)tokens[name];
            if (value == null)
            {
                sb.Append(str.Substring(0, count));
                return str.Substring(count);
            }
            sb.Append(value);
            return str;
        }
    }
}
