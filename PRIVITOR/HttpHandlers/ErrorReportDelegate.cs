/*
 * Handler delegate that only reports an earlier exception: asking it for a result rethrows that
 * exception wrapped in WrappedException, and it reports no REST method.
 */
using System;
using CyviRel.Web.Service;
using System.Web;

namespace PRIVITOR.HttpHandlers
{
    public class ErrorReportDelegate : IHandlerDelegate
    {
        private Exception exception;

        public ErrorReportDelegate(Exception exception)
        {
            this.exception = exception;
        }

        public object GetObject(HttpContext context)
        {
            throw new WrappedException(this.exception);
        }

        public RestMethodInfo Method
        {
            get { return null; }
        }
    }
}
