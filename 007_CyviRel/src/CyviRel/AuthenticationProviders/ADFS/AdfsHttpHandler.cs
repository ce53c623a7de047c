using System;
using System.IO;
using System.IO.Compression;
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
    /// </summary>
    internal class AdfsHttpHandler : IHttpHandler, IRequiresSessionState
    {
        const string SAML_PROTOCOL = "urn:oasis:names:tc:SAML:2.0:protocol";
        const string SAML_ASSERTION = "urn:oasis:names:tc:SAML:2.0:assertion";
        const string SAML_SUCCESS = "urn:oasis:names:tc:SAML:2.0:status:Success";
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

            StringDictionary authdata = new StringDictionary();
            authdata.Add("Token", assertion != null ? assertion.OuterXml : "");
            authdata.Add("AuthenticationType", "SAMLv20");
            authdata.Add("Success", (status != null && status.GetAttribute("Value") == SAML_SUCCESS) ? "true" : "false");

            // The assertion is all this plug-in has; a server that asks for another round is refused.
            if (server.Authenticate(context, authdata, null, context.Request.Form["RelayState"] ?? LANDING_PAGE) != null)
                throw new HttpException(401, "The sign-in was not completed.");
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
