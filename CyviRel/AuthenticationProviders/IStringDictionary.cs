namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// String values by name, as the authentication plug-ins exchange them.
    /// </summary>
    public interface IStringDictionary
    {
        IStringList Keys { get; }

        bool Contains(string key);

        string this[string key] { get; set; }

        void Add(string key, string value);
    }
}
