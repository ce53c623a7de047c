/*
 * Looks up the start of the input in a table, either by single character or by string prefix,
 * stores the found value under name and consumes the matched text. The string constructor groups
 * entries by key length, so Match and Process can cut one prefix per length and test it with a
 * hash lookup. The char constructor keeps the caller's dictionary. Match and Process repeat the
 * same search, so Process expects Match to have succeeded. The shorter constructors set mustMatch
 * true, which makes a failed Match throw instead of returning false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ParserTree
{
    public class DictionaryNode : MatchNode
    {
        /// <summary>
        /// Maps key length to the entries of that length. It is null in char mode, and that null is
        /// how Match and Process pick a mode.
        /// </summary>
        Dictionary<int, Dictionary<string, object>> sDict;
        Dictionary<char, object> cDict;
        bool insensitive;
        string name;

        public DictionaryNode(Dictionary<string, object> dictionary, string name, bool insensitive, bool mustMatch, params IParserNode[] parsers)
            : base(mustMatch, parsers)
        {
            sDict = new Dictionary<int, Dictionary<string, object>>();
            foreach (var kvp in dictionary)
            {
                // The group key uses the length of the original key, before any lowercasing.
                if (!sDict.ContainsKey(kvp.Key.Length))
                {
                    sDict.Add(kvp.Key.Length, new Dictionary<string, object>());
                }
                string s = kvp.Key;
                if (insensitive)
                {
                    s = s.ToLower();
                }
                // A later key that lowercases to the same text overwrites an earlier one.
                sDict[kvp.Key.Length][s] = kvp.Value;
            }
            cDict = null;
            this.name = name;
            this.insensitive = insensitive;
        }

        public DictionaryNode(Dictionary<char, object> dictionary, string name, bool insensitive, bool mustMatch, params IParserNode[] parsers)
            : base(mustMatch, parsers)
        {
            cDict = dictionary;
            if (insensitive)
            {
                // The passed dictionary itself gains lowercased keys next to the originals, e.g.
                // 'A' adds 'a' with the same value. The keys are copied with ToList first because
                // the dictionary is changed during the loop.
                foreach (var c in cDict.Keys.ToList())
                {
                    cDict[char.ToLower(c)] = cDict[c];
                }
            }
            sDict = null;
            this.name = name;
            this.insensitive = insensitive;
        }

        public DictionaryNode(Dictionary<char, object> dictionary, string name, bool insensitive, params IParserNode[] parsers)
            : this(dictionary, name, insensitive, true, parsers)
        {
        }

        public DictionaryNode(Dictionary<char, object> dictionary, string name, params IParserNode[] parsers)
            : this(dictionary, name, false, parsers)
        {
        }

        public DictionaryNode(Dictionary<string, object> dictionary, string name, bool insensitive, params IParserNode[] parsers)
            : this(dictionary, name, insensitive, true, parsers)
        {
        }

        public DictionaryNode(Dictionary<string, object> dictionary, string name, params IParserNode[] parsers)
            : this(dictionary, name, false, parsers)
        {
        }

        public override bool Match(string str)
        {
            bool match = false;
            if (cDict != null)
            {
                if (str.Length == 0)
                {
                    return false;
                }
                char c = str[0];
                if (insensitive)
                {
                    c = char.ToLower(c);
                }
                match = cDict.ContainsKey(c);
            }
            else
            {
                // Groups are tried in enumeration order, and the first length with a hit wins.
                // Inputs shorter than a group's length skip that group.
                foreach (var set in sDict)
                {
                    if (str.Length < set.Key) continue;
                    var sub = str.Substring(0, set.Key);
                    if (insensitive)
                    {
                        sub = sub.ToLower();
                    }
                    if (set.Value.ContainsKey(sub))
                    {
                        match = true;
                        break;
                    }
                }
            }
            // When mustMatch is set, a miss throws ArgumentException. MatchNode.Parse treats that
            // as no match, while Tree and SequentialNode let it propagate.
            if (mustMatch && !match) throw new ArgumentException(String.Format("Cannot parse '{0}'", str));
            return match;
        }

        public override string Process(string str, IDictionary<string, object> tokens)
        {
            if (cDict != null)
            {
                char c = str[0];
                if (insensitive)
                {
                    c = char.ToLower(c);
                }
                tokens[name] = cDict[c];
                return str.Substring(1);
            }
            else
            {
                foreach (var set in sDict)
                {
                    if (str.Length < set.Key) continue;
                    var sub = str.Substring(0, set.Key);
                    if (insensitive)
                    {
                        sub = sub.ToLower();
                    }
                    if (set.Value.ContainsKey(sub))
                    {
                        tokens[name] = set.Value[sub];
                        return str.Substring(set.Key);
                    }
                }
            }
            // Reached only when Process is called on input that Match would have rejected.
            throw new ArgumentException(String.Format("Could not find dictionary entry for {0} even if we reported match!", str));
        }
    }
}
