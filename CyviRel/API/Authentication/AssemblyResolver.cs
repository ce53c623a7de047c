using System;
using System.IO;
using System.Reflection;

namespace CyviRel.API.Authentication
{
    /// <summary>
    /// Resolves referenced assemblies by simple file name from the "bin\anycpu" folder under the
    /// install directory, returning null when the file is absent so other resolvers can try.
    /// </summary>
    [Serializable]
    class AssemblyResolver : MarshalByRefObject
    {
		/// <summary>
		///Contains the path for the cyvirel installation folder 
		/// </summary>
        private readonly string installDir = "";

        public AssemblyResolver(string installDir)
        {
            this.installDir = installDir;
        }

        public Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // installDir is joined by plain concatenation, so it must end with a path separator,
            // otherwise "bin" is glued onto the last folder name. args.Name is the full display
            // name; the file is named by its simple name.
            string assemblyPath = Path.Combine(installDir + "bin\\anycpu", new AssemblyName(args.Name).Name + ".dll");
            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFrom(assemblyPath);
            }
            else
            {
                return null;
            }
        }
    }
}
