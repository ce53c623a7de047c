/*
 * Tests logging in and out of the web service and how it refuses bad credentials. A session is
 * opened with PUT /session and a vault is then chosen with PUT /session/vault; LogIn does both for
 * the other test classes. Credentials can also come as X-Username/X-Password headers, or as a
 * token from /server/authenticationtokens sent in X-Authentication. The CSRF test sets a registry
 * value under SiteKey inside a Rest.Keep block before making its calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    public class SessionTests
    {
        private const string SampleVault = "{476D03A0-E2A0-4441-AE3B-18D992AE4BE4}";
        /// <summary>
        /// Registry key of the site's settings; the CSRF test writes PreventCSRF under it.
        /// </summary>
        private const string SiteKey = @"SOFTWARE\Motive\CyviRel\10.2.3920.101\Server\GARTANO\Sites\";

        /// <summary>
        /// Logs in with a password equal to the user name, then opens the sample vault, and asserts
        /// 200 for both. Later calls made with the returned session run in that vault, so the vault
        /// call must come after the login.
        /// </summary>
        internal static Rest.Session LogIn(string user)
        {
            var session = new Rest.Session();
            Assert.Equal(200, Rest.Call("PUT", "/session", "{\"Username\":\"" + user + "\",\"Password\":\"" + user + "\"}", session).Status);
            Assert.Equal(200, Rest.Call("PUT", "/session/vault", "{\"GUID\":\"" + SampleVault + "\"}", session).Status);
            return session;
        }

        [Fact]
        public void LogInListsTheVaultsAndOpensOne()
        {
            var session = new Rest.Session();
            var login = Rest.Call("PUT", "/session", "{\"Username\":\"alice\",\"Password\":\"alice\"}", session);
            Assert.Equal(200, login.Status);
            Assert.Contains(SampleVault, JArray.Parse(login.Body).Select(v => (string)v["GUID"]));
            // The vault list returned by the login must have as many entries as the one from GET
            // /session/vaults.
            Assert.Equal(JArray.Parse(login.Body).Count, JArray.Parse(Rest.Call("GET", "/session/vaults", null, session).Body).Count);

            Assert.Equal(200, Rest.Call("PUT", "/session/vault", "{\"GUID\":\"" + SampleVault + "\"}", session).Status);
            // The Accept header asks for XML rather than JSON, so the account name is read from
            // the AccountName element under the root.
            var xml = Rest.Call("GET", "/session", null, session, new Dictionary<string, string> { { "Accept", "application/xml" } });
            Assert.Equal("alice", XDocument.Parse(xml.Body).Root.Element("AccountName").Value);
        }

        [Fact]
        public void WrongPasswordAnswersWithRESTError()
        {
            var r = Rest.Call("PUT", "/session", "{\"Username\":\"alice\",\"Password\":\"wrong\"}", new Rest.Session());
            Assert.Equal(403, r.Status);
            var error = JObject.Parse(r.Body);
            Assert.Equal(403, (int)error["Status"]);
            // The error code is checked under the exception's inner exception, first for a login
            // in the body and then for credentials in headers.
            Assert.Equal("21", (string)error["Exception"]["InnerException"]["ErrorCode"]);

            var headers = new Dictionary<string, string> { { "X-Username", "alice" }, { "X-Password", "wrong" } };
            var byHeaders = Rest.Call("GET", "/session/sessioninfo", null, new Rest.Session(), headers);
            Assert.Equal(403, byHeaders.Status);
            Assert.Equal("21", (string)JObject.Parse(byHeaders.Body)["Exception"]["InnerException"]["ErrorCode"]);
        }

        [Fact]
        public void TokenLogsInALaterRequest()
        {
            var token = Rest.Call("POST", "/server/authenticationtokens", "{\"Username\":\"bob\",\"Password\":\"bob\",\"VaultGuid\":\"" + SampleVault + "\"}");
            var header = new Dictionary<string, string> { { "X-Authentication", (string)JObject.Parse(token.Body)["Value"] } };
            var info = Rest.Call("GET", "/session/sessioninfo", null, new Rest.Session(), header);
            Assert.Equal(200, info.Status);
            Assert.Equal("bob", (string)JObject.Parse(info.Body)["AccountName"]);

            // The same token with its padding, URL-encoded.
            string value = header["X-Authentication"];
            // Appends "=" padding, written as %3D, up to a multiple of four characters. For a
            // 22-character value, (4 - 22 % 4) % 4 = 2 pads are added; a length that is already a
            // multiple of four gets none.
            header["X-Authentication"] = value + string.Concat(Enumerable.Repeat("%3D", (4 - value.Length % 4) % 4));
            // This shows the token came without padding, so the padded form is a different string
            // that must still be accepted.
            Assert.NotEqual(value, header["X-Authentication"]);
            Assert.Equal(200, Rest.Call("GET", "/session/sessioninfo", null, new Rest.Session(), header).Status);
        }

        [Fact]
        public void TokenKeepsItsAuthenticationType()
        {
            foreach (var type in new[] { "cyvirel", "windows" })
            {
                var token = Rest.Call("POST", "/server/authenticationtokens", "{\"Username\":\"bob\",\"Password\":\"bob\",\"AuthenticationType\":\"" + type + "\",\"VaultGuid\":\"" + SampleVault + "\"}");
                var header = new Dictionary<string, string> { { "X-Authentication", (string)JObject.Parse(token.Body)["Value"] } };
                // bob is a vault user: a token made for Windows sign-in does not sign him in.
                Assert.Equal(type == "cyvirel" ? 200 : 403, Rest.Call("GET", "/session/sessioninfo", null, new Rest.Session(), header).Status);
            }
        }

        [Fact]
        public void VaultCallAfterLogOutIsRefused()
        {
            var session = LogIn("alice");
            Assert.Equal(200, Rest.Call("GET", "/session/sessioninfo", null, session).Status);
            // DELETE /session ends the login, so the same session object then gets 403 on a vault
            // call.
            Assert.Equal(200, Rest.Call("DELETE", "/session", null, session).Status);
            Assert.Equal(403, Rest.Call("GET", "/session/sessioninfo", null, session).Status);
        }

        [Fact]
        public void CrossSiteRequestsAreRefusedFromAnotherHostThanTheSitesOwnLoginPage()
        {
            using (Rest.Keep(SiteKey, "PreventCSRF"))
            {
                // Turns PreventCSRF on for the site before any request of this session is made.
                Rest.InSite(() => { using (var key = Registry.LocalMachine.CreateSubKey(SiteKey)) key.SetValue("PreventCSRF", "True"); });
                var session = new Rest.Session();
                var from = new Dictionary<string, string> { { "Referer", "http://outside.localhost/login.aspx" } };
                Assert.Equal(200, Rest.Call("PUT", "/session", "{\"Username\":\"alice\",\"Password\":\"alice\"}", session, from).Status);
                from["Referer"] = "http://127.0.0.1/login.aspx";
                Assert.Equal(200, Rest.Call("GET", "/session/vaults", null, session, from).Status);
                from["Referer"] = "http://outside.localhost/page.html";
                Assert.Contains("Cross-site requests are disabled", Rest.Call("GET", "/session/vaults", null, session, from).Body);
            }
        }
    }
}
