using System.Collections.Concurrent;
using MivaLia;
using PRIVITOR.Utils;

namespace PRIVITOR.Applications
{
    /// <summary>
    /// The UI-extension applications enabled for each vault, read once from the registry and kept
    /// by vault GUID.
    /// </summary>
    public class ApplicationCache
    {
        public static readonly ApplicationCache Default = new ApplicationCache();

        private ConcurrentDictionary<string, ApplicationCollection> applications = new ConcurrentDictionary<string, ApplicationCollection>();

        /// <summary>
        /// Gets the applications of the context's vault; reload reads them again.
        /// </summary>
        public ApplicationCollection GetApplications(LogicContext logicContext, bool reload)
        {
            string vaultGuid = logicContext.Vault.GetGUID();
            if (reload)
                return applications[vaultGuid] = new ApplicationCollection(Helper.GetApplicationRegistryValues(logicContext));
            return applications.GetOrAdd(vaultGuid, key => new ApplicationCollection(Helper.GetApplicationRegistryValues(logicContext)));
        }

        /// <summary>
        /// Returns null when the vault has no application with that GUID.
        /// </summary>
        public ApplicationProvider GetApplication(string guid, LogicContext logicContext)
        {
            ApplicationProvider provider;
            GetApplications(logicContext, false).Providers.TryGetValue(guid, out provider);
            return provider;
        }
    }
}
