using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Extension;
using PRIVITOR.HttpHandlers;
using PRIVITOR.RestFilters;
using PRIVITOR.Utils;

namespace PRIVITOR
{
    /// <summary>
    /// The route table of the REST API. It finds the [RestMethod] routes of the RestHandler
    /// subclasses, compiles their URL templates, picks the route for a path and verb, and binds
    /// the captured values, in order, to the method's parameters; a parameter after them takes
    /// the request body.
    /// </summary>
    /// <remarks>
    /// Template tokens: (int:x), (ver:x), (bool:x), (id:x), (str:x) and (:x) match one segment of
    /// their kind; (*x) matches one or more segments, (path) none or more; (type), (objectid), (version),
    /// (file) and (id) match what IDParser reads. A "/(version)" may be left out of the URL. Any
    /// other group is a regular expression of its own, and also a capture.
    /// </remarks>
    public class RestHandlerFactory
    {
        private const string Guid = @"\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?";

        private static readonly Dictionary<string, string> tokens = new Dictionary<string, string>
        {
            { "int", @"(-?\d+)" },
            { "ver", @"(latest|-?\d+)" },
            { "bool", @"(true|false)" },
            { "id", @"([^/]+)" },
            { "str", @"([^/]+)" },
            { "", @"([^/]+)" },
            { "*", @"(.+)" },
            { "(type)", @"(-?\d+|guid)" },
            { "(objectid)", @"(-?\d+|e[^/]+|" + Guid + ")" },
            { "/(version)", @"(/latest|/-?\d+)?" },
            { "(file)", @"(-?\d+|" + Guid + ")" },
            { "(id)", @"([^/]+)" },
            { "/(path)", @"(?:/(.+))?" },
        };

        private static readonly Regex tokenRegex = new Regex(@"/\((?:version|path)\)|\((type|objectid|file|id)\)|\((int|ver|bool|id|str|):[^)]*\)|\(\*[^)]*\)", RegexOptions.Compiled);

        private static List<IRestFilter> filters = new List<IRestFilter> { new SecurityFilter() };

        private static List<RestUrlInfo> routes;

        /// <summary>
        /// Turns a URL template into the regular expression of a whole path.
        /// </summary>
        private static string CompileTemplate(string template)
        {
            string pattern = tokenRegex.Replace(template, m =>
                m.Value.StartsWith("(*") ? tokens["*"]
                : m.Groups[2].Success ? tokens[m.Groups[2].Value]
                : tokens[m.Value]);
            return "^" + pattern + "/?$";
        }

        /// <summary>
        /// The routes, most literal first, so that ".../files/content" wins over ".../files/(file)".
        /// </summary>
        private static List<RestUrlInfo> Routes
        {
            get
            {
                if (routes == null)
                {
                    routes = FindRoutes(typeof(RestHandler).Assembly);
                }
                return routes;
            }
        }

