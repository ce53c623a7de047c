namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// A view in a vault: the vault GUID (or "current") and the view ID.
    /// </summary>
    public class VaultViewInfo
    {
        public string VaultID;
        public string ViewID;
    }
}
