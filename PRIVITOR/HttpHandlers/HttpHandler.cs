/*
 * An ASP.NET handler that runs one REST call through an IHandlerDelegate and writes the result as
 * JSON or XML. ProcessRequest picks the format from the Accept header, applies a referrer-based
 * host check, invokes the delegate, and then applies the method attribute's raw-output and cache
 * settings. Any exception becomes a RESTError with a matching HTTP status, which is written out
 * the same way as a normal result. StreamResponse applies HttpStatus objects, unwraps Union values
 * and serializes whatever is left.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using MivaLia;
using PRIVITOR.RestFilters;
using Newtonsoft.Json;

namespace PRIVITOR.HttpHandlers
{
    public class HttpHandler : System.Web.IHttpHandler, System.Web.SessionState.IRequiresSessionState, System.Web.SessionState.IReadOnlySessionState
    {
        /// <summary>
        /// Within this class, Path is used only as the URL recorded in a RESTError.
        /// </summary>
        public HttpHandler(IHandlerDelegate handlerDelegate, string path)
        {
            this.handlerDelegate = handlerDelegate;
            Path = path;
        }

        /// <summary>
        /// What do we return for this request. 
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// The delegate action that does the actual work.
        /// </summary>
        public IHandlerDelegate handlerDelegate { get; private set; }

        public void ProcessRequest(System.Web.HttpContext context)
        {
            // The format is resolved before the try block, so the error path uses the same format
            // the client asked for.
            SerializedType output = ResolveOutputType(context);
            object outputObject;
            try
            {
                // Check to see that cross site request are disabled
                if (System.Web.HttpContext.Current.Session["Host"] == null && System.Web.HttpContext.Current.Request.UrlReferrer != null)
                {
                    // The referrer URL is lowercased so the login.aspx match ignores case. The
                    // host comparison is exact. Once Session["Host"] is set, this block is skipped
                    // on later requests in the same session.
                    var loginUrl = System.Web.HttpContext.Current.Request.UrlReferrer.ToString().ToLower();
                    var localUrl = System.Web.HttpContext.Current.Request.UrlReferrer.Host;
                    // Only the site's own login page names the trusted host.
                    if (loginUrl.Contains("login.aspx") && localUrl == System.Web.HttpContext.Current.Request.Url.Host)
                    {
                        System.Web.HttpContext.Current.Session["Host"] = localUrl;
                    }
                }
                // Once a host is recorded and the option is on, a request whose referrer host
                // differs is rejected. The throw goes to the catch below and becomes a RESTError.
                // Requests without a referrer pass this check.
                if (System.Web.HttpContext.Current.Session["Host"] != null && MivaLia.Options.Default.CrossSiteRequestsDisabled)
                {
                    if (System.Web.HttpContext.Current.Request.UrlReferrer != null)
                    {
                        var local = System.Web.HttpContext.Current.Session["Host"].ToString();
                        var external = System.Web.HttpContext.Current.Request.UrlReferrer.Host;
                        if (local != external)
                        {
                            throw new InvalidOperationException("Cross-site requests are disabled");
                        }
                    }
                }
                // Invoke with parameters.
                outputObject = handlerDelegate.GetObject(context);

                // Method may be null. In that case the negotiated format and the default caching
                // are kept.
                if (handlerDelegate.Method != null)
                {
                    // StreamResponse serializes only XML and JSON, so with RAW it writes no body
                    // itself.
                    if (handlerDelegate.Method.Attribute.RawOutput)
                    {
                        output = SerializedType.RAW;
                    }
                    // When caching is not allowed, the response gets an expiry about a year in the
                    // past, a zero max-age and revalidation for all caches.
                    if (!handlerDelegate.Method.Attribute.Cache)
                    {
                        // Stop caching....
                        var fiveYearsTimeSpan = TimeSpan.FromDays(366);
                        var pastDateTime = DateTime.Now.Subtract(fiveYearsTimeSpan);
                        context.Response.Cache.SetExpires(pastDateTime);
                        context.Response.Cache.SetMaxAge(TimeSpan.FromSeconds(0));
                        context.Response.Cache.SetRevalidation(System.Web.HttpCacheRevalidation.AllCaches);
                    }
                }

            }
            catch (Exception e)
            {
                // Only one wrapping layer is removed, so the status and message describe the
                // exception one level down.
                if (e is TargetInvocationException || e is WrappedException)
                {
                    e = e.InnerException;
                }
                // RESTError maps the exception type to a status code. The login flags are filled
                // in next from the acquired LogicContext.
                var error = new RESTError(Path, context.Request.HttpMethod, e);
                try
                {
                    var logicContext = LogicContext.Acquire(context);
                    error.InitFromContext(logicContext);
                    // If the inner node's ErrorCode equals "(0190)", the context is logged out by
                    // calling LogOut with true.
                    if (error.Exception.InnerException != null && error.Exception.InnerException.ErrorCode == "(0190)")
                    {
                        // E_SERVER_SESSIONEXPIRED
                        logicContext.LogOut(true);
                    }
                }
                catch (Exception)
                {
                    // The request's own credentials failed; the error goes out without the login
                    // state.
                }
                // The error replaces the result, so it is serialized in the negotiated format just
                // like a normal response.
                outputObject = error;

                // Set the http status code and don't catch the exception here, since we want IIS to play nice.
                context.Response.StatusCode = error.Status;

                // Try to allow a .NET 3.5 DLL.
                var tryAvoidIISErrorsProperty = context.Response.GetType().GetProperty("TrySkipIisCustomErrors");
                // TrySkipIisCustomErrors is set through reflection, and only when the response
                // type has that property, so IIS sends this error body instead of its own error
                // page.
                if (tryAvoidIISErrorsProperty != null)
                {
                    tryAvoidIISErrorsProperty.SetValue(context.Response, true, null);
                }
            }

            // This runs on both the success path and the error path.
            StreamResponse(context, output, outputObject);
        }

        /// <summary>
        /// An HttpStatus only sets the status code and produces no body, e.g. a 204. A Union is
        /// unwrapped to its Value before serialization. A null output writes nothing.
        /// </summary>
        private void StreamResponse(System.Web.HttpContext context, SerializedType output, object outputObject)
        {
            // Check status first..

            // Resolve 204 status.
            if (outputObject is CyviRel.Web.Service.Structs.HttpStatus)
            {
                var outputWithStatus = (CyviRel.Web.Service.Structs.HttpStatus)outputObject;
                context.Response.StatusCode = outputWithStatus.Status;
                outputObject = null;
            }

            // Check output object for emptines
            if (outputObject != null)
            {
                if (outputObject is CyviRel.Web.Service.Structs.Union)
                {
                    var union = (CyviRel.Web.Service.Structs.Union)outputObject;
                    outputObject = union.Value;
                }

                if (output == SerializedType.XML)
                {
                    context.Response.ContentType = "application/xml";
                    // XmlSerializer is built for the runtime type, so derived types serialize with
                    // their own members.
                    XmlSerializer xs = new XmlSerializer(outputObject.GetType());
                    xs.Serialize(context.Response.Output, outputObject);
                }
                else if (output == SerializedType.JSON)
                {
                    context.Response.ContentType = "application/json";
                    // Null and default-valued members are left out of the JSON.
                    var jsonSerializer = RestHandlerFactory.GetJsonSerializer();
                    jsonSerializer.NullValueHandling = NullValueHandling.Ignore;
                    jsonSerializer.DefaultValueHandling = DefaultValueHandling.Ignore;
                    var writer = new JsonTextWriter(context.Response.Output);
                    // A missing Minified setting converts to false, so the output is indented
                    // unless the setting is "true".
                    if (!Convert.ToBoolean(ConfigurationManager.AppSettings["Minified"]))
                        writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                    jsonSerializer.Serialize(writer, outputObject);
                }
            }
        }

        /// <summary>
        /// JSON is chosen whenever any Accept entry contains "/json". XML is chosen only when some
        /// entry contains "/xml" and none contains "/json". With no header, or neither match, the
        /// result is JSON. For example, "application/xml, application/json" gives JSON.
        /// </summary>
        private static SerializedType ResolveOutputType(System.Web.HttpContext context)
        {
            SerializedType output;
            string[] acceptTypes = context.Request.AcceptTypes;
            bool hasJson = false;
            bool hasXml = false;
            if (acceptTypes != null)
            {
                foreach (var a in acceptTypes)
                {
                    if (a.Contains("/json"))
                    {
                        hasJson = true;
                    }
                    else if (a.Contains("/xml"))
                    {
                        hasXml = true;
                    }
                }
            }
            if (hasJson)
            {
                output = SerializedType.JSON;
            }
            else if (hasXml)
            {
                output = SerializedType.XML;
            }
            else
            {
                output = SerializedType.JSON;
            }
            return output;
        }

        /// <summary>
        /// Returning false tells ASP.NET not to reuse this instance for another request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
    }    
}
