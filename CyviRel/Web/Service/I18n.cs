using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web;
using CyviRel.Web.Resources;
using Newtonsoft.Json.Linq;

namespace CyviRel.Web.Service
{
    /// <summary>
    /// Localized strings of the current UI culture. The strings of a culture are read once from
    /// the embedded resource Strings.{culture}.json, else from Strings.json (CyviRel/Web/Resources).
    /// </summary>
    public static class I18n
    {
        private static ConcurrentDictionary<string, LocalizedResources> translations = new ConcurrentDictionary<string, LocalizedResources>();

        public static string MFVersion { get; set; }

        /// <summary>
        /// Sets the UI culture to the first of the browser's languages that is a known culture.
        /// </summary>
        public static void SetCurrentUICulture(string[] userLanguages)
        {
            if (userLanguages == null)
                return;
            foreach (string language in userLanguages)
            {
                try
                {
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(language.Split(';')[0].Trim());
                    return;
                }
                catch (CultureNotFoundException)
                {
                }
            }
        }

        public static LocalizedResources GetTranslations()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            return translations.GetOrAdd(culture.Name, name =>
            {
                Stream file = Resource("Strings." + name + ".json") ?? Resource("Strings." + culture.Parent.Name + ".json");
                bool translated = file != null;
                if (!translated)
                    file = Resource("Strings.json");
                using (var reader = new StreamReader(file))
                    return new LocalizedResources(culture, JObject.Parse(reader.ReadToEnd()), translated);
            });
        }

        private static Stream Resource(string name)
        {
            return typeof(LocalizedResources).Assembly.GetManifestResourceStream("CyviRel.Web.Resources." + name);
        }

        /// <summary>
        /// The string at a dotted path such as "Alerts.OperationFailed"; the path itself when no
        /// string is found.
        /// </summary>
        public static string GetString(string key)
        {
            try
            {
                return GetTranslations().GetString(key) ?? key;
            }
            catch (ArgumentException)
            {
                return key;
            }
        }
    }
}
