using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// Refresh request for an external value list or object type; the values are those of
    /// MFExternalDBRefreshType, to which StructureHandler casts it.
    /// </summary>
    public enum MFRefreshStatus
    {
        None = (int)MFExternalDBRefreshType.MFExtDBRefreshTypeNone,
        Full = (int)MFExternalDBRefreshType.MFExtDBRefreshTypeFull,
    }
}
