using System.Collections.Generic;
using CyviRelAPI;

namespace PRIVITOR.Comparers
{
    /// <summary>
    /// Orders object versions by title for ObjectVersions.Sort, using string.CompareTo like INameComparer.
    /// </summary>
    public class ObjectComparer : IObjectComparer, IComparer<ObjectVersion>
    {
        public int Compare(ObjectVersion a, ObjectVersion b)
        {
            return a.Title.CompareTo(b.Title);
        }
    }
}
