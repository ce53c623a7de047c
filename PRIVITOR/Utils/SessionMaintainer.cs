using System.Collections.Concurrent;
using MivaLia;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// Per-session cache of folder listings by path, kept in the session under one key.
    /// </summary>
    public class SessionMaintainer
    {
        private const string SessionKey = "SessionMaintainer";

        private LogicContext logicContext;

        public SessionMaintainer(LogicContext logicContext)
        {
            this.logicContext = logicContext;
        }

        private ConcurrentDictionary<string, object> Items
        {
            get
            {
                return (ConcurrentDictionary<string, object>)logicContext.Session.GetOrAdd(SessionKey, key => new ConcurrentDictionary<string, object>());
            }
        }

        public object this[string path]
        {
            get
            {
                object value;
                Items.TryGetValue(path, out value);
                return value;
            }
            set
            {
                Items[path] = value;
            }
        }

        /// <summary>
        /// Drops the cached listings, leaving the rest of the session.
        /// </summary>
        public void ClearItems()
        {
            logicContext.Session.Remove(SessionKey);
        }
    }
}
