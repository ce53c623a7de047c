namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// The client side of an authentication plug-in: turns credentials into authentication data.
    /// </summary>
    public interface IClientAuthentication
    {
        bool SupportsClientSideAuthentication(IStringDictionary configuration);

        bool SupportsServerSideAuthentication(IStringDictionary configuration);

        IStringDictionary Authenticate(IStringDictionary input, IStringDictionary configuration);
    }
}
