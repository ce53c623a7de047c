namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// A list of strings, indexed from 0.
    /// </summary>
    public interface IStringList
    {
        int Count { get; }

        string this[int index] { get; }
    }
}
