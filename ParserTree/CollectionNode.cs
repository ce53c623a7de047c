/*
 * Runs one child repeatedly while it matches, and gathers the value each pass leaves under the
 * item key into a List of TItem stored under name.
 */
using System.Collections.Generic;

namespace ParserTree
{
    public class CollectionNode<TItem> : IParserNode
    {
        IParserNode child;
        string name;
        string item;

        public CollectionNode(string name, string item, IParserNode child)
        {
            this.child = child;
            this.name = name;
            this.item = item;
        }

        #region IParserNode Members

        /// <summary>
        /// Always true, so a parent always enters Parse. Zero passes leave the input unchanged and
        /// create no list.
        /// </summary>
        public bool Match(string str)
        {
            return true;
        }

        public string Parse(string str, IDictionary<string, object> tokens)
        {
            while (child.Match(str))
            {
                str = child.Parse(str, tokens);
                // The child must have stored the item key, otherwise this indexer lookup fails.
                object newValue = tokens[item];
                tokens.Remove(item);
                if (!tokens.ContainsKey(name))
                {
                    tokens[name] = new List<TItem>();
                }
                var list = (List<TItem>)tokens[name];
                // The item token was removed above, so the next pass can store it again.
                list.Add((TItem)newValue);
            }
            return str;
        }

        #endregion
    }
}
