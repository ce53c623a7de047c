/*
 * Holds a yes/no value together with a free-text comment.
 */
using System;

namespace CyviRel.Web.Service.Structs
{
    [Serializable]
    public class AssignmentState
    {
        public bool Value;
        public string Comment;

        public AssignmentState()
        {
        }
    }
}
