namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// An item that has a display name.
    /// </summary>
    public interface IName
    {
        string Name { get; }
    }
}
