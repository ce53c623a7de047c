/*
 * Serves installed client applications over REST: it lists them, describes one, returns one's raw
 * resources, and bundles one environment's script files into a single JavaScript response. Every
 * endpoint looks the application up in ApplicationCache.Default, passing the handler's
 * LogicContext. The script endpoint wraps the joined files in an anonymous function. It ends by
 * handing a functions object either to a checked JSONP callback or to a loaded event named after
 * the application's guid.
 */
using CyviRel.Web.Service.Structs;
using PRIVITOR.Applications;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PRIVITOR.RestHandlers
{
    public class ApplicationHandler : RestHandler
    {
        [RestMethod("/applications/(:guid)/scripts/(:environment)", Method = "GET", RawOutput = true)]
        public void GetApplicationScripts(string guid, string environment)
        {
            var provider = ApplicationCache.Default.GetApplication(guid, LogicContext);
            if (provider == null)
                throw new NotFoundException(String.Format("Application {0} not found", guid));
            var app = provider.ApplicationInfo;
            // SingleOrDefault throws if two modules share the environment. With none, the method
            // returns before setting a content type, so the response body is empty.
            var module = app.Modules.SingleOrDefault(m => m.Environment == environment);
            if (module == null)
                return;

            HttpContext.Response.ContentType = "text/javascript";
            var output = HttpContext.Response.Output;

            // Argument 0, the guid, is unused by the format. {1} appends the newline and {{ yields
            // a literal brace, giving "(function() {" followed by a line break.
            output.Write("(function() {{{1}", app.Guid, Environment.NewLine);	// start of anon scope

            foreach (var filename in module.Files)
            {
                var stream = provider.GetResource(filename);
                using (var reader = new StreamReader(stream))
                {
                    // Each file is copied in chunks of 0x80000 (524,288) characters. Disposing the
                    // reader also disposes the resource stream.
                    var buffer = new char[0x80000];
                    int readLen;
                    while ((readLen = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, readLen);
                    }
                }
            }

            output.WriteLine("var functions = {};");
            // OnNewShellUI is exposed only when the joined scripts defined it as a function inside
            // the scope.
            output.WriteLine("if( typeof OnNewShellUI === \"function\" ) functions.OnNewShellUI = OnNewShellUI;");

            var jsonp = HttpContext.Request.QueryString["jsonp"];
            // The callback name must be a JavaScript identifier or dotted path, such as "cb" or
            // "app.load". Anything else, like "alert(1)", is dropped, and the event form is used
            // instead.
            if (!String.IsNullOrEmpty(jsonp) && !Regex.IsMatch(jsonp, @"^[A-Za-z_$][A-Za-z0-9_$.]*$"))
                jsonp = null;
            if (String.IsNullOrEmpty(jsonp))
            {
                output.WriteLine("GARTANO.UIExt.Applications.events.emit( 'loaded-{0}', {{", app.Guid);
            }
            else
            {
                output.WriteLine("{0}({{", jsonp);
            }
            output.WriteLine("functions: functions");
            output.WriteLine("});");    // End of module


            output.WriteLine("})();");  // end of anon scope
        }

        [RestMethod("/applications", Method = "GET")]
        public IEnumerable<Application> getApplications()
        {
            var apps = ApplicationCache.Default.GetApplications(LogicContext, false);
            // Returns the ApplicationInfo of each cached provider, in the dictionary's enumeration
            // order.
            return apps.Providers.Values.Select(p => p.ApplicationInfo);
        }

        [RestMethod("/applications/(:guid)", Method = "GET")]
        public Application GetApplication(string guid)
        {
            var app = ApplicationCache.Default.GetApplication(guid, LogicContext);
            // An unknown application is not found, here as in the scripts and resources endpoints.
            if (app == null)
                throw new NotFoundException(String.Format("Application {0} not found", guid));
            return app.ApplicationInfo;
        }

        [RestMethod("/applications/(:guid)/resources/(path)", Method = "GET", RawOutput = true)]
        public void GetResource(string guid, string path)
        {
            var app = ApplicationCache.Default.GetApplication(guid, LogicContext);
            if (app == null)
                throw new NotFoundException(String.Format("Application {0} not found", guid));
            HttpContext.Response.ContentType = ApplicationContentType(path);
            app.WriteTo(path, HttpContext.Response.OutputStream);
        }

        /// <summary>
        /// The switch is an ordinal, case-sensitive match. So "logo.PNG" or a path without an
        /// extension falls through to application/octet-stream.
        /// </summary>
        private string ApplicationContentType(string path)
        {
            var ext = Path.GetExtension(path);
            switch (ext)
            {
                case ".js":
                    return "application/javascript";
                case ".png":
                    return "image/png";
                case ".jpg":
                    return "image/jpg";
                case ".gif":
                    return "image/gif";
                case ".css":
                    return "text/css";
                case ".htm":
                case ".html":
                    return "text/html";
                default:
                    return "application/octet-stream";
            }
        }
    }
}
