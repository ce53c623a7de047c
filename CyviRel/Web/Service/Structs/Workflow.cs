using System;
using System.Collections.Generic;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// A workflow definition as the client sees it.
    /// </summary>
    [Serializable]
    public class Workflow
    {
        public int ID;
        public string Name;

        /// <summary>
        /// The class the workflow is bound to; -3 means any class.
        /// </summary>
        public int ObjectClass;

        public Workflow(CyviRelAPI.Workflow workflow)
        {
            ID = workflow.ID;
            Name = workflow.Name;
            ObjectClass = workflow.ObjectClass;
        }

        public Workflow()
        {
        }

        public static Workflow[] ParseCollection(CyviRelAPI.Workflows workflows)
        {
            List<Workflow> list = new List<Workflow>();
            foreach (CyviRelAPI.Workflow workflow in workflows)
            {
                list.Add(new Workflow(workflow));
            }
            return list.ToArray();
        }
    }
}
