/*
 * Wraps CyviRelAPI associated property definitions in a serializable form that keeps only the
 * property definition ID and its required flag.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
    [Serializable]
    public class AssociatedPropertyDef
    {
        public int PropertyDef;
        [DefaultValue(false)]
        public bool Required;

        public AssociatedPropertyDef(CyviRelAPI.AssociatedPropertyDef def)
        {
            this.PropertyDef = def.PropertyDef;
            Required = def.Required;
        }

        /// <summary>
        /// Leaves PropertyDef at 0 and Required at false.
        /// </summary>
        public AssociatedPropertyDef()
        {
        }

        /// <summary>
        /// Converts each item in enumeration order, so the array matches the order of the source
        /// collection; an empty collection gives an empty array.
        /// </summary>
        public static AssociatedPropertyDef[] ParseCollection(CyviRelAPI.AssociatedPropertyDefs collection)
        {
            List<AssociatedPropertyDef> result = new List<AssociatedPropertyDef>();

            foreach (CyviRelAPI.AssociatedPropertyDef pdef in collection)
            {
                result.Add(new AssociatedPropertyDef(pdef));
            }
            return result.ToArray();
        }
    }
}
