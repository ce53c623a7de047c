/*
 * A per-session key/value store over a concurrent dictionary. The indexer setter and Clear refuse
 * writes once IsReadOnly is set, while Remove, SaveCalculatedValue, StoreConstant and GetOrAdd
 * write regardless of that flag. No member here takes the exposed reader/writer lock, so callers
 * must coordinate with it themselves.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PRIVITOR.Utils
{
    public class PRIVITORSession
    {
        /// <summary>
        /// Static, so one object is shared by every instance; nothing in this class locks on it.
        /// </summary>
        public static readonly object GlobalSessionLock = new object();

        public ReaderWriterLockSlim Lock {
            get {
                return this.sessionLock;
            }
        }

        private ConcurrentDictionary<string, object> dictionary = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// With NoRecursion, a thread that re-enters the lock while already holding it gets a
        /// LockRecursionException.
        /// </summary>
        private ReaderWriterLockSlim sessionLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        public PRIVITORSession()
        {
        }

        public object Remove(string key)
        {
            object obj;
            this.dictionary.TryRemove(key, out obj);
            return obj;
        }

        public object this[string key]
        {
            get
            {
                object obj;
                // A missing key returns null, so an absent key and a stored null look the same.
                if (this.dictionary.TryGetValue(key, out obj))
                    return obj;
                else
                    return null;
            }
            set
            {
                if (this.IsReadOnly)
                    throw new NotSupportedException("The collection is read-only.");
                this.dictionary[key] = value;
            }
        }

        public void SaveCalculatedValue(string key, object value)
        {
            this.dictionary[key] = value;
        }

        public void StoreConstant(string key, object value)
        {
            this.dictionary[key] = value;
        }

        public object GetOrAdd(string key, Func<string, object> factory)
        {
            // Under concurrent calls the factory may run more than once for a key, but only one
            // result is stored and returned to all callers.
            return this.dictionary.GetOrAdd(key, factory);
        }

        public void Clear()
        {
            if (this.IsReadOnly)
                throw new NotSupportedException("The collection is read-only.");
            this.dictionary.Clear();
        }

        public bool IsReadOnly
        {
            get;
            set;
        }
    }
}
