namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// An unfinished sign-in round: the attempt to continue and the data the server asks for.
    /// </summary>
    public class AuthenticationResult
    {
        public AuthenticationResult(string attemptIdentifier, IStringDictionary data)
        {
            this.AttemptIdentifier = attemptIdentifier;
            this.Data = data;
        }

        public string AttemptIdentifier { get; private set; }

        public IStringDictionary Data { get; private set; }
    }
}