        private static List<RestUrlInfo> FindRoutes(Assembly assembly)
        {
            var urls = new Dictionary<string, RestUrlInfo>();
            var literalLengths = new Dictionary<RestUrlInfo, int>();
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(RestHandler)) && !t.IsAbstract))
            {
                ConstructorInfo constructor = type.GetConstructor(Type.EmptyTypes);
                foreach (MethodInfo method in type.GetMethods())
                {
                    foreach (RestMethodAttribute attribute in method.GetCustomAttributes(typeof(RestMethodAttribute), false))
                    {
                        string key = attribute.Extension + " " + attribute.Pattern;
                        RestUrlInfo url;
                        if (!urls.TryGetValue(key, out url))
                        {
                            url = new RestUrlInfo(CompileTemplate(attribute.Pattern));
                            urls[key] = url;
                            literalLengths[url] = Regex.Replace(attribute.Pattern, @"\([^)]*\)", "").Length;
                        }
                        if (url.Methods.ContainsKey(attribute.Method))
                        {
                            continue;
                        }
                        ParameterInfo[] parameters = method.GetParameters();
                        Type body = parameters.Length > url.Parameters ? parameters[parameters.Length - 1].ParameterType : null;
                        url.Methods[attribute.Method] = new RestMethodInfo(type, constructor, method, body, attribute, attribute.Extension);
                    }
                }
            }
            List<RestUrlInfo> result = urls.Values.OrderByDescending(u => literalLengths[u]).ToList();
            AddActions(assembly, result);
            return result;
        }

        /// <summary>
        /// Attaches the [RestPreAction] and [RestPostAction] methods of IRestHandler classes to the
        /// routes their URL and verb name.
        /// </summary>
        private static void AddActions(Assembly assembly, List<RestUrlInfo> urls)
        {
            foreach (Type type in assembly.GetTypes().Where(t => typeof(IRestHandler).IsAssignableFrom(t) && !t.IsAbstract))
            {
                foreach (MethodInfo method in type.GetMethods())
                {
                    var action = new RestActionInfo(method, type.GetConstructor(Type.EmptyTypes), null);
                    foreach (RestPreActionAttribute pre in method.GetCustomAttributes(typeof(RestPreActionAttribute), false))
                    {
                        foreach (RestMethodInfo target in FindMethods(urls, pre.Url, pre.Method))
                            target.AddPreAction(action);
                    }
                    foreach (RestPostActionAttribute post in method.GetCustomAttributes(typeof(RestPostActionAttribute), false))
                    {
                        foreach (RestMethodInfo target in FindMethods(urls, post.Url, post.Method))
                            target.AddPostAction(action);
                    }
                }
            }
        }

        private static IEnumerable<RestMethodInfo> FindMethods(List<RestUrlInfo> urls, string pattern, string verb)
        {
            return urls.SelectMany(u => u.Methods.Values)
                .Where(m => m.Attribute.Pattern == pattern && m.Attribute.Method == (verb ?? "GET"));
        }

        /// <summary>
        /// Finds the route for a path and verb and builds the delegate that runs it. An unknown
        /// path gives NotFoundException, a known path without the verb NotSupportedException.
        /// </summary>
        private static RestHandlerDelegate CreateDelegate(string path, string httpMethod, HttpContext ctx, bool extensions, SerializedType inputType)
        {
            bool pathFound = false;
            // A route that matches the path with no optional group left out wins over one that needs it left out.
            foreach (var route in Routes.Select(u => new { Url = u, Match = u.Pattern.Match(path) })
                .OrderBy(r => r.Match.Groups.Cast<Group>().Any(g => !g.Success)))
            {
                RestUrlInfo url = route.Url;
                Match match = route.Match;
                if (!match.Success)
                {
                    continue;
                }
                pathFound = true;
                RestMethodInfo method;
                if (!url.Methods.TryGetValue(httpMethod, out method) || (method.Extension != null && !extensions))
                {
                    continue;
                }
                var parameters = new List<object>();
                for (int i = 1; i < match.Groups.Count; ++i)
                {
                    string value = match.Groups[i].Value;
                    parameters.Add(method.Attribute.CaseSensitiveParameters ? value : value.ToLowerInvariant());
                }
                if (method.Body != null && typeof(System.IO.Stream).IsAssignableFrom(method.Body))
                {
                    inputType = SerializedType.RAW;
                }
                object handler = method.TypeConstructor.Invoke(null);
                return new RestHandlerDelegate(handler, method, parameters, filters, inputType);
            }
            if (pathFound)
            {
                throw new NotSupportedException(String.Format("Method {0} is not supported for {1}", httpMethod, path));
            }
            throw new NotFoundException(String.Format("No REST method for {0}", path));
        }

        /// <summary>
        /// The HTTP handler for a REST request. The verb can be overridden with "_method"; a
        /// failure to find the route is reported by the handler as a RESTError.
        /// </summary>
        public static HttpHandler GetRestHandlerInfo(string path, string httpMethod, HttpContext ctx)
        {
            try
            {
                string verb = (ctx.Request.QueryString["_method"] ?? httpMethod).ToUpperInvariant();
                string contentType = ctx.Request.ContentType ?? "";
                SerializedType inputType = contentType.Contains("/xml") ? SerializedType.XML : SerializedType.JSON;
                return new HttpHandler(CreateDelegate(path, verb, ctx, Helper.GARTANOCompatibility, inputType), path);
            }
            catch (Exception e)
            {
                return new HttpHandler(new ErrorReportDelegate(e), path);
            }
        }

        /// <summary>
        /// Runs a REST method inside the process and returns its result as it is. The calling page
        /// counts as the GARTANO extension.
        /// </summary>
        public object GetObject(string path, string httpMethod, HttpContext ctx, SerializedType inputType)
        {
            return CreateDelegate(path, httpMethod.ToUpperInvariant(), ctx, true, inputType).GetObject(ctx);
        }

        /// <summary>
        /// A new serializer for each use, since callers change its settings.
        /// </summary>
        public static JsonSerializer GetJsonSerializer()
        {
            return new JsonSerializer();
        }

        /// <summary>
        /// Puts a filter before the others.
        /// </summary>
        public static void PrependFilter(IRestFilter filter)
        {
            filters.Insert(0, filter);
        }
    }
}
