using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Web.Service.Structs
{
    [Serializable]
    public class ClassGroup
    {
        public string Name;
        public ObjectClass[] Classes;


        public ClassGroup(CyviRelAPI.ClassGroup group, ObjectClass[] classes)
        {
            Dictionary<int, ObjectClass> cs = new Dictionary<int, ObjectClass>();
            foreach (ObjectClass o in classes)
            {
                cs[o.ID] = o;
            }
            Construct(group, cs);
        }
        public ClassGroup(CyviRelAPI.ClassGroup group, Dictionary<int,ObjectClass> classes)
        {
            Construct(group, classes);
        }

        // to save from copy paste in difference constructors
        protected void Construct(CyviRelAPI.ClassGroup group, Dictionary<int, ObjectClass> classes)
        {
            // add all the defined classes
            List<ObjectClass> cs = new List<ObjectClass>(group.Members.Count);
            ObjectClass oc = null;
            foreach (int member in group.Members)
            {
                oc = null;
                bool found = classes.TryGetValue(member, out oc);
                if (found) cs.Add(oc);
            }
            Classes = cs.ToArray();
            Name = group.Name;
        }

        // To be used only internally
        protected ClassGroup() { }
        /// <summary>
        /// Every class ends up either in a named group or in the unnamed remainder group appended
        /// last, which is added even when empty.
        /// </summary>
        public static ClassGroup[] ParseCollection(CyviRelAPI.ClassGroups collection, ObjectClass[] classes)
        {   // the first of the two follows a dictionary of all unprocessed classes
            // by removing each processed one this leaves it with definitely all classes
            // created via a group it can then generate a remainder "" group

            // for building a dictionary we'll use lookup
            Dictionary<int, ObjectClass> lookup = new Dictionary<int, ObjectClass>(classes.Length);
            // for leaving the classes out of groups
            Dictionary<int, ObjectClass> unprocessed = new Dictionary<int, ObjectClass>(classes.Length);

            // populate the dictionaries
            foreach (ObjectClass c in classes)
            {
                lookup[c.ID] = c;
                unprocessed[c.ID] = c;
            }

            // go through all groups, removing the fetched classes from the unprocessed dictionary
            // and creating groups as we go.
            List<ClassGroup> groups = new List<ClassGroup>();
            foreach (CyviRelAPI.ClassGroup g in collection)
            {
                foreach (int i in g.Members)
                {
                    // Setting to null keeps the key; a member ID not among the classes adds a null
                    // entry, which the remainder loop ignores.
                    unprocessed[i] = null;
                }
                groups.Add(new ClassGroup(g, lookup));
            }

            // create a remainder group
            ClassGroup r = new ClassGroup();
            List<ObjectClass> l = new List<ObjectClass>(unprocessed.Count);
            foreach(ObjectClass c in unprocessed.Values)
            {
                if (c != null) l.Add(c);
            }
            r.Classes = l.ToArray();
            r.Name = "";
            groups.Add(r);

            // return
            return groups.ToArray();
        }
    }
}
