/*
 * Stores string pairs in a dictionary for lookup and in a parallel list of keys for the order in
 * which they were added; Keys exposes that list read-only.
 */
using System.Collections.Generic;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// String values by name, keeping the order in which the names were added.
    /// </summary>
    public class StringDictionary : IStringDictionary
    {
        private List<string> keys = new List<string>();
        private Dictionary<string, string> values = new Dictionary<string, string>();

        public IStringList Keys
        {
            // A new wrapper on each call, but over the live list, so keys added later show up in
            // it.
            get { return new StringList(keys); }
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public string this[string key]
        {
            get
            {
                // A missing key throws KeyNotFoundException; check Contains first.
                return values[key];
            }
            set
            {
                // Overwriting an existing key keeps its first position in the order.
                if (!values.ContainsKey(key))
                    keys.Add(key);
                values[key] = value;
            }
        }

        public void Add(string key, string value)
        {
            // The dictionary is updated first, so a duplicate key throws ArgumentException before
            // the list grows, and the two stay in step.
            values.Add(key, value);
            keys.Add(key);
        }

        private class StringList : IStringList
        {
            private List<string> items;

            public StringList(List<string> items)
            {
                this.items = items;
            }

            public int Count
            {
                get { return items.Count; }
            }

            public string this[int index]
            {
                get { return items[index]; }
            }
        }
    }
}
