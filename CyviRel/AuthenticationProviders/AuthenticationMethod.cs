namespace CyviRel.AuthenticationProviders
{
    public enum AuthenticationMethodType
    {
        FormsLogin,
        BasicAuthentication
    }

    /// <summary>
    /// One way to sign in that a plug-in offers, as a login page shows it.
    /// </summary>
    public class AuthenticationMethod
    {
        public AuthenticationMethod(string label, AuthenticationMethodType type, string uri, bool isDefault)
        {
            this.Label = label;
            this.Type = type;
            this.Uri = uri;
            this.IsDefault = isDefault;
        }

        public string Label { get; private set; }

        public AuthenticationMethodType Type { get; private set; }

        public string Uri { get; private set; }

        public bool IsDefault { get; private set; }
    }
}
