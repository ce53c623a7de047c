/*
 * Repeats passes over its children until no child matches, letting the first matching child parse
 * in each pass. It optionally stores the number of passes under name.
 */
using System.Collections.Generic;

namespace ParserTree
{
    public class WhileNode : IParserNode
    {
        IParserNode[] children;
        string name;
        public WhileNode(string name, params IParserNode[] children)
        {
            this.children = children;
            this.name=name;
        }

        public WhileNode(params IParserNode[] children): this(null, children)
        {
        }

        #region IParserNode Members

        public bool Match(string str)
        {
            foreach (var child in children)
            {
                if (child.Match(str)) return true;
            }
            return false;
        }

        public string Parse(string str, IDictionary<string, object> tokens)
        {
            int count = 0;
            bool match;
            // A matching child must consume input or stop matching, or the loop does not end. E.g.
            // children 'a' and 'b' on "abax" run three passes and leave "x".
            do
            {
                match = false;
                foreach (var child in children)
                {
                    if (child.Match(str))
                    {
                        str = child.Parse(str, tokens);
                        count++;
                        match = true;
                        break;
                    }
                }
            } while (match);
            // Without a name the count is dropped.
            if (name != null)
            {
                tokens[name] = count;
            }
            return str;
        }

        #endregion
    }
}
