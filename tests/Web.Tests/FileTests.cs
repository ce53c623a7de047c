/*
 * Tests the web site's file endpoints through Rest.Call, and each test works on documents it
 * creates itself. The constructor signs the session in and opens the vault. Call wraps Rest.Call
 * so that a cookie set by a download does not displace the session cookie. Upload posts raw
 * content to /files and returns the server's upload description with a title and a txt extension
 * added. NewDocument creates a document from such descriptions and returns its latest-version
 * path, which Files and Content use to list and read files. Multipart builds a one-part form body
 * for the endpoints that take browser-style uploads.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// Uploads, downloads, file management and icons (FileHandler, with ObjectHandler's create and
    /// rename and StructureHandler's icons), each on a document of its own.
    /// </summary>
    public class FileTests
    {
        /// <summary>
        /// Sent with raw uploads, block chunks and content replacements, so the body is taken as
        /// bytes.
        /// </summary>
        private static readonly Dictionary<string, string> Raw = new Dictionary<string, string> { { "Content-Type", "application/octet-stream" } };

        /// <summary>
        /// xUnit builds a new instance for each test, so every test signs in with a session of its
        /// own.
        /// </summary>
        private readonly Rest.Session session = new Rest.Session();

        public FileTests()
        {
            Assert.Equal(200, Rest.Call("PUT", "/session", "{\"Username\":\"alice\",\"Password\":\"alice\"}", session).Status);
            Assert.Equal(200, Rest.Call("PUT", "/session/vault", "{\"GUID\":\"{476D03A0-E2A0-4441-AE3B-18D992AE4BE4}\"}", session).Status);
        }

        /// <summary>
        /// A call in the session; the cookie that downloads set (fileDownload) does not replace it.
        /// </summary>
        private Rest.Response Call(string verb, string path, string body = null, Dictionary<string, string> headers = null)
        {
            string cookie = session.Cookie;
            var response = Rest.Call(verb, path, body, session, headers);
            // For example, if a download leaves fileDownload=true as the session's cookie, the
            // previous ASP.NET session cookie is put back.
            if (!session.Cookie.StartsWith("ASP.NET_SessionId"))
                session.Cookie = cookie;
            return response;
        }

        /// <summary>
        /// A new document whose one file holds the uploads; returns "/objects/0/(id)/latest".
        /// </summary>
        private string NewDocument(string title, params JObject[] uploads)
        {
            var info = new JObject
            {
                { "PropertyValues", JArray.Parse("[{\"PropertyDef\":100,\"TypedValue\":{\"DataType\":9,\"Lookup\":{\"Item\":0}}},{\"PropertyDef\":0,\"TypedValue\":{\"DataType\":1,\"Value\":\"" + title + "\"}}]") },
                { "Files", new JArray(uploads) },
            };
            var created = Call("POST", "/objects/0", info.ToString());
            Assert.Equal(200, created.Status);
            // Takes the new object's ID from ObjVer.ID; for example, ID 42 gives
            // "/objects/0/42/latest".
            return "/objects/0/" + (int)JObject.Parse(created.Body)["ObjVer"]["ID"] + "/latest";
        }

        private JObject Upload(string content, string title)
        {
            var upload = JObject.Parse(Call("POST", "/files", content, Raw).Body);
            // The server's description is passed back as it came, with only Title and Extension
            // added, so NewDocument can attach the upload.
            upload["Title"] = title;
            upload["Extension"] = "txt";
            return upload;
        }

        private JArray Files(string document)
        {
            return JArray.Parse(Call("GET", document + "/files").Body);
        }

        private string Content(string document, int file)
        {
            return Call("GET", document + "/files/" + file + "/content").Body;
        }

        private static string Multipart(string fileName, string content)
        {
            // The boundary b must match the one in Form's Content-Type header.
            return "--b\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: text/plain\r\n\r\n" + content + "\r\n--b--\r\n";
        }

        private static readonly Dictionary<string, string> Form = new Dictionary<string, string> { { "Content-Type", "multipart/form-data; boundary=b" } };

        [Fact]
        public void UploadBecomesTheFileOfANewDocument()
        {
            string document = NewDocument("One upload", Upload("uploaded in one request", "single"));

            var file = Files(document).Single();
            // Name is the title without its extension.
            Assert.Equal("single", (string)file["Name"]);
            Assert.Equal("uploaded in one request", Content(document, (int)file["ID"]));
        }

        [Fact]
        public void BlocksBecomeAFileOfAnExistingDocument()
        {
            string document = NewDocument("Block upload", Upload("first", "first"));
            // Starts a block upload; the returned UploadID addresses the chunks.
            var upload = JObject.Parse(Call("POST", "/files/upload", "{\"Title\":\"blocks\",\"Extension\":\"txt\"}").Body);
            int id = (int)upload["UploadID"];
            // The chunks are sent out of order. With a chunk size of 5, chunk 2 starts at byte 5,
            // so the parts join by number to AAAAABBB.
            Assert.Equal(200, Call("POST", "/files/upload/" + id + "?resumableChunkNumber=2&resumableChunkSize=5", "BBB", Raw).Status);
            Assert.Equal(200, Call("POST", "/files/upload/" + id + "?resumableChunkNumber=1&resumableChunkSize=5", "AAAAA", Raw).Status);
            // 8 is the 5 bytes of chunk 1 plus the 3 of chunk 2.
            upload["Size"] = 8;

            var added = JObject.Parse(Call("POST", document + "/files/upload", new JArray(upload).ToString()).Body);

            int file = (int)added["AddedFiles"].Single()["ID"];
            Assert.Equal("AAAAABBB", Content(document, file));
            // The new file sits beside the document's first file rather than replacing it.
            Assert.Equal(2, Files(document).Count);
        }

        [Fact]
        public void DownloadOfAMissingFileAnswers404()
        {
            string document = NewDocument("Missing file", Upload("x", "x"));

            // The document holds only the one file from its upload, so file 999 does not exist.
            var r = Call("GET", document + "/files/999/content");

            Assert.Equal(404, r.Status);
            // The error body repeats the HTTP status in its Status field.
            Assert.Equal(404, (int)JObject.Parse(r.Body)["Status"]);
        }

        [Fact]
        public void DownloadAsAPdfThatTheServerCannotMakeAnswersItsError()
        {
            string document = NewDocument("Not a PDF", Upload("plain text", "plain"));

            // Asking for a PDF of a plain text file fails with 400.
            var r = Call("GET", document + "/files/" + (int)Files(document).Single()["ID"] + "/content?format=pdf");

            Assert.Equal(400, r.Status);
            Assert.Equal(400, (int)JObject.Parse(r.Body)["Status"]);
        }

        [Fact]
        public void CacheHeadersGetA304OnlyWhileTheDocumentIsCheckedIn()
        {
            string document = NewDocument("Cached", Upload("cached content", "cached"));
            var file = Files(document).Single();
            var cached = new Dictionary<string, string> { { "If-None-Match", (string)file["Version"] } };
            // The tag is the file's current Version, so while the document is checked in the
            // server answers 304 with no body.
            Assert.Equal(304, Call("GET", document + "/files/" + file["ID"] + "/content", null, cached).Status);

            Assert.Equal(200, Call("PUT", document + "/checkedout", "{\"Value\":2}").Status);
            file = Files(document).Single();
            // The tag matches the version after check-out, yet the full content still comes back.
            cached["If-None-Match"] = (string)file["Version"];
            var r = Call("GET", document + "/files/" + file["ID"] + "/content", null, cached);

            Assert.Equal(200, r.Status);
            Assert.Equal("cached content", r.Body);
        }

        [Fact]
        public void FriendlyPathDownloadsTheFileOfASingleFileDocument()
        {
            string document = NewDocument("Friendly", Upload("the only file", "friendly"));
            // Splitting "/objects/0/42/latest" on '/' gives "", objects, 0, 42 and latest, so
            // index 3 is the ID.
            string id = document.Split('/')[3];

            Assert.Equal("the only file", Call("GET", "/objects/0/0-1000/" + id + "/l/l/Friendly").Body);
        }

        [Fact]
        public void DocumentsComeBackAsZip()
        {
            string one = NewDocument("Zip one", Upload("a", "a"), Upload("b", "b"));
            string two = NewDocument("Zip two", Upload("c", "c"));

            var zip = Call("GET", one + "/files/content");
            Assert.Equal("application/zip", zip.ContentType);
            // A zip archive starts with the bytes PK, and the raw body also holds entry names such
            // as b.txt.
            Assert.StartsWith("PK", zip.Body);
            Assert.Contains("b.txt", zip.Body);

            // Each document is sent as type, ID and -1 joined by encoded slashes, and the
            // documents are joined by encoded commas; filesToDownload stays empty.
            string form = "filesToDownload=&objectsToDownload=" + string.Join("%2C", new[] { one, two }.Select(d => "0%2F" + d.Split('/')[3] + "%2F-1"));
            var both = Call("POST", "/objects/files;form", form, new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } });
            Assert.Equal("application/zip", both.ContentType);
            // The multi-file document and the single file both appear by name with "(ID " after
            // it.
            Assert.Contains("Zip one (ID ", both.Body);
            Assert.Contains("c (ID ", both.Body);
        }

        [Fact]
        public void FileIsListedReadRenamedCopiedAndDeleted()
        {
            string from = NewDocument("Manage", Upload("manage me", "manage"));
            string to = NewDocument("Copy target", Upload("target", "target"));
            int file = (int)Files(from).Single()["ID"];

            // EscapedName includes the extension.
            Assert.Equal("manage.txt", (string)JObject.Parse(Call("GET", from + "/files/" + file).Body)["EscapedName"]);
            Assert.Equal(200, Call("PUT", from + "/files/" + file + "/title", "{\"Value\":\"renamed.md\"}").Status);
            // The title set as renamed.md comes back as renamed, so the extension does not become
            // part of the title.
            Assert.Equal("\"renamed\"", Call("GET", from + "/files/" + file + "/title").Body.Trim());

            // Names the source and target documents by type and ID and the file by its ID as a
            // string.
            string copy = "{\"CopyFromObjVer\":{\"Type\":0,\"ID\":" + from.Split('/')[3] + ",\"Version\":-1},\"CopyToObjVer\":{\"Type\":0,\"ID\":" + to.Split('/')[3] + ",\"Version\":-1},\"fileParam\":\"" + file + "\"}";
            Assert.Equal(200, Call("POST", "/objects/copyFile", copy).Status);
            var copied = Files(to).Single(f => (string)f["Name"] == "renamed");
            Assert.Equal("manage me", Content(to, (int)copied["ID"]));

            Assert.Equal(200, Call("DELETE", to + "/files/" + (int)copied["ID"]).Status);
            // Only the target's original file is left after the copy is deleted.
            Assert.Equal(new[] { "target" }, Files(to).Select(f => (string)f["Name"]));
        }

        [Fact]
        public void EmptyFileIsAdded()
        {
            string document = NewDocument("Empty", Upload("full", "full"));

            // The body is a JSON string naming the file; its extension is split off, leaving the
            // name blank.
            var added = JObject.Parse(Call("PUT", document + "/addemptyfile", "\"blank.txt\"").Body);

            Assert.Equal("blank", (string)Files(document).Single(f => (int)f["ID"] == (int)added["ID"])["Name"]);
            Assert.Equal("", Content(document, (int)added["ID"]));
        }

        [Fact]
        public void ContentIsReplaced()
        {
            string document = NewDocument("Replace", Upload("old content", "replace"));
            int file = (int)Files(document).Single()["ID"];

            var replaced = Call("PUT", document + "/files/" + file + "/content", "new content", Raw);
            Assert.Equal(200, replaced.Status);
            Assert.Equal("new content", Content(document, file));
            // The check-in that the replacement makes is the one new version.
            Assert.Equal(2, (int)JObject.Parse(replaced.Body)["ObjVer"]["Version"]);

            // The form's file name replace.md also changes the stored file's extension to md.
            Assert.Equal(200, Call("PUT", document + "/files/" + file + "/content", Multipart("replace.md", "from a form"), Form).Status);
            Assert.Equal("from a form", Content(document, file));
            Assert.Equal("md", (string)Files(document).Single()["Extension"]);
        }

        [Fact]
        public void FormPostIsStoredForUploadFrame()
        {
            var stored = JObject.Parse(Call("POST", "/filesws", Multipart("notes.txt", "from the browser"), Form).Body);

            // The title is the uploaded file name without its extension.
            Assert.Equal("notes", (string)stored["Title"]);
            // 16 is the length of "from the browser".
            Assert.Equal(16, (int)stored["Size"]);
            // The stored description is passed directly as an upload, as Upload's results are.
            string document = NewDocument("Stored", stored);
            Assert.Equal("from the browser", Content(document, (int)Files(document).Single()["ID"]));
        }

        [Fact]
        public void ObjectTypeAndClassIconsAreImages()
        {
            foreach (string icon in new[] { "/structure/objecttypes/0/icon", "/objects/0/classes/1/icon" })
            {
                var r = Call("GET", icon);
                Assert.Equal("image/png", r.ContentType);
                // A PNG file starts with a byte followed by the letters PNG, so the raw body
                // contains them.
                Assert.Contains("PNG", r.Body);
            }
        }
    }
}
