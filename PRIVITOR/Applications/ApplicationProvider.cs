using System.IO;
using System.Xml.Serialization;
using CyviRel.Web.Service.Structs;

namespace PRIVITOR.Applications
{
    /// <summary>
    /// One application folder: its manifest (appdef.xml) and its files.
    /// </summary>
    public class ApplicationProvider
    {
        public const string ManifestFile = "appdef.xml";

        private string path;

        public Application ApplicationInfo;

        public ApplicationProvider(string path)
        {
            this.path = path;
            using (Stream manifest = GetResource(ManifestFile))
            {
                ApplicationInfo = (Application)new XmlSerializer(typeof(Application)).Deserialize(manifest);
            }
        }

        /// <summary>
        /// Opens a file of the application by its path relative to the application folder. A path
        /// that is no file under the folder gives NotFoundException.
        /// </summary>
        public Stream GetResource(string file)
        {
            string fullPath = Path.GetFullPath(Path.Combine(path, file));
            if (!fullPath.StartsWith(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) || !File.Exists(fullPath))
                throw new NotFoundException("No resource " + file);
            return File.OpenRead(fullPath);
        }

        public void WriteTo(string file, Stream output)
        {
            using (Stream resource = GetResource(file))
            {
                resource.CopyTo(output);
            }
        }
    }
}
