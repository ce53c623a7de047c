/*
 * Routes each REST call to the handler that RestHandlerFactory picks for its path and HTTP method;
 * because IsReusable is false, ASP.NET creates a new instance for each request.
 */
using System;

using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using Newtonsoft.Json;

using CyviRel.Web.Service;
using PRIVITOR;
using PRIVITOR.RestFilters;
using System.Diagnostics;
using PRIVITOR.HttpHandlers;

namespace GARTANO
{
    /// <summary>
    /// Handles the rest requests.
    /// </summary>
    public class PRIVITORRestHandler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Process REST Requests.
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            // The path comes from the restPath request value, with a leading slash added.
            string path = "/" + context.Request["restPath"];

            if (path.EndsWith(".aspx"))
            {
                path = path.Substring(0, path.LastIndexOf('.'));
            }

            HttpHandler handler = RestHandlerFactory.GetRestHandlerInfo(path, context.Request.HttpMethod, context);
            handler.ProcessRequest(context);
        }

        /// <summary>
        /// IsReasuable
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
    }
}
