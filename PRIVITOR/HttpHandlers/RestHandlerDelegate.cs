/*
 * Runs one REST call. GetObject checks the session and token limits, takes the session read lock
 * and runs the filters. It then adds the deserialized body to the argument list, runs pre-actions,
 * invokes the handler method and runs post-actions. Actions share the argument list with the
 * handler, and an action with a return value replaces the last argument, which is where the body
 * goes. Methods needing a write lock run upgraded and drop back to the read lock before
 * post-actions, and the read lock is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using System.Xml.Serialization;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Extension;
using System.IO;
using System.Text.RegularExpressions;
using PRIVITOR.Utils;

namespace PRIVITOR.HttpHandlers
{
    public class RestHandlerDelegate : IHandlerDelegate
    {
        public RestHandlerDelegate(object handler, RestMethodInfo method, List<object> parameters, IEnumerable<CyviRel.Web.Service.Extension.IRestFilter> filters, SerializedType inputType)
        {
            Handler = handler;
            Method = method;
            Parameters = parameters;
            Filters = filters;
            InputType = inputType;
        }

        public object GetObject(System.Web.HttpContext context)
        {
            var logicContext = MivaLia.LogicContext.Acquire(context);
            var input = context.Request.InputStream;
            // These checks run before any lock is taken: a read-only session may not call
            // write-locking methods, and a read-only context may only use GET methods.
            if (logicContext.ReadOnlySession && Method.Attribute.RequiresWriteLock)
            {
                throw new UnauthorizedAccessException("Current session is not allowed to modify its state.");
            }

            if (logicContext.ReadOnly && Method.Attribute.Method != "GET")
            {
                throw new UnauthorizedAccessException("Current session is not allowed to modify data.");
            }

            if (logicContext.AuthenticationToken != null)
            {
                // Expiration is compared with UtcNow, so it must be stored as UTC; a token without
                // expiration does not expire here.
                if (logicContext.AuthenticationToken.Expiration.HasValue && DateTime.UtcNow > logicContext.AuthenticationToken.Expiration)
                {
                    throw new UnauthorizedAccessException("Authentication token has expired.");
                }

                if (!String.IsNullOrEmpty(logicContext.AuthenticationToken.URL))
                {
                    // The auth query parameter is removed first, so a token bound to a URL still
                    // matches when it travels in that URL.
                    var url = RestHandlerDelegate.GetTokenlessUrl(context.Request.Url.ToString());
                    if (logicContext.AuthenticationToken.URL != url)
                    {
                        throw new UnauthorizedAccessException("Authentication token does not allow request to this URI.");
                    }
                }

                // The request method is upper-cased before comparing, so the token's Method must
                // be stored in upper case.
                if (!String.IsNullOrEmpty(logicContext.AuthenticationToken.Method) && logicContext.AuthenticationToken.Method != context.Request.HttpMethod.ToUpper())
                {
                    throw new UnauthorizedAccessException("Authentication token does not allow request using this method.");
                }
            }

            object result = null;

            // The read lock is taken only if this thread does not already hold it.
            if (!logicContext.SessionLock.IsReadLockHeld)
            {
                logicContext.SessionLock.EnterReadLock();
            }

            try
            {
                foreach (IRestFilter filter in Filters)
                {
                    // Filters run in order and may replace input through the ref parameter; only
                    // the Stream branch below uses the replaced stream.
                    filter.Filter(Method, context, logicContext, ref input);
                }

                try
                {
                    // The body type decides the argument: a Stream body gets the stream as is, a
                    // typed body is deserialized by the declared input format, and no body adds
                    // nothing.
                    if (typeof(Stream).IsAssignableFrom(Method.Body))
                    {
                        // Simply add the raw input stream as a parameter
                        Parameters.Add(input);
                    }
                    else if (Method.Body != null && InputType == SerializedType.JSON)
                    {
                        var serializer = RestHandlerFactory.GetJsonSerializer();
                        // Rewound because a filter or an earlier reader may have left the stream
                        // at its end.
                        context.Request.InputStream.Position = 0;
                        var reader = new JsonTextReader(new StreamReader(context.Request.InputStream));
                        Parameters.Add(serializer.Deserialize(reader, Method.Body));
                    }
                    else if (Method.Body != null && InputType == SerializedType.XML)
                    {
                        var serializer = new XmlSerializer(Method.Body);
                        // Rewound as for JSON.
                        context.Request.InputStream.Position = 0;
                        Parameters.Add(serializer.Deserialize(context.Request.InputStream));
                    }
                }
                catch (System.Runtime.Serialization.SerializationException ex)
                {
                    // Only SerializationException becomes ArgumentException; other deserializer
                    // errors pass through unchanged.
                    throw new ArgumentException("Malformed body", ex);
                }

                foreach (var restAction in Method.PreActions)
                {
                    ExecuteAction(restAction, Parameters, context, logicContext);
                }

                // Only a RestHandler gets the contexts set here; other handler objects receive
                // nothing.
                if (Handler is RestHandler)
                {
                    RestHandler restHandler = (RestHandler)Handler;
                    restHandler.HttpContext = context;
                    restHandler.LogicContext = logicContext;
                }

                if (Method.Attribute.RequiresWriteLock)
                {
                    // The upgrade comes after the pre-actions, so these run under the read lock
                    // only.
                    logicContext.UpgradeToWriter();
                }

                try
                {
                    // Reflection wraps exceptions thrown by the handler in
                    // TargetInvocationException.
                    result = Method.Method.Invoke(Handler, Parameters.ToArray());
                }
                finally
                {
                    // Downgrades in finally so a failing handler does not leave the write lock
                    // held.
                    if (Method.Attribute.RequiresWriteLock)
                    {
                        logicContext.DowngradeToReader();
                    }
                }

                foreach (var restAction in Method.PostActions)
                {
                    ExecuteAction(restAction, Parameters, context, logicContext);
                }
            }
            finally
            {
                if (logicContext.SessionLock.IsReadLockHeld)
                {
                    logicContext.SessionLock.ExitReadLock();
                }
            }

            return result;
        }

        private static string GetTokenlessUrl(string url)
        {
            // In the first alternative the leading delimiter is put back and the trailing &
            // dropped; in the last-parameter alternative delim is unmatched, so the substitution
            // is empty.
            return Regex.Replace(
                // Remove first two parts "?", "auth=", "...", "&" / "&", "auth=", "...", "&" / "?", "auth=", "..." 
                url, @"(?:(?<delim>[?&])auth=[\w-_]+&|[?&]auth=[\w-_]+$)", "${delim}"
            );
        }

        private void ExecuteAction(RestActionInfo restAction, List<object> parameters, HttpContext context, CyviRel.Web.Service.Extension.ILogicContext logicContext)
        {
            // Each action gets a fresh instance from its parameterless constructor, so no state
            // carries over between actions or requests.
            var restActionInstance = restAction.TypeConstructor.Invoke(null);
            if (restActionInstance is CyviRel.Web.Service.Extension.IRestHandler)
            {
                var handler = (CyviRel.Web.Service.Extension.IRestHandler)restActionInstance;
                handler.HttpContext = context;
                // LogicContext is set after HttpContext; for RestHandlerBase this also builds its
                // parser.
                handler.LogicContext = logicContext;
            }

            // The action gets the same arguments as the handler, including the body if one was
            // added.
            var result = restAction.Method.Invoke(restActionInstance, parameters.ToArray());

            if (restAction.Method.ReturnType != typeof(void))
            {
                // Example: arguments [id, body] and an action returning body2 give [id, body2];
                // the last slot is replaced even when no body was added, and an empty list throws
                // ArgumentOutOfRangeException.
                parameters[parameters.Count - 1] = result;
            }
        }

        public object Handler
        {
            get;
            private set;
        }

        public RestMethodInfo Method
        {
            get;
            private set;
        }

        public System.Collections.Generic.List<object> Parameters
        {
            get;
            private set;
        }

        public System.Collections.Generic.IEnumerable<IRestFilter> Filters
        {
            get;
            private set;
        }

        public SerializedType InputType
        {
            get;
            private set;
        }
    }
}
