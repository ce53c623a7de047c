/*
 * Tests sharing a vault file to a cloud drive served by CloudDriveServer, through a second hosted
 * copy of the site. The site and the drive are built lazily on first use and then shared by every
 * test of the class. Call keeps the ASP.NET session cookie in a field, so the login, the vault
 * choice and the share calls all run in one session. Shared links are then fetched over HTTP with
 * WebClient and compared with the file content the vault itself returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CloudDrive;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// Sharing through the cloud drive, against a site of its own whose web.config points
    /// SkyDriveServiceUrl at the cloud-drive stand-in started here.
    /// </summary>
    public class ShareTests
    {
        /// <summary>
        /// Binds a listener to port 0 to get a free loopback port, then frees it so the drive
        /// server can use it. Next it copies the test site's bin folder, Global.asax and web.config
        /// into share-site, rewrites the drive URL in web.config to that port, and hosts the copy.
        /// </summary>
        private static readonly Lazy<Tuple<CloudDriveServer, Rest.Host>> site = new Lazy<Tuple<CloudDriveServer, Rest.Host>>(() =>
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string drive = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new CloudDriveServer(drive + "/");

            string tests = AppDomain.CurrentDomain.BaseDirectory;
            string source = Path.Combine(tests, "site");
            Rest.Call("GET", "/server/status");
            string root = Path.Combine(tests, "share-site");
            // A copy left from an earlier run is removed first, because File.Copy fails when a
            // target file already exists.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            foreach (string file in Directory.GetFiles(Path.Combine(source, "bin")))
                File.Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
            File.Copy(Path.Combine(source, "Global.asax"), Path.Combine(root, "Global.asax"));
            // The replacement matches the exact key and value text, default URL included; any
            // other text leaves the setting unchanged.
            File.WriteAllText(Path.Combine(root, "web.config"), File.ReadAllText(Path.Combine(source, "web.config"))
                .Replace("key=\"SkyDriveServiceUrl\" value=\"http://127.0.0.1:8161\"", "key=\"SkyDriveServiceUrl\" value=\"" + drive + "\""));
            return Tuple.Create(server, (Rest.Host)Rest.CreateHost(typeof(Rest.Host), root));
        });

        /// <summary>
        /// ASP.NET session cookie from the last reply that set one, null until the first login.
        /// xUnit creates a new instance for each test, so the cookie does not carry across tests.
        /// </summary>
        private string cookie;

        private Rest.Response Call(string verb, string path, string body)
        {
            var headers = new Dictionary<string, string> { { "Content-Type", "application/json" } };
            if (cookie != null)
                headers["Cookie"] = cookie;
            // An absent body is sent as an empty string.
            var response = site.Value.Item2.Call(verb, path, body ?? "", headers.ToArray());
            // Only a Set-Cookie for ASP.NET_SessionId is kept, cut down to its name=value part
            // before the first ';'.
            if (response.SetCookie != null && response.SetCookie.StartsWith("ASP.NET_SessionId"))
                cookie = response.SetCookie.Split(';')[0];
            return response;
        }

        private static string Get(string url)
        {
            using (var client = new WebClient())
                return client.DownloadString(url);
        }

        [Fact]
        public void SharedFileComesBackFromItsLinkAndItsShortLink()
        {
            Assert.Equal(200, Call("PUT", "/session", "{\"Username\":\"bob\",\"Password\":\"bob\"}").Status);
            Assert.Equal(200, Call("PUT", "/session/vault", "{\"GUID\":\"{476D03A0-E2A0-4441-AE3B-18D992AE4BE4}\"}").Status);
            // The text FILE is replaced in each call with a file ID; version -1 is sent for both
            // the object and the file.
            const string share = "{\"ObjVer\":{\"Type\":0,\"ID\":1,\"Version\":-1},\"FileVer\":{\"ID\":FILE,\"Version\":-1},\"AccessToken\":\"token\",\"FolderName\":\"Shared\"}";

            var shared = Call("PUT", "/share/skydrive", share.Replace("FILE", "1"));
            Assert.Equal(200, shared.Status);
            string link = (string)JObject.Parse(shared.Body)["link"];
            string content = Call("GET", "/objects/0/1/latest/files/1/content", null).Body;
            Assert.Equal(content, Get(link));

            // Shortening must give a shorter link that still serves the same content.
            string shortLink = (string)JObject.Parse(Call("PUT", "/share/skydrive/Shorten", new JObject { { "link", link } }.ToString()).Body)["link"];
            Assert.True(shortLink.Length < link.Length);
            Assert.Equal(content, Get(shortLink));

            // A file ID the object does not have gives 404.
            Assert.Equal(404, Call("PUT", "/share/skydrive", share.Replace("FILE", "99")).Status);

            // The drive stores a name with a space as it is (object 2's file is "Service agreement.txt").
            Assert.Equal(200, Call("PUT", "/share/skydrive", share.Replace("\"ID\":1", "\"ID\":2").Replace("FILE", "2")).Status);
            // The drive's base URL is the link up to "/links/". Its file listing for the same
            // access token shows the name as stored.
            string files = Get(link.Remove(link.IndexOf("/links/")) + "/v5.0/me/skydrive/files?access_token=token");
            Assert.Contains("\"name\":\"Service agreement.txt\"", files);
        }
    }
}
