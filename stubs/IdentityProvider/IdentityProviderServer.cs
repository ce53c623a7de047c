// Stands in for the identity provider (AD FS) of the ADFS sign-in plug-in: a sign-in service that
// takes a SAML 2.0 AuthnRequest (HTTP-Redirect binding: ?SAMLRequest=...&RelayState=...), signs the
// configured user in without asking, and posts a SAML Response with an assertion for that user (its
// NameID and the configured claims as attributes), signed with idp.pfx, back to the request's
// AssertionConsumerServiceURL (HTTP-POST binding). idp.cer is the certificate to trust. Beside it, at
// ../services/trust/13/usernamemixed (as AD FS), a WS-Trust 1.3 endpoint answers a RequestSecurityToken
// whose UsernameToken gives the configured user and password with that assertion, and refuses others.
// Run: mono IdentityProvider.exe [prefix [user [password [claim=value ...]]]]; the plug-in setting
// SAML2.SingleSignOnServiceUrl in stubs/CyviRelAPI/CyviRelData.xml points at it.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace IdentityProvider
{
    public class IdentityProviderServer : IDisposable
    {
        /// <summary>
        /// AD FS names itself in its assertions by its federation service identifier; this stub
        /// always uses this fixed URN, so a relying party checking the issuer has to expect it.
        /// </summary>
        public const string Issuer = "urn:cyvirel:identity-provider-stand-in";
        private static readonly XNamespace Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
        private static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion";
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Trust = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
        private static readonly XNamespace Security = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private static readonly XNamespace Addressing = "http://www.w3.org/2005/08/addressing";

        private readonly HttpListener listener = new HttpListener();
        private readonly X509Certificate2 certificate;

        public IdentityProviderServer(string prefix, string user, params string[] claims)
        {
            this.User = user;
            this.Claims = claims;
            string folder = Path.GetDirectoryName(new Uri(typeof(IdentityProviderServer).Assembly.CodeBase).LocalPath);
            this.certificate = new X509Certificate2(Path.Combine(folder, "idp.pfx"), "", X509KeyStorageFlags.Exportable);
            this.listener.Prefixes.Add(prefix);
            this.listener.Prefixes.Add(new Uri(new Uri(prefix), "../services/trust/13/usernamemixed/").ToString());
            this.listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The user signed in, its password (WS-Trust), and the claims ("type=value") of the assertion.</summary>
        public string User { get; set; }

        public string Password { get; set; }

        public string[] Claims { get; set; }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8182/adfs/ls/";
            using (new IdentityProviderServer(prefix, args.Length > 1 ? args[1] : @"EXT\carol", args.Skip(3).ToArray()) { Password = args.Length > 2 ? args[2] : "carol" })
            {
                Console.WriteLine("Identity provider stand-in: " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try { context = this.listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                try
                {
                    bool trust = context.Request.Url.AbsolutePath.EndsWith("/usernamemixed");
                    byte[] page = Encoding.UTF8.GetBytes(trust ? Issue(new StreamReader(context.Request.InputStream).ReadToEnd())
                        : SignIn(context.Request.QueryString["SAMLRequest"], context.Request.QueryString["RelayState"]));
                    context.Response.ContentType = trust ? "application/soap+xml; charset=utf-8" : "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                }
                catch (Exception e)
                {
                    // AD FS answers a failed sign-in with its own error page, and a failed
                    // WS-Trust request with a SOAP fault; this stub answers status 400 with only
                    // the exception's message as the body.
                    context.Response.StatusCode = 400;
                    byte[] text = Encoding.UTF8.GetBytes(e.Message);
                    context.Response.OutputStream.Write(text, 0, text.Length);
                }
                context.Response.Close();
            }
        }

        /// <summary>The page that posts the signed response for the request to its consumer.</summary>
        public string SignIn(string samlRequest, string relayState)
        {
            XElement request;
            // Only the HTTP-Redirect binding is read: the request must arrive base64-encoded and
            // raw-deflated in the query string. AD FS also accepts an AuthnRequest posted in a
            // form (HTTP-POST binding); here that leaves SAMLRequest null, the decoding throws,
            // and the client gets a 400.
            using (var inflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(samlRequest)), CompressionMode.Decompress))
                request = XElement.Load(inflate);
            string consumer = (string)request.Attribute("AssertionConsumerServiceURL");
            string response = Convert.ToBase64String(Encoding.UTF8.GetBytes(CreateResponse((string)request.Attribute("ID"), (string)request.Element(Saml + "Issuer"), consumer)));
            return "<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"" + HttpUtility.HtmlAttributeEncode(consumer) + "\">"
                + "<input type=\"hidden\" name=\"SAMLResponse\" value=\"" + response + "\"/>"
                + "<input type=\"hidden\" name=\"RelayState\" value=\"" + HttpUtility.HtmlAttributeEncode(relayState ?? "") + "\"/>"
                + "<noscript><input type=\"submit\" value=\"Continue\"/></noscript></form></body></html>";
        }

        /// <summary>The RequestSecurityTokenResponse with the assertion for the request's AppliesTo address.</summary>
        public string Issue(string request)
        {
            XElement envelope = XElement.Parse(request);
            XElement token = envelope.Descendants(Security + "UsernameToken").Single();
            if ((string)token.Element(Security + "Username") != User || (string)token.Element(Security + "Password") != Password)
                throw new UnauthorizedAccessException("The user name or password is incorrect.");
            return new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Trust + "RequestSecurityTokenResponseCollection",
                new XElement(Trust + "RequestSecurityTokenResponse", new XElement(Trust + "RequestedSecurityToken",
                    CreateAssertion((string)envelope.Descendants(Addressing + "Address").Single()))))))
                .ToString(SaveOptions.DisableFormatting);
        }

        public string CreateResponse(string inResponseTo, string audience, string consumer)
        {
            DateTime now = DateTime.UtcNow;
            var response = new XElement(Protocol + "Response", new XAttribute(XNamespace.Xmlns + "samlp", Protocol),
                new XAttribute("ID", "_" + Guid.NewGuid().ToString("N")), new XAttribute("InResponseTo", inResponseTo ?? ""), new XAttribute("Version", "2.0"),
                new XAttribute("IssueInstant", now), new XAttribute("Destination", consumer ?? ""),
                new XElement(Saml + "Issuer", new XAttribute(XNamespace.Xmlns + "saml", Saml), Issuer),
                new XElement(Protocol + "Status", new XElement(Protocol + "StatusCode", new XAttribute("Value", "urn:oasis:names:tc:SAML:2.0:status:Success"))),
                CreateAssertion(audience));
            return response.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>The signed assertion for the user and its claims, for the audience.</summary>
        private XElement CreateAssertion(string audience)
        {
            DateTime now = DateTime.UtcNow;
            var assertion = new XElement(Saml + "Assertion", new XAttribute(XNamespace.Xmlns + "saml", Saml),
                new XAttribute("ID", "_" + Guid.NewGuid().ToString("N")), new XAttribute("Version", "2.0"), new XAttribute("IssueInstant", now),
                new XElement(Saml + "Issuer", Issuer),
                new XElement(Saml + "Subject", new XElement(Saml + "NameID", User)),
                new XElement(Saml + "Conditions", new XAttribute("NotBefore", now.AddMinutes(-5)), new XAttribute("NotOnOrAfter", now.AddMinutes(5)),
                    new XElement(Saml + "AudienceRestriction", new XElement(Saml + "Audience", audience))),
                new XElement(Saml + "AttributeStatement", Claims.Select(c => new XElement(Saml + "Attribute", new XAttribute("Name", c.Substring(0, c.IndexOf('='))),
                    new XElement(Saml + "AttributeValue", c.Substring(c.IndexOf('=') + 1))))));
            return XElement.Parse(Sign(assertion));
        }

        /// <summary>The assertion with an enveloped RSA-SHA256 signature after its Issuer.</summary>
        private string Sign(XElement assertion)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(assertion.ToString(SaveOptions.DisableFormatting));
            var signed = new SignedXml(document) { SigningKey = this.certificate.GetRSAPrivateKey() };
            signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            var reference = new Reference("#" + document.DocumentElement.GetAttribute("ID")) { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signed.AddReference(reference);
            signed.KeyInfo = new KeyInfo();
            signed.KeyInfo.AddClause(new KeyInfoX509Data(this.certificate));
            signed.ComputeSignature();
            document.DocumentElement.InsertAfter(document.ImportNode(signed.GetXml(), true), document.DocumentElement.FirstChild);
            return document.OuterXml;
        }
    }
}
