/*
 * Drives the site's pages in-process from a fresh copy of its root, hosted once in an application
 * domain of its own and shared by every test of the class. Site() builds the copy, Rest.CreateHost
 * starts a Pages object inside that domain, and each test calls Pages.Get through its proxy. Get
 * wraps the call in a PageRequest, runs it on its own thread through Rest.Process, and returns
 * status, Location, session cookie and body in a serializable Page. Tests chain calls by passing
 * the session cookie of one answer to the next, and wrap IpRange changes in KeepIpRange so the
 * registry value is put back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// GARTANO's pages run in-process from a copy of its root: the master page's cookie sign-in,
    /// the vault choice, the password pages, the report page and the configuration page's address-range check.
    /// </summary>
    public class GartanoPagesTests
    {
        /// <summary>
        /// The part after '=' is already URL-encoded, so VaultCookie.Split('=')[1] can go straight
        /// into a query string as the vault parameter.
        /// </summary>
        private const string VaultCookie = "gartano-vault=%7B476D03A0-E2A0-4441-AE3B-18D992AE4BE4%7D";

        /// <summary>
        /// The host is made on first use only, so every test shares one site domain; the cast works
        /// because CreateApplicationHost hands back a proxy to the Pages made in that domain.
        /// </summary>
        private static readonly Lazy<Pages> pages = new Lazy<Pages>(() =>
            (Pages)Rest.CreateHost(typeof(Pages), Site()));

        /// <summary>The cookies that login.aspx keeps: the user name and the session's authentication token.</summary>
        private static string KeptCookies(string user)
        {
            // Asks REST.axd for a token with no cookie, using the user name as the password too;
            // the answer's body is JSON whose "Value" is the token.
            var token = pages.Value.Get("REST.axd", null, "restPath=session/authenticationtoken&username=" + user + "&password=" + user);
            // For "bob" this gives "gartano-username=bob; gartano-token=<token>; gartano-vault=…",
            // sent as one Cookie header.
            return "gartano-username=" + user + "; gartano-token=" + JToken.Parse(token.Body)["Value"] + "; " + VaultCookie;
        }

        [Fact]
        public void MasterPageSignsInFromTheKeptCookies()
        {
            // Only the kept cookies are sent, with no session yet, so a 200 with the user's full
            // name shows the master page signed in from them.
            var page = pages.Value.Get("Default.aspx", KeptCookies("bob"));
            Assert.Equal(200, page.Status);
            Assert.Contains("Bob Jones", page.Body);

            // A password cookie in place of the token must not sign in: the page links back to
            // login with the page as its return url.
            page = pages.Value.Get("Default.aspx", "gartano-username=bob; gartano-password=wrong; " + VaultCookie);
            Assert.Contains("login.aspx?url=Default.aspx", page.Body);
        }

        [Fact]
        public void VaultChoiceGoesOnToAPageOfThisSiteOnly()
        {
            // Signs in to get an ASP.NET session cookie; when the site sets none, Get hands back
            // the cookies that were sent instead.
            var signIn = pages.Value.Get("Default.aspx", KeptCookies("bob"));
            // A relative url goes on to that page of the site, while an absolute url naming
            // another host falls back to /Default.aspx.
            Assert.Equal("/Listing.aspx", pages.Value.Get("Vaults.aspx", signIn.SessionCookie, "url=Listing.aspx&vault=" + VaultCookie.Split('=')[1]).Location);
            Assert.Equal("/Default.aspx", pages.Value.Get("Vaults.aspx", signIn.SessionCookie, "url=http://www.example.com/&vault=" + VaultCookie.Split('=')[1]).Location);
        }

        /// <summary>Gets the page's form, then posts it back with the given fields, as a browser would.</summary>
        private static Page PostBack(string path, string query, string fields, string host = null)
        {
            // The first GET sends no cookie, so the answer brings the hidden form fields and a new
            // session cookie for the post.
            var form = pages.Value.Get(path, null, query);
            // Pulls a hidden field's value out of the markup by its id; with no match the value is
            // empty. It is URL-encoded because the post body is form-urlencoded.
            string Hidden(string name) => HttpUtility.UrlEncode(Regex.Match(form.Body, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value);
            // Posts with the same session cookie and query, the two hidden fields first and the
            // caller's fields after; host, when given, becomes the Host header and the server
            // name.
            return pages.Value.Get(path, form.SessionCookie, query, "__VIEWSTATE=" + Hidden("__VIEWSTATE") + "&__EVENTVALIDATION=" + Hidden("__EVENTVALIDATION") + "&" + fields, host);
        }

        [Fact]
        public void PasswordPagesShowTheUserNameAsText()
        {
            // A user name holding '&' is URL-encoded into the query, so it reaches the page as
            // "Smith & Jones".
            var page = PostBack("NewPassword.aspx", "username=" + HttpUtility.UrlEncode("Smith & Jones") + "&expiration=1&hash=1",
                "txtNewPassword=a1&txtConfirmPassword=a1&btnNewPassword=Change+password");
            // The name comes back HTML-encoded ("&amp;"), so it is shown as text, not markup.
            Assert.Contains("Login account Smith &amp; Jones not found.", page.Body);
        }

        [Fact]
        public void PasswordResetMailsALinkToThisSiteWhateverHostTheRequestNames()
        {
            // One second earlier allows for the file time's resolution, so a mail written in the
            // same second still counts.
            DateTime before = DateTime.Now.AddSeconds(-1);
            // The request names another host, both in its Host header and as its server name.
            var sent = PostBack("ResetPassword.aspx", "", "txtUsername=admin&btnResetPassword=Reset+password", "www.example.com");
            Assert.Contains("The password reset request has been sent.", sent.Body);
            // Takes the newest "*-admin.txt" mail written since the test began; Last() throws when
            // there is none.
            string mail = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "CyviRelMail")).GetFiles("*-admin.txt")
                .Where(f => f.LastWriteTime >= before).OrderBy(f => f.LastWriteTime).Last().FullName;
            Assert.Contains("http://127.0.0.1/NewPassword.aspx?username=admin", File.ReadAllText(mail));
        }

        [Fact]
        public void ReportPageConnectsOnlyToTheReportServersOfItsConfiguration()
        {
            // Signs in by query parameters and asks for a report server outside the site's
            // configuration.
            var page = pages.Value.Get("Report.aspx", null, "username=alice&password=alice&vault=" + VaultCookie.Split('=')[1] + "&server=http://www.example.com/ReportServer&path=/Sales/ByYear");
            Assert.Contains("<div id=\"error\">Report server not allowed</div>", page.Body);
        }

        [Fact]
        public void ConfigurationIsRefusedOutsideTheAddressRange()
        {
            // Signs in as admin for a session that may open the configuration page.
            var signIn = pages.Value.Get("Default.aspx", KeptCookies("admin"));
            // IpRange is read now in the site's domain and written back when the block ends, even
            // when an assertion fails.
            using (pages.Value.KeepIpRange())
            {
                pages.Value.SetIpRange("127.0.0.0/8");
                Assert.Equal(200, pages.Value.Get("Configuration.aspx", signIn.SessionCookie).Status);

                pages.Value.SetIpRange("10.0.0.0/8");
                var refused = pages.Value.Get("Configuration.aspx", signIn.SessionCookie);
                Assert.Equal(302, refused.Status);
                Assert.Equal("/login.aspx?target=config", refused.Location);
            }
        }

        /// <summary>
        /// GARTANO's root (configuration, application, markup) with the built assemblies in its bin.
        /// </summary>
        private static string Site()
        {
            // Walks up from the test output until a folder holding GARTANO is found; TrimEnd('/')
            // makes GetDirectoryName drop a level rather than just a trailing slash.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "GARTANO")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string source = Path.Combine(root, "GARTANO");
            // A folder name of its own keeps this copy apart from the "site" folder that
            // Rest.PrepareSite builds beside it.
            string site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gartano-site");
            // Removed first so that each run starts from a fresh copy.
            if (Directory.Exists(site))
                Directory.Delete(site, true);
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            // Only the top-level files are copied, leaving out .cs sources; subfolders are not
            // copied.
            foreach (string file in Directory.GetFiles(source).Where(f => !f.EndsWith(".cs")))
                File.Copy(file, Path.Combine(site, Path.GetFileName(file)));
            // The built assemblies and their .xml files go into bin, where ASP.NET loads them
            // from.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.*").Where(f => f.EndsWith(".dll") || f.EndsWith(".xml")))
                File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)));
            return site;
        }

        /// <summary>
        /// Serializable so that it crosses back from the site's domain as a copy.
        /// </summary>
        [Serializable]
        public class Page
        {
            public int Status;
            public string Location;
            public string SessionCookie;
            public string Body;
        }

        /// <summary>
        /// Lives in the site's domain; tests reach it through a proxy, so each call runs there.
        /// </summary>
        public class Pages : MarshalByRefObject
        {
            /// <summary>Asks for a page, or posts a form to it, under the given host name.</summary>
            public Page Get(string path, string cookie, string query = "", string form = null, string host = null)
            {
                // Collects the page's body, which SimpleWorkerRequest writes to this writer.
                var output = new StringWriter();
                var request = new PageRequest(path, query, cookie, output) { Form = form, Host = host };
                // Returns only after the request's own thread ends, once EndOfRequest has set
                // Done.
                Rest.Process(request, request.Done);
                request.Page.Body = output.ToString();
                // Falls back to the cookie that was sent, so a caller can always pass
                // SessionCookie on to the next call.
                request.Page.SessionCookie = request.Page.SessionCookie ?? cookie;
                return request.Page;
            }

            /// <summary>Keeps the site's IpRange, in this domain, to put it back when disposed.</summary>
            public IDisposable KeepIpRange()
            {
                // Pages already runs in the site's domain, so Kept is built here directly rather
                // than through Rest.Keep, which uses the REST host's domain.
                return new Rest.Kept(SiteKey(), "IpRange");
            }

            /// <summary>The site's key in HKLM, as this domain reads it.</summary>
            private static string SiteKey()
            {
                // A request made up for Default.aspx gives GetSiteSpecificKey the HttpRequest it
                // needs; with the MFVersion setting it names the site's HKLM key.
                var request = new HttpContext(new SimpleWorkerRequest("Default.aspx", "", TextWriter.Null)).Request;
                return PRIVITOR.Utils.Helper.GetSiteSpecificKey(System.Configuration.ConfigurationManager.AppSettings["MFVersion"], request);
            }

            /// <summary>
            /// Sets the site's IpRange as an administrator would, in the registry this domain reads.
            /// </summary>
            public void SetIpRange(string range)
            {
                // CreateSubKey opens the key or makes it when missing; KeepIpRange removes such a
                // key again when left empty.
                using (RegistryKey site = Registry.LocalMachine.CreateSubKey(SiteKey()))
                {
                    site.SetValue("IpRange", range);
                }
            }

            /// <summary>
            /// A null lease keeps the proxy alive for the whole run, however long tests wait
            /// between calls.
            /// </summary>
            public override object InitializeLifetimeService()
            {
                return null;
            }
        }

        /// <summary>
        /// Feeds ASP.NET one request with the given cookie, form and host, and records the answer
        /// into Page.
        /// </summary>
        private class PageRequest : SimpleWorkerRequest
        {
            private string cookie;
            public string Form;
            public string Host;

            /// <summary>
            /// Set by EndOfRequest; Rest.Process's thread waits on it before ending.
            /// </summary>
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public readonly Page Page = new Page();

            public PageRequest(string page, string query, string cookie, TextWriter output)
                : base(page, query, output)
            {
                this.cookie = cookie;
            }

            public override string GetKnownRequestHeader(int index)
            {
                // Content-Type and Content-Length are sent only for a post; the length in
                // characters equals the byte count because the body is sent as ASCII.
                if (Form != null && index == HeaderContentType)
                    return "application/x-www-form-urlencoded";
                if (Form != null && index == HeaderContentLength)
                    return Form.Length.ToString();
                if (Host != null && index == HeaderHost)
                    return Host;
                // Any header not answered above falls to SimpleWorkerRequest, except Cookie, which
                // is the given cookie, possibly null.
                return index == HeaderCookie ? cookie : base.GetKnownRequestHeader(index);
            }

            // As the front server passes it: the host name that the request names.
            public override string GetServerName() { return Host ?? base.GetServerName(); }

            /// <summary>
            /// Any form, even an empty one, makes the request a POST.
            /// </summary>
            public override string GetHttpVerbName() { return Form == null ? "GET" : "POST"; }

            /// <summary>
            /// Form fields are URL-encoded, so ASCII holds them unchanged.
            /// </summary>
            public override byte[] GetPreloadedEntityBody() { return Form == null ? null : System.Text.Encoding.ASCII.GetBytes(Form); }

            public override bool IsEntireEntityBodyIsPreloaded() { return Form != null; }

            /// <summary>
            /// Only the code is kept; the description is dropped.
            /// </summary>
            public override void SendStatus(int statusCode, string statusDescription) { Page.Status = statusCode; }

            /// <summary>
            /// Keeps the Location header and, of the Set-Cookie headers, only the session cookie's
            /// "name=value" part before the first ';'.
            /// </summary>
            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderLocation)
                    Page.Location = value;
                else if (index == HeaderSetCookie && value.StartsWith("ASP.NET_SessionId"))
                    Page.SessionCookie = value.Split(';')[0];
            }

            /// <summary>
            /// Same as for known headers, for those sent by name, compared without case.
            /// </summary>
            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (name.Equals("Location", StringComparison.OrdinalIgnoreCase))
                    Page.Location = value;
                else if (name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase) && value.StartsWith("ASP.NET_SessionId"))
                    Page.SessionCookie = value.Split(';')[0];
            }

            /// <summary>
            /// Releases the thread that Rest.Process started, which waits on Done.
            /// </summary>
            public override void EndOfRequest() { Done.Set(); }
        }
    }
}
