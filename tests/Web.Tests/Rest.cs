using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.Win32;

namespace Web.Tests
{
    /// <summary>
    /// Runs REST requests in-process through ASP.NET: GARTANO's web.config and Global.asax in an
    /// application domain of their own, the request going to REST.axd?restPath=... as the web
    /// server's rewrite of /REST/... sends it. Usage:
    ///   var session = new Rest.Session();            // the session cookie, kept across calls
    ///   var r = Rest.Call("PUT", "/session", "{\"Username\":\"u\",\"Password\":\"p\"}", session);
    ///   Assert.Equal(200, r.Status); var json = JToken.Parse(r.Body);
    /// Headers (Accept, X-Authentication, ...) go in the optional dictionary; a path "~/page?query" asks
    /// for that page instead, and a "LOGON_USER" entry is also that server variable.
    /// </summary>
    public static class Rest
    {
        private static readonly Lazy<Host> host = new Lazy<Host>(() => (Host)CreateHost(typeof(Host), PrepareSite()));

        private static readonly object hostLock = new object();

        /// <summary>
        /// Hosts a site in an application domain of its own, one at a time: Mono's first look-up of the
        /// default domain from this domain (in CreateDomain) is not thread-safe, and test classes run at once.
        /// </summary>
        public static object CreateHost(Type type, string site)
        {
            lock (hostLock)
                return ApplicationHost.CreateApplicationHost(type, "/", site);
        }

        public class Session
        {
            public string Cookie;
        }

        [Serializable]
        public class Response
        {
            public int Status;
            public string Body;
            public string ContentType;
            public string SetCookie;
            public string Location;
        }

        /// <summary>Runs the action in the site's application domain.</summary>
        public static void InSite(CrossAppDomainDelegate action)
        {
            host.Value.Domain.DoCallBack(action);
        }

        public static Response Call(string verb, string path, string body = null, Session session = null, IDictionary<string, string> headers = null)
        {
            var allHeaders = new Dictionary<string, string>(headers ?? new Dictionary<string, string>());
            if (session != null && session.Cookie != null)
                allHeaders["Cookie"] = session.Cookie;
            if (body != null && !allHeaders.ContainsKey("Content-Type"))
                allHeaders["Content-Type"] = "application/json";
            Response response = host.Value.Call(verb, path, body ?? "", allHeaders.ToArray());
            if (session != null && response.SetCookie != null)
                session.Cookie = response.SetCookie.Split(';')[0];
            return response;
        }

