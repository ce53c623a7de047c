/*
 * Routes each authentication request to the plugin named in its path and returns the HTTP handler
 * that plugin creates. A plugin collection is acquired for every request with default options. The
 * named plugin is then loaded and given its configuration, endpoint and a proxy for server
 * communication.
 */
using System;
using System.Web;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Context;
using MivaLia;

namespace PRIVITOR
{
    public class LoginHandlerFactory : IHttpHandlerFactory
    {
        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            url = context.Request.Url.AbsolutePath;
            var subPath = url;
            // An application at the root has ApplicationPath "/", of length 1, so nothing is
            // removed.
            if (context.Request.ApplicationPath.Length > 1)
            {
                // ApplicationPath is /PRIVITOR
                subPath = url.Substring(context.Request.ApplicationPath.Length);
            }

            // Strip expected subpath for authentication (/Authentication/ACLAuth/Login)
            if (subPath.StartsWith("/Authentication/", StringComparison.InvariantCultureIgnoreCase))
            {
                subPath = subPath.Substring("/Authentication/".Length);
            }

            // Example: "/PRIVITOR/Authentication/ACLAuth/Login" under ApplicationPath "/PRIVITOR"
            // gives "ACLAuth"; a path without the prefix, such as "/x/y", gives the empty name.
            var pluginName = subPath;
            if (subPath.IndexOf('/') >= 0)
            {
                pluginName = subPath.Substring(0, subPath.IndexOf('/'));
            }

            var plugins = PluginCollection.Acquire(context, new Options(null));
            // Names are matched case-sensitively, unlike the prefix; an unknown name throws
            // KeyNotFoundException.
            var pluginInstance = plugins[pluginName];
            var proxy = new CyviRel.Web.Service.ServerCommunicationProxy(pluginInstance.PluginInfo);
            return pluginInstance.Plugin.CreateHandler(pluginInstance.Configuration, pluginInstance.Endpoint, proxy);
        }

        /// <summary>
        /// Nothing is kept for reuse, so there is nothing to release.
        /// </summary>
        public void ReleaseHandler(IHttpHandler handler)
        {
        }
    }
}
