/*
 * A serializable node of an exception chain, holding a name, a message, an optional parsed stack,
 * an optional inner node and an optional error code.
 */
using System.Collections.Generic;
using CyviRel.Web.Service;

namespace PRIVITOR
{
    public class RESTException
    {
        public string Name { get; set; }
        public string Message { get; set; }
        public List<StackTraceElement> Stack { get; set; }
        public RESTException InnerException { get; set; }

        public string ErrorCode { get; set; }
    }
}
