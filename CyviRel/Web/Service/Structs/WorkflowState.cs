using System;
using System.Collections.Generic;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// A state of a workflow definition; also used for the states reachable from another state.
    /// </summary>
    [Serializable]
    public class WorkflowState
    {
        public int ID;
        public string Name;

        public WorkflowState(CyviRelAPI.State state)
        {
            ID = state.ID;
            Name = state.Name;
        }

        public WorkflowState()
        {
        }

        public static WorkflowState[] ParseCollection(CyviRelAPI.States states)
        {
            List<WorkflowState> list = new List<WorkflowState>();
            foreach (CyviRelAPI.State state in states)
            {
                list.Add(new WorkflowState(state));
            }
            return list.ToArray();
        }
    }
}
