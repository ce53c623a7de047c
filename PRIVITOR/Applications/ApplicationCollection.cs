/*
 * Loads every application folder's manifest and indexes the providers by the manifest's GUID,
 * matched without regard to case.
 */
using System;
using System.Collections.Generic;

namespace PRIVITOR.Applications
{
    /// <summary>
    /// The applications of one vault by their GUID.
    /// </summary>
    public class ApplicationCollection
    {
        public Dictionary<string, ApplicationProvider> Providers = new Dictionary<string, ApplicationProvider>(StringComparer.OrdinalIgnoreCase);

        public ApplicationCollection(IEnumerable<string> applicationPaths)
        {
            foreach (string path in applicationPaths)
            {
                ApplicationProvider provider = new ApplicationProvider(path);
                // A later folder with the same GUID replaces the earlier one instead of throwing.
                Providers[provider.ApplicationInfo.Guid] = provider;
            }
        }
    }
}
