/*
 * Lists the authentication plugins the CyviRel server reports for a host and loads their web
 * authentication classes on demand. Acquire derives the host and the authentication base URL from
 * the current request. The constructor asks a new server application for plugin information once
 * and indexes it by name. The indexer loads a plugin's assembly the first time its name is read
 * and caches the result only in this collection, so each new collection from Acquire loads again.
 * PluginInstance bundles the plugin info, the created plugin object, its endpoint URL and a copy
 * of its configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyviRel.AuthenticationProviders;
using Newtonsoft.Json.Serialization;
using CyviRelAPI;
using System.IO;
using System.Reflection;
using MivaLia;
using PRIVITOR.Utils;
using CyviRel.Web.Service.Context.Connection;

namespace CyviRel.Web.Service.Context
{
    public class PluginCollection
    {
        public static Web.Service.Context.PluginCollection Acquire(MivaLia.LogicContext context)
        {
            return PluginCollection.Acquire(context.HttpContext, context.Options);
        }

        public static Web.Service.Context.PluginCollection Acquire(HttpContext context, MivaLia.Options options)
        {
            var hostname = context.Request.Url.Authority;
            var uri = context.Request.Url;
            var endpoint = uri.Scheme + "://" + uri.Authority + context.Request.ApplicationPath.TrimEnd('/') + "/authentication/";
            return new Web.Service.Context.PluginCollection(options, hostname, endpoint);
        }

        public PluginCollection(MivaLia.Options options, string hostname, string baseEndpoint)
        {
            pluginsByName = new Dictionary<string, PluginInfo>();
            interfacesByName = new Dictionary<string, PluginInstance>();

            CyviRelServerApplication app = new CyviRelServerApplicationClass();
            var plugins = app.GetAuthenticationPluginInformation("", "", "", hostname, MFLoginAccountType.MFLoginAccountTypeCyviRel, "", options.ProtocolSequence, options.Server, options.Endpoint);
            foreach (PluginInfo plugin in plugins)
            {
                // A later plugin with the same name replaces an earlier one.
                pluginsByName[plugin.Name] = plugin;
            }

            BaseEndpoint = baseEndpoint;
        }

        /// <summary>
        /// pluginsByName holds every reported plugin; interfacesByName holds only those already
        /// loaded, so its keys are always a subset.
        /// </summary>
        private Dictionary<string, PluginInfo> pluginsByName;
        private Dictionary<string, PluginInstance> interfacesByName;

        public bool ContainsKey(string key)
        {
            return pluginsByName.ContainsKey(key);
        }

        public IEnumerable<string> Keys
        {
            get { return pluginsByName.Keys; }
        }

        public bool TryGetValue(string key, out PluginInstance value)
        {
            // Only an unknown name returns false; a known plugin that fails to load still throws
            // from the indexer.
            if (!ContainsKey(key))
            {
                value = null;
                return false;
            }

            value = this[key];
            return true;
        }

        public IEnumerable<PluginInstance> Values
        {
            get
            {
                // Deferred query: enumerating it loads every plugin not yet loaded.
                return from k in pluginsByName.Keys select this[k];
            }
        }

        public PluginInstance this[string key]
        {
            get
            {
                if (!interfacesByName.ContainsKey(key))
                {
                    // An unknown key throws KeyNotFoundException from pluginsByName before any
                    // load is tried.
                    interfacesByName[key] = this.LoadPlugin(this.pluginsByName[key]);
                }

                return interfacesByName[key];
            }
        }

        public int Count
        {
            get { return pluginsByName.Count; }
        }

        public string BaseEndpoint
        {
            get;
            protected set;
        }

        /// <summary>
        /// Loads the plugin DLL from the CyviRel install directory of the API version found in the
        /// registry.
        /// </summary>
        protected PluginInstance LoadPlugin(PluginInfo pluginInfo)
        {
            CyviRelServerApplication tmpApp = new CyviRelServerApplicationClass();
            CyviRelAPI.CyviRelVersion version = tmpApp.GetAPIVersion();
            string keyPath = String.Format(@"Software\Motive\CyviRel\{0}", version.Display);
            RegValue installDir = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, keyPath, "InstallDir");
            var path = Path.Combine((string)installDir.GetValue(), @"Bin\anycpu", pluginInfo.AssemblyName + ".dll");

            var asm = Assembly.LoadFrom(path);
            // Single requires exactly one non-interface type assignable to IWebAuthentication in
            // the assembly; none or several throw InvalidOperationException.
            var plugin = asm.GetTypes().Single(t => typeof(IWebAuthentication).IsAssignableFrom(t) && !t.IsInterface);
            // GetConstructor with Type.EmptyTypes finds only a public parameterless constructor;
            // without one it returns null and the Invoke throws.
            var instance = (IWebAuthentication)(plugin.GetConstructor(Type.EmptyTypes).Invoke(null));
            // Example: a base of ".../authentication/" and a plugin named "X" give
            // ".../authentication/X".
            var endpoint = BaseEndpoint + pluginInfo.Name;
            return new PluginInstance(pluginInfo, instance, endpoint);
        }

        #region Enumerator
        public System.Collections.Generic.IEnumerator<KeyValuePair<string, PluginInstance>> GetEnumerator()
{
    // Like Values, enumerating this loads every plugin.
    return (from k in this.Keys select new KeyValuePair<string, PluginInstance>(k, this[k])).GetEnumerator();
}
#endregion
    }

    public class PluginInstance
    {
        public PluginInstance(PluginInfo pluginInfo, IWebAuthentication plugin, string endpoint)
        {
            this.PluginInfo = pluginInfo;
            this.Plugin = plugin;
            this.Endpoint = endpoint;
            this.Configuration = new StringDictionary();
            var names = pluginInfo.Configuration;
            // Reads Names at positions 1 to Count through i + 1, and copies each value, cast to
            // string, under its name.
            for (int i = 0; i < names.Names.Count; ++i)
            {
                var key = names.Names[i + 1];
                Configuration[key] = (string)names[key];
            }
        }

        public PluginInfo PluginInfo
        {
            get;
            protected set;
        }

        public IWebAuthentication Plugin
        {
            get;
            protected set;
        }

        public string Endpoint
        {
            get;
            protected set;
        }

        public StringDictionary Configuration
        {
            get;
            protected set;
        }
    }
}
