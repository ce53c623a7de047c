/*
 * Moves a chosen set of tokens into one nested dictionary stored under name, and consumes no
 * input. E.g. keys x and y with tokens {x:1, y:2, z:3} leave {z:3, name:{x:1, y:2}}.
 */
using System;
using System.Collections.Generic;

namespace ParserTree
{
    public class CombineNode : IParserNode
    {
        private string name;
        private List<string> keys;
        private bool requireAllValues;

        public CombineNode(string name, List<string> keys, bool requireAllValues)
        {
            this.name = name;
            this.keys = keys;
            this.requireAllValues = requireAllValues;
        }

        public CombineNode(string name, List<string> keys)
            : this(name, keys, false)
        {
        }
        
        #region IParserNode Members

        public bool Match(string str)
        {
            return true;
        }

        public string Parse(string str, IDictionary<string, object> tokens)
        {
            Dictionary<string, object> newValue = new Dictionary<string, object>();
            foreach (var key in keys)
            {
                // Absent keys are skipped unless requireAllValues is set. In that case the
                // exception is thrown after any earlier keys have already been moved out of
                // tokens.
                if (tokens.ContainsKey(key))
                {
                    newValue.Add(key, tokens[key]);
                    tokens.Remove(key);
                }
                else if (requireAllValues)
                {
                    throw new ArgumentException(string.Format("Cannot combine tokens. {0} does not exist.", key));
                }
            }
            // An existing token with this name is replaced.
            tokens[name] = newValue;
            return str;
        }

        #endregion
    }
}
