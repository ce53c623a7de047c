/*
 * Terminal node that accepts only empty input and can record one preset token.
 */
using System.Collections.Generic;

namespace ParserTree
{
    public class Leaf : IParserNode
    {
        string name;
        object value;

        public Leaf(string name, object value)
        {
            this.name = name;
            this.value = value;
        }

        public Leaf()
            : this(null, null)
        {
        }

        #region IParserNode Members

        /// <summary>
        /// Placing a Leaf as a child lets a parent succeed only once all input is consumed.
        /// </summary>
        public bool Match(string str)
        {
            if (str.Length == 0) return true;
            return false;
        }

        public string Parse(string str, IDictionary<string, object> tokens)
        {
            // The parameterless Leaf adds nothing.
            if (value != null)
            {
                tokens.Add(name, value);
            }
            return str;
        }

        #endregion
    }
}
