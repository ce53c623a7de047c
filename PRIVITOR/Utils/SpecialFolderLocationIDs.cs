using CyviRelAPI;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// Location types of the virtual folders whose UI state is kept per special location.
    /// </summary>
    public static class SpecialFolderLocationIDs
    {
        public const MFFolderUIStateLocationType VersionHistory = (MFFolderUIStateLocationType)100002;
        public const MFFolderUIStateLocationType CollectionMembers = (MFFolderUIStateLocationType)100003;
        public const MFFolderUIStateLocationType RelationshipsPane = (MFFolderUIStateLocationType)100004;
        public const MFFolderUIStateLocationType SubobjectsPane = (MFFolderUIStateLocationType)100005;
    }
}
