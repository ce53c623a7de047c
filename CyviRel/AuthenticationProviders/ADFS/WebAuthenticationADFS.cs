/*
 * Connects AD FS sign-in to the host's web authentication: requests go to an AdfsHttpHandler built
 * for each endpoint, and the login page gets one or two methods labelled from configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace CyviRel.AuthenticationProviders.ADFS
{
    public class WebAuthenticationADFS : IWebAuthentication
    {
        public IHttpHandler CreateHandler(IStringDictionary configuration, string endpoint, IServerCommunication server)
        {
            return new AdfsHttpHandler(endpoint, configuration, server);
        }

        public IEnumerable<AuthenticationMethod> GetAuthenticationMethods(IStringDictionary configuration, string endpoint)
        {
            // Forms login at endpoint + "/sso" is always offered, labelled by
            // "SAML2.HyperlinkString" or else a fixed AD FS caption.
            yield return new AuthenticationMethod(configuration.Contains("SAML2.HyperlinkString") ? configuration["SAML2.HyperlinkString"] : "Active Directory Federation Services (AD FS)", AuthenticationMethodType.FormsLogin, endpoint + "/sso", true);

            var hasSpecificUserOption = configuration.Contains("ShowSpecificUserOption");

            // Basic authentication at "/username" is added only when ShowSpecificUserOption equals
            // "true", ignoring case, and the key is checked before it is read.
            if (hasSpecificUserOption && string.Equals(configuration["ShowSpecificUserOption"], "true", StringComparison.InvariantCultureIgnoreCase))
                yield return new AuthenticationMethod(configuration.Contains("SAML2.HyperlinkString") ? configuration["SAML2.HyperlinkString"] : "Active Directory Federation Services (AD FS)", AuthenticationMethodType.BasicAuthentication, endpoint + "/username", false);

        }
    }

    internal enum ADFSEndpointMode
    {
        Windows,
        UserName
    }
}