        /// <summary>
        /// A copy of GARTANO's root (web.config, Global.asax) with the built assemblies in its bin,
        /// made afresh beside the test assembly.
        /// </summary>
        private static string PrepareSite()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "GARTANO")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");
            if (Directory.Exists(site))
                Directory.Delete(site, true);
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (string file in new[] { "web.config", "Global.asax", "WindowsLogin.aspx", "WebServiceSSO.aspx" })
                File.Copy(Path.Combine(root, "GARTANO", file), Path.Combine(site, file));
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".xml")))
                File.Copy(dll, Path.Combine(site, "bin", Path.GetFileName(dll)));
            // The identity provider that a test starts answers on a port of its own: a running ./start.sh has the data file's.
            string data = Path.Combine(site, "bin", "CyviRelData.xml");
            File.WriteAllText(data, File.ReadAllText(data).Replace("127.0.0.1:8182/", "127.0.0.1:8183/"));
            return site;
        }

        /// <summary>
        /// Runs a request on a thread of its own, as a web server would: Response.End (a redirect) aborts the
        /// thread it runs on, and under Mono that abort is still pending when a test's thread gets back from
        /// the site's domain; the next exception there ends the test runner's work and its results are lost.
        /// The thread ends when the request has ended, or when it is cut short.
        /// </summary>
        public static void Process(HttpWorkerRequest request, WaitHandle done)
        {
            var thread = new Thread(() =>
            {
                HttpRuntime.ProcessRequest(request);
                done.WaitOne();
            });
            thread.Start();
            thread.Join();
        }

        /// <summary>
        /// Keeps named values of an HKLM key, in the site's domain (whose open keys it reads unchanged by
        /// other domains), to put them back when disposed.
        /// </summary>
        public static IDisposable Keep(string path, params string[] names)
        {
            return (IDisposable)host.Value.Domain.CreateInstanceAndUnwrap(typeof(Kept).Assembly.FullName, typeof(Kept).FullName, false, 0, null, new object[] { path, names }, null, null);
        }

        /// <summary>
        /// Named values of an HKLM key as they were, put back when disposed (one that was missing is removed,
        /// and the key with it when it was missing and is left empty): the tests share the machine's
        /// registry with a running ./start.sh.
        /// </summary>
        public class Kept : MarshalByRefObject, IDisposable
        {
            private readonly string path;
            private readonly string missing;
            private readonly Dictionary<string, Tuple<object, RegistryValueKind>> values = new Dictionary<string, Tuple<object, RegistryValueKind>>();

            public Kept(string path, params string[] names)
            {
                this.path = path;
                for (string up = path; up != "" && !Exists(up); up = up.Substring(0, Math.Max(0, up.LastIndexOf('\\'))))
                    missing = up;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    foreach (string name in names)
                    {
                        object value = key == null ? null : key.GetValue(name);
                        values[name] = Tuple.Create(value, value == null ? RegistryValueKind.Unknown : key.GetValueKind(name));
                    }
                }
            }

            public void Dispose()
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    if (key == null)
                        return;
                    foreach (var value in values)
                    {
                        if (value.Value.Item1 == null)
                            key.DeleteValue(value.Key, false);
                        else
                            key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
                    }
                }
                // The keys made since, when they are left empty.
                for (string up = path; missing != null && up.Length >= missing.Length && Empty(up); up = up.Substring(0, up.LastIndexOf('\\')))
                    Registry.LocalMachine.DeleteSubKey(up);
            }

            private static bool Exists(string path)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                    return key != null;
            }

            private static bool Empty(string path)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                    return key != null && key.ValueCount == 0 && key.SubKeyCount == 0;
            }
        }

        public class Host : MarshalByRefObject
        {
            public Response Call(string verb, string path, string body, KeyValuePair<string, string>[] headers)
            {
                string[] parts = path.Split(new[] { '?' }, 2);
                string query = "restPath=" + HttpUtility.UrlEncode(parts[0].TrimStart('/')) + (parts.Length > 1 ? "&" + parts[1] : "");
                bool page = path.StartsWith("~/");
                var request = new Request(page ? parts[0].Substring(2) : "REST.axd", verb, page ? (parts.Length > 1 ? parts[1] : "") : query, body, headers.ToDictionary(h => h.Key, h => h.Value));
                Process(request, request.Done);
                request.Response.Body = Encoding.UTF8.GetString(request.Output.ToArray());
                return request.Response;
            }

            public AppDomain Domain
            {
                get { return AppDomain.CurrentDomain; }
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }
        }

        private class Request : SimpleWorkerRequest
        {
            private string page;
            private string verb;
            private byte[] body;
            private Dictionary<string, string> headers;

            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public readonly MemoryStream Output = new MemoryStream();
            public readonly Response Response = new Response();

            public Request(string page, string verb, string query, string body, Dictionary<string, string> headers)
                : base(page, query, TextWriter.Null)
            {
                this.page = "/" + page;
                this.verb = verb;
                this.body = Encoding.UTF8.GetBytes(body);
                this.headers = headers;
            }

            public override string GetHttpVerbName() { return verb; }

            // The whole page path is the file path (SimpleWorkerRequest would take "a/b/c" as "a" and path info "/b/c").
            public override string GetUriPath() { return page; }

            public override string GetFilePath() { return page; }

            public override string GetPathInfo() { return ""; }

            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderContentLength)
                    return body.Length.ToString();
                string value;
                headers.TryGetValue(GetKnownRequestHeaderName(index), out value);
                return value;
            }

            public override string GetUnknownRequestHeader(string name)
            {
                string value;
                headers.TryGetValue(name, out value);
                return value;
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                return headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
            }

            public override string GetServerVariable(string name)
            {
                string value;
                return name == "LOGON_USER" && headers.TryGetValue(name, out value) ? value : base.GetServerVariable(name);
            }

            public override byte[] GetPreloadedEntityBody() { return body; }

            public override bool IsEntireEntityBodyIsPreloaded() { return true; }

            public override void SendStatus(int statusCode, string statusDescription) { Response.Status = statusCode; }

            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderContentType)
                    Response.ContentType = value;
                else if (index == HeaderSetCookie)
                    Response.SetCookie = value;
                else if (index == HeaderLocation)
                    Response.Location = value;
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
                    Response.SetCookie = value;
                else if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    Response.ContentType = value;
                else if (name.Equals("Location", StringComparison.OrdinalIgnoreCase))
                    Response.Location = value;
            }

            public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

            public override void EndOfRequest() { Done.Set(); }
        }
    }
}
