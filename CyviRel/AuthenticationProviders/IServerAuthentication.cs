namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// The server side of an authentication plug-in: validates authentication data and returns
    /// what it proves.
    /// </summary>
    public interface IServerAuthentication
    {
        IStringDictionary Validate(IStringDictionary authdata, IStringDictionary configuration);
    }
}
