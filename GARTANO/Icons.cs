/*
 * Resolves icon names to site-relative URL paths by searching the Icons folder's Standard and then
 * Custom subfolders on disk, and builds name-to-path maps for whole subfolders. The public
 * overloads take the HttpContext, map the application root to a physical path and pass it to the
 * string-based workers, which scan the directories. currentUrl is computed once, from the request
 * current when the class is first initialized, and is empty when the MobileApp setting equals
 * 'true' ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;

namespace GARTANO
{
    public class Icons
    {
        /// <summary>
        /// Order matters: GetIconPath returns the first folder with a match, so Standard wins
        /// there, while GetIcons lets later folders overwrite earlier keys, so Custom wins there.
        /// </summary>
        private static List<string> alternativePaths = new List<string>
            {
                "Standard",
                "Custom",
            };

        private static string currentUrl =
            System.String.Compare(ConfigurationManager.AppSettings["MobileApp"], "true", true) == 0 ?
            "" : GetLeftpartURL() + (HttpContext.Current.Request.ApplicationPath == "/"
                                  ? HttpContext.Current.Request.ApplicationPath
                                  : HttpContext.Current.Request.ApplicationPath + "/");

        public static string GetIconPath(string name)
        {
            return GetIconPath(HttpContext.Current, name);
        }

        /// <summary>
        /// Returns the scheme and authority part of the current request URL.
        /// </summary>
        private static string GetLeftpartURL()
        {
            return HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// Retrieves the URL for an icon given its name (WITHOUT extension) minus the URL of the website
        /// </summary>
        public static string GetIconPath(HttpContext context, string name)
        {
            // MapPath of the application path gives the physical root; the trailing backslash lets
            // later code append 'Icons\' and strip the root by its length.
            string sitePath = context.Server.MapPath(context.Request.ApplicationPath) + "\\";
            return GetIconPath(sitePath, name);
        }

        protected static string GetIconPath(string sitePath, string name)
        {
            string serverPath = sitePath + @"Icons\";
            
            while(serverPath.StartsWith("\\"))
                serverPath = serverPath.Substring(1);
                
            serverPath = serverPath.Replace("..","");
            
            foreach (string alternativePath in alternativePaths)
            {
                string directory = System.IO.Path.Combine(
                    serverPath,
                    alternativePath
                );

                // Matches any extension, so 'save' finds 'save.png'; when several files match, the
                // first one GetFiles returns is used.
                var files = System.IO.Directory.GetFiles(directory, name + ".*");
                if (files.Length > 0)
                {
                    // Removes the physical root by the length of sitePath and switches to forward
                    // slashes; example: 'C:\site\Icons\Standard\save.png' becomes
                    // 'Icons/Standard/save.png'.
                    return files[0].Substring(sitePath.Length).Replace('\\', '/');
                }
            }
            // A marker string is returned instead of null, so callers always receive text.
            return "### NOT FOUND! ###";
        }

        /// <summary>
        /// Gets paths of all icons in a folder and subfolders
        /// </summary>
        /// <param name="path">Folder path within Icons dir, e.g. 'WebAccessSymbols'</param>
        public static Dictionary<string, string> GetIcons(HttpContext context, string path)
        {
            string sitePath = context.Server.MapPath(context.Request.ApplicationPath) + "\\";
            return GetIcons(sitePath, path);
        }

        private static Dictionary<string, string> GetIcons(string sitePath, string path)
        {
            string serverPath = sitePath + @"Icons\";

            Dictionary<string, string> res = new Dictionary<string, string>();

            foreach (string alternativePath in alternativePaths)
            {
                string directory = System.IO.Path.Combine(
                    System.IO.Path.Combine(
                        serverPath,
                        alternativePath
                    ),
                    path
                );

                // Keys are lower-cased file names without extension; for these six names two extra
                // keys ending in x and m point at the same icon, so a 'doc' icon also serves
                // 'docx' and 'docm'.
                List<string> hasExtendedVariants = new List<string>() { "doc", "dot", "xls", "xlt", "ppt", "pot" };


                foreach (var file in System.IO.Directory.GetFiles(directory))
                {
                    var key = System.IO.Path.GetFileNameWithoutExtension(file).ToLower();
                    var value = file.Substring(sitePath.Length).Replace('\\', '/');
                    res[key] = value;

                    if (hasExtendedVariants.Contains(key))
                    {
                        // Office files can have two extended versions (macro or not)
                        res[key + "x"] = value;
                        res[key + "m"] = value;
                    }
                }
            }

            return res;
        }
    }
}
