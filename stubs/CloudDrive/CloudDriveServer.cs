// Stands in for the outside services that SharedLocations.SkyDriveAPI calls: the cloud drive's web
// API (/v5.0/...: folder listing, folder creation, upload, share link), its token service (/token)
// and the link shortener (/v1/shorten). One HttpListener on 127.0.0.1 serves all three, keeps the
// files in memory, and serves the share links (/links/<id>) and short links (/s/<n>) it hands out.
// Run: mono CloudDrive.exe [http://127.0.0.1:8161/]; the web.config key SkyDriveServiceUrl points
// SkyDriveAPI at it. Tests start it in-process with new CloudDriveServer(prefix).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace CloudDrive
{
    public class CloudDriveServer : IDisposable
    {
        private const string Root = "me/skydrive";

        private class Item
        {
            public string id { get; set; }
            public string name { get; set; }
            public string type { get; set; }
            public string parent_id { get; set; }
            [JsonIgnore]
            public byte[] Content;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Item> items = new List<Item>();
        private readonly List<string> shortLinks = new List<string>();

        public CloudDriveServer(string prefix)
        {
            this.listener.Prefixes.Add(prefix);
            this.listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8161/";
            using (new CloudDriveServer(prefix))
            {
                Console.WriteLine("Cloud drive stand-in: " + prefix);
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
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    lock (this.items)
                        Handle(context.Request, context.Response);
                }
                catch (FileNotFoundException e)
                {
                    Reply(context.Response, 404, new { error = new { code = "resource_not_found", message = e.Message } });
                }
                catch (Exception e)
                {
                    Reply(context.Response, 500, new { error = new { code = "server_error", message = e.Message } });
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string self = request.Url.GetLeftPart(UriPartial.Authority);
            string path = request.Url.AbsolutePath.TrimStart('/');
            string verb = request.HttpMethod;

            if (path == "token")
            {
                int n = this.items.Count;
                // Every request to token gets tokens, with no grant or credential checked, and
                // they are named after the current item count. A real token service checks what it
                // is sent.
                Reply(response, 200, new { access_token = "access-" + n, refresh_token = "refresh-" + n });
            }
            else if (path == "v1/shorten")
            {
                this.shortLinks.Add(request.QueryString["longurl"]);
                Reply(response, 200, new { data = new { url = self + "/s/" + (this.shortLinks.Count - 1) } });
            }
            else if (path.StartsWith("s/"))
            {
                response.Redirect(this.shortLinks[int.Parse(path.Substring(2))]);
            }
            else if (path.StartsWith("links/"))
            {
                byte[] content = Find(path.Substring(6)).Content;
                response.ContentType = "application/octet-stream";
                response.OutputStream.Write(content, 0, content.Length);
            }
            else if (!path.StartsWith("v5.0/"))
            {
                Reply(response, 404, new { error = new { code = "resource_not_found", message = "No such address." } });
            }
            else if (string.IsNullOrEmpty(request.QueryString["access_token"]))
            {
                Reply(response, 401, new { error = new { code = "request_token_missing", message = "No access token." } });
            }
            else
            {
                // Any non-empty access_token reaches the drive handlers. Unlike the real API, the
                // token is not checked against those issued.
                HandleDrive(request, response, self, path.Substring(5), verb);
            }
        }

        private void HandleDrive(HttpListenerRequest request, HttpListenerResponse response, string self, string path, string verb)
        {
            int filesAt = path.IndexOf("/files");
            if (verb == "GET" && path == Root + "/files")
            {
                Reply(response, 200, new { data = this.items.Where(i => i.parent_id == Root).ToList() });
            }
            else if (verb == "PUT" && filesAt > 0)
            {
                // The name is unescaped once from the address as sent (the listener's Url has already
                // unescaped its path), as the drive's API does.
                string sent = request.RawUrl.Split('?')[0];
                string name = Uri.UnescapeDataString(sent.Substring(sent.IndexOf("/files/") + 7));
                string parent = path.Substring(0, filesAt);
                Item file = this.items.FirstOrDefault(i => i.parent_id == parent && i.name == name);
                if (file != null && request.QueryString["overwrite"] != "true")
                {
                    Reply(response, 400, new { error = new { code = "resource_already_exists", message = "The file exists." } });
                    return;
                }
                if (file == null)
                    file = Add(name, "file", parent);
                MemoryStream content = new MemoryStream();
                request.InputStream.CopyTo(content);
                file.Content = content.ToArray();
                Reply(response, 201, new { id = file.id, source = self + "/links/" + file.id });
            }
            else if (verb == "POST")
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                Reply(response, 201, Add(JsonConvert.DeserializeAnonymousType(body, new { name = "" }).name, "folder", path));
            }
            else if (verb == "GET" && (path.EndsWith("/shared_edit_link") || path.EndsWith("/shared_read_link")))
            {
                Reply(response, 200, new { link = self + "/links/" + Find(path.Remove(path.LastIndexOf('/'))).id });
            }
            else
            {
                Reply(response, 404, new { error = new { code = "resource_not_found", message = "No such item." } });
            }
        }

        private Item Add(string name, string type, string parent)
        {
            Item item = new Item() { id = type + "." + (this.items.Count + 1), name = name, type = type, parent_id = parent };
            this.items.Add(item);
            return item;
        }

        private Item Find(string id)
        {
            Item item = this.items.FirstOrDefault(i => i.id == id);
            if (item == null)
                throw new FileNotFoundException(id);
            return item;
        }

        private static void Reply(HttpListenerResponse response, int status, object result)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
