using System.Collections.Generic;
using System.IO;
using System.Web;

namespace CyviRel.Web.Service.Utils
{
    /// <summary>
    /// Finds the icon file of a file extension in the site's Icons\Standard and Icons\Custom
    /// folders (the Extensions folder that GARTANO.Icons also reads) and remembers the answer.
    /// </summary>
    public class FileIconCache
    {
        public static readonly FileIconCache Default = new FileIconCache();

        private static readonly string[] alternativePaths = { "Standard", "Custom" };

        private readonly Dictionary<string, string> paths = new Dictionary<string, string>();

        /// <summary>
        /// Gets the full path of the icon for the extension: a file named after the extension and
        /// the size (as "doc48") when there is one, else after the extension alone, else the generic
        /// icon.
        /// </summary>
        public string GetFileIconPath(string extension, int size)
        {
            string key = extension.ToLowerInvariant() + size;
            lock (paths)
            {
                string path;
                if (!paths.TryGetValue(key, out path))
                {
                    path = FindIcon(key) ?? FindIcon(extension.ToLowerInvariant()) ?? FindIcon("generic");
                    paths[key] = path;
                }
                return path;
            }
        }

        private static string FindIcon(string name)
        {
            foreach (string alternativePath in alternativePaths)
            {
                string directory = Path.Combine(HttpRuntime.AppDomainAppPath, "Icons", alternativePath, "Extensions");
                if (!Directory.Exists(directory))
                    continue;
                string[] files = Directory.GetFiles(directory, name + ".*");
                if (files.Length > 0)
                    return files[0];
            }
            return null;
        }
    }
}
