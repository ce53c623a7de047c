using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Xml;

namespace CyviRel.AuthenticationProviders.ADFS
{
    /// <summary>
    /// Runs the SSO sign-in at {endpoint}/sso: sends the browser to the identity provider
    /// ("SAML2.SingleSignOnServiceUrl") with a SAML 2.0 authentication request, then hands the
    /// assertion that the provider posts back (SAMLResponse) to the server, which signs the session in.
    /// At {endpoint}/username it takes the user's name and password (HTTP Basic) and asks the provider
    /// for that user's assertion itself, over WS-Trust.
    /// </summary>
    internal class AdfsHttpHandler : IHttpHandler, IRequiresSessionState
    {
        const string SAML_PROTOCOL = "urn:oasis:names:tc:SAML:2.0:protocol";
        const string SAML_ASSERTION = "urn:oasis:names:tc:SAML:2.0:assertion";
        const string SAML_SUCCESS = "urn:oasis:names:tc:SAML:2.0:status:Success";
        const string WS_TRUST = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
        const string RELAYING_PARTY_ID_DEFAULT = "http://cyvirel.com/MFServer";
        const string LANDING_PAGE = "PluginAuthentication.aspx";

        string endpoint;
        IStringDictionary configuration;
        IServerCommunication server;

        public AdfsHttpHandler(string endpoint, IStringDictionary configuration, IServerCommunication server)
        {
            this.endpoint = endpoint;
            this.configuration = configuration;
            this.server = server;
        }

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            if (context.Request.Path.EndsWith("/username", StringComparison.OrdinalIgnoreCase))
            {
                XmlNode token = RequestToken(context.Request.Headers["Authorization"]);
                if (token == null)
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ADFS\"");
                    // Mono's default forms authentication would turn the challenge into its login page.
                    context.Response.SuppressFormsAuthenticationRedirect = true;
                }
                else
                    SignIn(context, token, true, LANDING_PAGE);
                return;
            }

            if (!context.Request.Path.EndsWith("/sso", StringComparison.OrdinalIgnoreCase))
                throw new HttpException(404, "Not found.");

            string samlResponse = context.Request.Form["SAMLResponse"];
            if (samlResponse == null)
            {
                context.Response.Redirect(GetSignInUrl(context.Request.QueryString["url"] ?? LANDING_PAGE), false);
                return;
            }

            XmlDocument response = new XmlDocument();
            response.PreserveWhitespace = true;
            response.XmlResolver = null;
            response.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse)));
            XmlElement status = (XmlElement)response.GetElementsByTagName("StatusCode", SAML_PROTOCOL).Item(0);
            XmlNode assertion = response.GetElementsByTagName("Assertion", SAML_ASSERTION).Item(0);
            SignIn(context, assertion, status != null && status.GetAttribute("Value") == SAML_SUCCESS, context.Request.Form["RelayState"] ?? LANDING_PAGE);
        }

        /// <summary>
        /// Hands the assertion to the server, which signs the session in and sends the browser on to redirectUrl.
        /// </summary>
        void SignIn(HttpContext context, XmlNode assertion, bool success, string redirectUrl)
        {
            StringDictionary authdata = new StringDictionary();
            authdata.Add("Token", assertion != null ? assertion.OuterXml : "");
            authdata.Add("AuthenticationType", "SAMLv20");
            authdata.Add("Success", success ? "true" : "false");

            // The assertion is all this plug-in has; a server that asks for another round is refused.
            if (server.Authenticate(context, authdata, null, redirectUrl) != null)
                throw new HttpException(401, "The sign-in was not completed.");
        }

        /// <summary>
        /// The assertion that the identity provider issues for the HTTP Basic credentials (ADFSEndpointMode.UserName):
        /// a WS-Trust 1.3 RequestSecurityToken with a WS-Security UsernameToken, posted to the provider's
        /// usernamemixed endpoint (services/trust/13/usernamemixed beside "SAML2.SingleSignOnServiceUrl", as
        /// AD FS places it). Null without credentials or when the provider refuses them.
        /// </summary>
        XmlNode RequestToken(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new char[] { ':' }, 2);
            string address = new Uri(new Uri(configuration["SAML2.SingleSignOnServiceUrl"]), "../services/trust/13/usernamemixed").ToString();
            string request = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\"><s:Header>"
                + "<a:Action s:mustUnderstand=\"1\">" + WS_TRUST + "/RST/Issue</a:Action><a:To s:mustUnderstand=\"1\">" + SecurityElement.Escape(address) + "</a:To>"
                + "<o:Security s:mustUnderstand=\"1\" xmlns:o=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\"><o:UsernameToken>"
                + "<o:Username>" + SecurityElement.Escape(credentials[0]) + "</o:Username><o:Password>" + SecurityElement.Escape(credentials[1]) + "</o:Password>"
                + "</o:UsernameToken></o:Security></s:Header><s:Body><trust:RequestSecurityToken xmlns:trust=\"" + WS_TRUST + "\">"
                + "<wsp:AppliesTo xmlns:wsp=\"http://schemas.xmlsoap.org/ws/2004/09/policy\"><a:EndpointReference><a:Address>"
                + SecurityElement.Escape(configuration.Contains("RPID") ? configuration["RPID"] : RELAYING_PARTY_ID_DEFAULT) + "</a:Address></a:EndpointReference></wsp:AppliesTo>"
                + "<trust:KeyType>" + WS_TRUST + "/Bearer</trust:KeyType><trust:RequestType>" + WS_TRUST + "/Issue</trust:RequestType>"
                + "<trust:TokenType>" + SAML_ASSERTION + "</trust:TokenType></trust:RequestSecurityToken></s:Body></s:Envelope>";

            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            client.Headers[HttpRequestHeader.ContentType] = "application/soap+xml; charset=utf-8";
            XmlDocument response = new XmlDocument();
            response.PreserveWhitespace = true;
            response.XmlResolver = null;
            try
            {
                response.LoadXml(client.UploadString(address, request));
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError)
            {
                // The provider answers a fault: it does not know the user or the password.
                return null;
            }
            return response.GetElementsByTagName("Assertion", SAML_ASSERTION).Item(0);
        }

        /// <summary>
        /// The identity provider's address with a deflated, base64 AuthnRequest (HTTP-Redirect binding)
        /// that asks for the assertion at {endpoint}/sso.
        /// </summary>
        string GetSignInUrl(string relayState)
        {
            string issuer = configuration.Contains("RPID") ? configuration["RPID"] : RELAYING_PARTY_ID_DEFAULT;
            string request = "<samlp:AuthnRequest xmlns:samlp=\"" + SAML_PROTOCOL + "\" ID=\"_" + Guid.NewGuid().ToString("N") + "\" Version=\"2.0\" IssueInstant=\""
                + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\" AssertionConsumerServiceURL=\"" + SecurityElement.Escape(endpoint + "/sso") + "\">"
                + "<saml:Issuer xmlns:saml=\"" + SAML_ASSERTION + "\">" + SecurityElement.Escape(issuer) + "</saml:Issuer></samlp:AuthnRequest>";

            MemoryStream deflated = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(deflated, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(request);
                deflate.Write(bytes, 0, bytes.Length);
            }

            return configuration["SAML2.SingleSignOnServiceUrl"] + "?SAMLRequest=" + HttpUtility.UrlEncode(Convert.ToBase64String(deflated.ToArray()))
                + "&RelayState=" + HttpUtility.UrlEncode(relayState);
        }
    }
}
