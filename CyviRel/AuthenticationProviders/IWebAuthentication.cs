using System.Collections.Generic;
using System.Web;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// The web side of an authentication plug-in: the sign-in methods it offers and the handler
    /// that runs them.
    /// </summary>
    public interface IWebAuthentication
    {
        IHttpHandler CreateHandler(IStringDictionary configuration, string endpoint, IServerCommunication server);

        IEnumerable<AuthenticationMethod> GetAuthenticationMethods(IStringDictionary configuration, string endpoint);
    }
}
