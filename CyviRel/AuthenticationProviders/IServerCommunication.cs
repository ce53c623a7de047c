using System.Web;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// What a web plug-in calls to pass authentication data to the server. A null result means the
    /// sign-in is complete; otherwise the result holds the data for the next round.
    /// </summary>
    public interface IServerCommunication
    {
        AuthenticationResult Authenticate(HttpContext httpContext, IStringDictionary authdata, string attempt);

        AuthenticationResult Authenticate(HttpContext httpContext, IStringDictionary authdata, string attempt, string redirectUrl);
    }
}
