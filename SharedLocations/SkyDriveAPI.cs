/*
 * Talks to the SkyDrive REST service over HttpWebRequest. It trades a refresh token for new
 * tokens, uploads a local file or a stream into a top-level folder and returns a shared link,
 * shortens links, and downloads then deletes a file. Every call goes through the generic
 * MakeRequest, which passes verb, content type, address and body to the lower MakeRequest and
 * parses the JSON reply into a nested reply class. The lower MakeRequest rewrites the host through
 * ServiceAddress and turns error replies into exceptions, so callers see only successful replies.
 * Each operation takes the access token as a parameter and keeps nothing between calls.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Configuration;
using System.Web;

namespace SharedLocations
{
    class SkyDriveAPI
    {
        private const string SkyDriveClientID = "YOUR_CLIENT_ID";

        public SkyDriveAPI()
        {
        }

        /// <summary>
        /// Returns true only when the reply carries both a new access token and a new refresh
        /// token. On any exception or a missing token it returns false, with accessToken null and
        /// updatedRefreshToken equal to the refresh token passed in, so the caller can store that
        /// out value either way.
        /// </summary>
        public bool AccessTokenFromRefreshToken(
            string refreshToken, out string accessToken, out string updatedRefreshToken)
        {
            try
            {
                string uri = string.Format(
                  "https://oauth.live.com/token?client_id={0}&redirect_uri=http://redirect.example/WebApplication1/Redirect.aspx&grant_type=refresh_token&refresh_token={1}",
                  Uri.EscapeDataString(SkyDriveClientID),
                  Uri.EscapeDataString(refreshToken)
                  );

                SkyDriveRefreshTokenResponse result = null;
                SkyDriveAPI.MakeRequest(
                    "GET",    /* verb */
                    null,     /* contentType */
                    uri,      /* uri */
                    null,     /* body */
                    out result          /* result */
                    );

                // A null reply object, which JSON deserialization gives for an empty body, throws
                // here and lands in the catch below, giving false.
                if (!string.IsNullOrEmpty(result.refresh_token) &&
                    !string.IsNullOrEmpty(result.access_token))
                {
                    updatedRefreshToken = result.refresh_token;
                    accessToken = result.access_token;
                    return true;
                }
            }
            catch
            {
                // Fallthrough
            }
            updatedRefreshToken = refreshToken;
            accessToken = null;
            return false;
        }

        /// <summary>
        /// Looks in the root listing for an entry whose name equals dstFolderName under a
        /// culture-sensitive comparison and whose type is 'folder', and uploads into it without
        /// overwriting. If none matches, it creates the folder under me/skydrive and calls itself
        /// again, so the next listing finds the new folder. Returns the shared link and sets fileId
        /// from the upload reply.
        /// </summary>
        public string UploadFile(string srcFilePath, string dstFolderName, string dstFilename,
            string accessToken, LinkType linkType, 
            bool automaticallyChangeNameIfAlreadyExists, out string fileId)
        {
            fileId = null;
            string uri = string.Format(
                "https://apis.live.net/v5.0/me/skydrive/files?access_token={0}",
                Uri.EscapeDataString(accessToken)
                );

            //
            // Check the folder with the given destination name exists.
            //
            SkyDriveFolderList folderList = null;
            SkyDriveAPI.MakeRequest(
                "GET",    /* verb */
                null,     /* contentType */
                uri,      /* uri */
                null,     /* body */
                out folderList          /* result */
                );
            foreach (SkyDriveFileOrFolder folder in folderList.data)
            {
                if (folder.name.CompareTo(dstFolderName) == 0 &&
                    folder.type == "folder")
                {
                    // On a SkyDriveException with code resource_already_exists, when
                    // automaticallyChangeNameIfAlreadyExists is true, the name suffix is bumped
                    // and the upload retried: 'report.txt' becomes 'report (2).txt', then 'report
                    // (3).txt'. Any other SkyDriveException, or a clash with the flag false, is
                    // rethrown. Other exception types pass straight out.
                    while (true)
                    {
                        try
                        {
                            string link = UploadFileToFolder(srcFilePath, folder.id,
                                dstFilename, accessToken, linkType, out fileId);
                            return link;
                        }
                        catch (SkyDriveException e)
                        {
                            if (e.ErrorObject.error.code ==
                                "resource_already_exists" &&
                                automaticallyChangeNameIfAlreadyExists == true)
                            {
                                dstFilename = 
                                    GetFileNameWithNextSuffix(dstFilename);
                            }
                            else
                            {
                                throw e;
                            }
                        }
                    }
                }
            }

            //
            // Create the folder if it doesn't exist.
            //
            CreateNewFolder("me/skydrive", dstFolderName, accessToken);

            //
            // Retry uploading the file now that the folder has been created.
            //
            return UploadFile(srcFilePath, dstFolderName, dstFilename,
                accessToken, linkType, automaticallyChangeNameIfAlreadyExists, out fileId);
        }


        //
        // This function adds (or updates) a number that goes before the
        // file's extension in its filename.
        // For example, given "document.txt", return:
        // => "document (2).txt"
        // For example, given "Cat video (2001).avi", return:
        // => "Cat video (2002).avi"
        // For example, given "Cat video(2001).avi", return:
        // => "Cat video(2001) (2).avi"
        // For example, given "Cat video (1).avi", return:
        // => "Cat video (2).avi"
        // For example, given "30 (31) (2).txt", return:
        // => "30 (31) (3).txt"
        //
        static private string GetFileNameWithNextSuffix(string filename)
        {
            string filenameNoExtension = Path.GetFileNameWithoutExtension(filename);

            int suffixNumber = 2;

            // \z anchors the pattern, so only a suffix at the very end of the name counts, and the
            // leading space is required. A bracketed number elsewhere in the name is left as it
            // is.
            System.Text.RegularExpressions.Match match =
                System.Text.RegularExpressions.Regex.Match(
                filenameNoExtension, " \\(\\d+\\)\\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // The digits are taken from the matched text, so ' (7)' gives 7 and the new suffix
                // is 8. A digit run too large for int makes int.Parse throw OverflowException.
                int suffixOldNumber = int.Parse(
                    System.Text.RegularExpressions.Regex.Match(
                    match.Value, "\\d+").Value);

                suffixNumber = suffixOldNumber + 1;

                // Remove the current suffix
                filenameNoExtension = filenameNoExtension.Substring(0, match.Index);
            }

            filenameNoExtension =
                filenameNoExtension +
                " (" + suffixNumber.ToString() + ")";

            // Path.GetExtension includes the dot, or is empty for names without one, so 'notes'
            // becomes 'notes (2)'. Any directory part of the input was already dropped by
            // GetFileNameWithoutExtension.
            filename = filenameNoExtension + Path.GetExtension(filename);
            return filename;
        }


        /// <summary>
        /// Unlike the path-based overload, this one never creates a folder. It uploads into the
        /// matching folder if one exists and into the drive root otherwise. It always sends
        /// overwrite=true, so a file with the same name is replaced rather than renamed. fileId and
        /// the shared link come from the same two requests as in UploadFileToFolder.
        /// </summary>
        public string UploadFile(Stream file, string filename, string folderName,
            string accessToken, LinkType linkType, out string fileId)
        {
            // The name is escaped once, here, so "a b" is sent as "a%20b".
            string escaped_filename = Uri.EscapeDataString(filename);

            fileId = null;
            string folderId = null;

            string uri = string.Format(
                "https://apis.live.net/v5.0/me/skydrive/files?access_token={0}",
                Uri.EscapeDataString(accessToken)
                );
            
            //
            // Check the folder with the given destination name exists.
            //
            SkyDriveFolderList folderList = null;
            SkyDriveAPI.MakeRequest(
                "GET",    /* verb */
                null,     /* contentType */
                uri,      /* uri */
                null,     /* body */
                out folderList          /* result */
                );
            // The loop does not stop at a match, so if several root folders share the name, the
            // last one listed receives the file.
            foreach (SkyDriveFileOrFolder folder in folderList.data)
            {
                if (folder.name.CompareTo(folderName) == 0 &&
                    folder.type == "folder")
                {
                    folderId = folder.id;
                }
            }


            // Upload into the parent folder.
            uri = string.Format(
                  "https://apis.live.net/v5.0/{0}/files/{1}?access_token={2}&overwrite=true",
                  Uri.EscapeDataString(folderId ?? ""),
                  escaped_filename,
                  Uri.EscapeDataString(accessToken)
                  );

            // Condition for root folder ...
            if (folderId == null)
            {
                // Used when no folder matched. The folderId ?? "" above only keeps
                // Uri.EscapeDataString from being given null, which would throw before this branch
                // is reached.
                uri = string.Format(
                  "https://apis.live.net/v5.0/me/skydrive/files/{0}?access_token={1}&overwrite=true",
                  escaped_filename,
                  Uri.EscapeDataString(accessToken)
                  );
            }

            // The stream is read from its current position to its end and is neither rewound nor
            // disposed here; the caller keeps ownership of it.
            Stream body = file;

            // Upload the file by making a PUT request
            // to the SkyDrive API.
            SkyDriveUploadResponse uploadResponse = null;

            SkyDriveAPI.MakeRequest(
                "PUT",    /* verb */
                null,     /* contentType */
                uri,      /* uri */
                body,     /* body */
                out uploadResponse        /* result */
                );

            fileId = uploadResponse.id;

            // The second request asks for the shared link of the uploaded item, using the path
            // segment shared_read_link or shared_edit_link chosen by linkType.
            uri = string.Format(
                "https://apis.live.net/v5.0/{0}/{1}?access_token={2}",
                Uri.EscapeDataString(uploadResponse.id),
                Uri.EscapeDataString(GetLinkTypeIdentifier(linkType)),
                Uri.EscapeDataString(accessToken)
                );
            SkyDriveLink linkResponse = null;
            SkyDriveAPI.MakeRequest(
                "GET",    /* verb */
                null,     /* contentType */
                uri,      /* uri */
                null,     /* body */
                out linkResponse        /* result */
                );

            string link = linkResponse.link;

            // Only links carrying all three markers are rewritten. For example,
            // 'redir.aspx?cid=X&resid=Y&parid=Z&authkey=K' becomes
            // 'redir?cid=X&resid=Y&parid=Z&authkey=K' after the first replace,
            // 'redir?resid=Y&parid=Z&authkey=K' after the second, and 'redir?resid=Y&authkey=K'
            // after the third. Each pattern needs a following '&', so a cid or parid that is the
            // last parameter stays in place.
            if (link.IndexOf("/redir.aspx?") != -1 &&
                link.IndexOf("?cid=") != -1 &&
                link.IndexOf("&parid=") != -1
                )
            {
                link = System.Text.RegularExpressions.Regex.Replace(
                    link, @"\/redir\.aspx\?", @"/redir?");
                link = System.Text.RegularExpressions.Regex.Replace(
                    link, @"\?cid\=[^\&]+\&", @"?");
                link = System.Text.RegularExpressions.Regex.Replace(
                    link, @"\&parid\=[^\&]+\&", "&");
            }
            return link;
        }



        /// <summary>
        /// Sends the link, escaped as a query value, to the shortening service and returns data.url
        /// from its JSON reply. A reply without a data object makes the return line throw
        /// NullReferenceException.
        /// </summary>
        public string ShortLink(string link)
        {
            string uri = string.Format(
                  "https://shorten.example/v1/shorten?username={0}&apikey={1}&longurl={2}",
                  Uri.EscapeDataString("shortlink-user"),
                  Uri.EscapeDataString("YOUR_API_KEY"),
                  Uri.EscapeDataString(link)
                  );

            ShortenedLink shortenedLink = null;

            SkyDriveAPI.MakeRequest(
                "GET",    /* verb */
                null,     /* contentType */
                uri,      /* uri */
                null,     /* body */
                out shortenedLink        /* result */
                );
            
            return shortenedLink.data.url;
        }

        /// <summary>
        /// Matches a reply shaped as {"data":{"url":...}}; the deserializer ignores other fields.
        /// </summary>
        private class ShortenedLink
        {
            public class Data
            {
                public string url { get; set; }
            }

            public Data data { get; set; }
        }


        /// <summary>
        /// Called only from the path-based UploadFile, with a listed folder's id. It uses
        /// overwrite=false, so a name clash comes back as a SkyDriveException with code
        /// resource_already_exists, which the caller's retry loop handles.
        /// </summary>
        static private string UploadFileToFolder(string srcFilePath, string folderId, string dstFilename, string accessToken, LinkType linkType, out string fileId)
        {
            string escaped_filename = Uri.EscapeDataString(dstFilename);

            // Upload into the parent folder.
            string uri = string.Format(
                  "https://apis.live.net/v5.0/{0}/files/{1}?access_token={2}&overwrite=false",
                  Uri.EscapeDataString(folderId),
                  escaped_filename,
                  Uri.EscapeDataString(accessToken)
                  );

            // Condition for root folder ...
            if (folderId == null)
            {
                uri = string.Format(
                  "https://apis.live.net/v5.0/files/{1}?access_token={2}&overwrite=false",
                  escaped_filename,
                  Uri.EscapeDataString(accessToken)
                  );
            }

            // Read the file and form the necessary parameters
            using (System.IO.FileStream input = new System.IO.FileStream(srcFilePath, FileMode.Open, FileAccess.Read))
            {
                // The using block also encloses the link request, so the file stays open until
                // that request finishes. It is closed when the method returns or throws.
                Stream body = input;

                // Upload the file by making a PUT request
                // to the SkyDrive API.
                SkyDriveUploadResponse uploadResponse = null;

                SkyDriveAPI.MakeRequest(
                    "PUT",    /* verb */
                    null,     /* contentType */
                    uri,      /* uri */
                    body,     /* body */
                    out uploadResponse        /* result */
                    );

                fileId = uploadResponse.id;

                uri = string.Format(
                    "https://apis.live.net/v5.0/{0}/{1}?access_token={2}",
                    Uri.EscapeDataString(uploadResponse.id),
                    Uri.EscapeDataString(GetLinkTypeIdentifier(linkType)),
                    Uri.EscapeDataString(accessToken)
                    );
                SkyDriveLink linkResponse = null;
                SkyDriveAPI.MakeRequest(
                    "GET",    /* verb */
                    null,     /* contentType */
                    uri,      /* uri */
                    null,     /* body */
                    out linkResponse        /* result */
                    );

                // Same redirect-link rewrite as in the stream overload of UploadFile.
                string link = linkResponse.link;
                if (link.IndexOf("/redir.aspx?") != -1 &&
                    link.IndexOf("?cid=") != -1 &&
                    link.IndexOf("&parid=") != -1
                    )
                {
                    link = System.Text.RegularExpressions.Regex.Replace(
                        link, @"\/redir\.aspx\?", @"/redir?");
                    link = System.Text.RegularExpressions.Regex.Replace(
                        link, @"\?cid\=[^\&]+\&", @"?");
                    link = System.Text.RegularExpressions.Regex.Replace(
                        link, @"\&parid\=[^\&]+\&", "&");
                }
                return link;
            }
        }

        public enum LinkType { read, edit }

        /// <summary>
        /// Maps the enum to the path segment for the link request. Any other numeric value cast to
        /// LinkType throws ArgumentException.
        /// </summary>
        static private string GetLinkTypeIdentifier(LinkType linkType)
        {
            switch (linkType)
            {
                case LinkType.read: return @"shared_read_link";
                case LinkType.edit: return @"shared_edit_link";
                default: throw new ArgumentException(@"linkType");
            }
        }

        /// <summary>
        /// Inside SkyDriveAPI the name SkyDriveLink resolves to this nested class. It receives the
        /// link field of the link request's JSON reply.
        /// </summary>
        public class SkyDriveLink
        {
            public string link { get; set; }
        }

        /// <summary>
        /// Fetches the file's metadata for its parent_id and creates a folder beside the file. It
        /// then moves the file into that folder, downloads the content to dstFilePath and deletes
        /// the file. Last, it deletes the folder and ignores errors from that delete. Only the move
        /// step has a cleanup path; exceptions from the download or RemoveFile propagate before
        /// step 4 runs.
        /// </summary>
        public void DownloadAndRemoveFile(string fileId, string dstFilePath, string accessToken)
        {

            // 1. Move the file to temporary directory.
            SkyDriveFileOrFolder destinationFolder = null;
            SkyDriveNoResult result = null;
            {
                string uri = string.Format(
                    "https://apis.live.net/v5.0/{0}?access_token={1}",
                    Uri.EscapeDataString(fileId),
                    Uri.EscapeDataString(accessToken)
                    );

                SkyDriveFileOrFolder fileOrFolder = null;
                SkyDriveAPI.MakeRequest(
                    "GET",    /* verb */
                    null,     /* contentType */
                    uri,      /* uri */
                    null,     /* body */
                    out fileOrFolder        /* result */
                    );


                // DateTime.Now.Ticks counts 100-nanosecond intervals, so calls made at different
                // times get different folder names.
                string destinationFolderName = "Download Folder " + DateTime.Now.Ticks.ToString();
                destinationFolder = CreateNewFolder(fileOrFolder.parent_id, destinationFolderName, accessToken);

                // If the move fails, the catch tries to delete the folder just created and
                // swallows any error from that delete. It then rethrows the move's exception with
                // 'throw;', which keeps its stack trace.
                try
                {

                    {
                        // Move the file to destinationFolder
                        SkyDriveDestination destination = new SkyDriveDestination();
                        destination.destination = destinationFolder.id;

                        // The body is {"destination": folderId}, since SkyDriveDestination has
                        // only this one property.
                        string destinationJSON = JsonConvert.SerializeObject(destination);
                        using (MemoryStream body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(destinationJSON)))
                        {
                            string uri2 = string.Format(
                                "https://apis.live.net/v5.0/{0}?access_token={1}",
                                Uri.EscapeDataString(fileId),
                                Uri.EscapeDataString(accessToken)
                                );
                            // MOVE is a custom HTTP verb that HttpWebRequest sends as set; the
                            // target comes from the JSON body. SkyDriveNoResult means the reply
                            // body is not read.
                            SkyDriveAPI.MakeRequest(
                                "MOVE", /* verb */
                                "application/json",     /* contentType */
                                uri2,      /* uri */
                                body,     /* body */
                                out result        /* result */
                                );
                        }
                    }

                }
                catch
                {
                    // Remove the destination folder before passing the error on.
                    try
                    {
                        string deleteUri = string.Format(
                            "https://apis.live.net/v5.0/{0}?access_token={1}",
                            Uri.EscapeDataString(destinationFolder.id),
                            Uri.EscapeDataString(accessToken)
                            );
                        SkyDriveAPI.MakeRequest(
                            "DELETE",    /* verb */
                            null,     /* contentType */
                            deleteUri,      /* uri */
                            null,     /* body */
                            out result        /* result */
                            );
                    }
                    catch { }
                    throw;
                }
            }

            // 2. Download the file, 
            // storing it in dstFilePath.
            {
                string uri = string.Format(
                    "https://apis.live.net/v5.0/{0}/content?access_token={1}",
                    Uri.EscapeDataString(fileId),
                    Uri.EscapeDataString(accessToken)
                    );
                // Streams the content of the file id to dstFilePath through MakeDownloadRequest,
                // which needs that file to exist already.
                SkyDriveAPI.MakeDownloadRequest(
                        "GET",    /* verb */
                        null,     /* contentType */
                        uri,      /* uri */
                        null,     /* body */
                        dstFilePath     /* destinationPath */
                        );

            }

            // 3. Clean up by removing file from /me/SkyDrive
            {
                RemoveFile(fileId, accessToken);
            }

            // 4. Delete destination folder
            if (destinationFolder != null)
            {
                try
                {
                    string uri = string.Format(
                        "https://apis.live.net/v5.0/{0}?access_token={1}",
                        Uri.EscapeDataString(destinationFolder.id),
                        Uri.EscapeDataString(accessToken)
                        );
                    SkyDriveAPI.MakeRequest(
                        "DELETE",    /* verb */
                        null,     /* contentType */
                        uri,      /* uri */
                        null,     /* body */
                        out result        /* result */
                        );

                }
                catch { }
            }
        }

        /// <summary>
        /// Deletes the item with the given id. Errors surface as exceptions from MakeRequest, and
        /// the reply is not parsed because SkyDriveNoResult is requested.
        /// </summary>
        public void RemoveFile(string fileId, string accessToken)
        {
            string uri = string.Format(
                "https://apis.live.net/v5.0/{0}?access_token={1}",
                Uri.EscapeDataString(fileId),
                Uri.EscapeDataString(accessToken)
                );

            SkyDriveNoResult result = null;
            SkyDriveAPI.MakeRequest(
                "DELETE",    /* verb */
                null,     /* contentType */
                uri,      /* uri */
                null,     /* body */
                out result        /* result */
                );
        }

        /// <summary>
        /// POSTs {"name": name} to the parent's address and returns the reply parsed as the new
        /// folder. DownloadAndRemoveFile uses its id for the move and the later delete; UploadFile
        /// ignores the return value.
        /// </summary>
        private SkyDriveFileOrFolder CreateNewFolder(string parentId, string name, string accessToken)
        {
            string uri = string.Format(
                "https://apis.live.net/v5.0/{0}?access_token={1}",
                Uri.EscapeDataString(parentId),
                Uri.EscapeDataString(accessToken)
                );

            SkyDriveName folderName = new SkyDriveName(name);
            string folderNameJSON = JsonConvert.SerializeObject(folderName);

            SkyDriveFileOrFolder result = null;
            using (MemoryStream body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(folderNameJSON)))
            {
                SkyDriveAPI.MakeRequest(
                    "POST",    /* verb */
                    "application/json",     /* contentType */
                    uri,      /* uri */
                    body,     /* body */
                    out result        /* result */
                    );
            }
            return result;
        }

        /* Errors ... */
        public class OAuthError
        {
            /// <summary>
            /// Fallback shape for error bodies whose error field is a plain string, such as
            /// token-service replies. MakeRequest tries it only after SkyDriveError parsing has
            /// given nothing.
            /// </summary>
            public string error { get; set; }
            public string error_description { get; set; }
        };

        /// <summary>
        /// Matches error bodies shaped {"error":{"code":...,"message":...}}. UploadFile compares
        /// the code with resource_already_exists.
        /// </summary>
        public class SkyDriveError
        {
            public SkyDriveErrorDetails error { get; set; }
        };

        public class SkyDriveErrorDetails
        {
            public string code { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Raised by MakeRequest for replies that parse as SkyDriveError. Message is the service's
        /// error message and InnerException is the original WebException.
        /// </summary>
        class SkyDriveException : System.Exception
        {
            public SkyDriveError ErrorObject;
            public SkyDriveException(SkyDriveError container, System.Exception inner)
                : base(container.error.message, inner)
            {
                this.ErrorObject = container;
            }
        }

        /// <summary>
        /// Marker type: when the generic MakeRequest is asked for it, the reply body is neither
        /// read nor parsed, and an empty instance is returned.
        /// </summary>
        class SkyDriveNoResult
        {
        }

        class AuthenticationThreadParams
        {
            public AuthenticationThreadParams(IntPtr parentHwnd, string SkyDriveClientID)
            {
                this.ParentHwnd = parentHwnd;
                this.AccessToken = null;
                this.AccessToken = null;
                this.SkyDriveClientID = SkyDriveClientID;
            }
            public IntPtr ParentHwnd { get; set; }
            public string RefreshToken { get; set; }
            public string AccessToken { get; set; }
            public string SkyDriveClientID { get; set; }
        }

        class SkyDriveRefreshTokenResponse
        {
            public string access_token { get; set; }
            public string refresh_token { get; set; }
        }

        /// <summary>
        /// id identifies the uploaded file for the link request and is handed back to callers as
        /// fileId.
        /// </summary>
        class SkyDriveUploadResponse
        {
            public string id { get; set; }
            public string source { get; set; }
        }


        /// <summary>
        /// Reply of the root listing, with its entries in data. A reply without data makes the
        /// foreach in UploadFile throw NullReferenceException.
        /// </summary>
        class SkyDriveFolderList
        {
            public List<SkyDriveFileOrFolder> data { get; set; }
        }

        /// <summary>
        /// One entry of a listing, or an item's metadata; the property names follow the JSON keys.
        /// UploadFile filters on name and type, DownloadAndRemoveFile reads parent_id, and
        /// CreateNewFolder's reply fills id.
        /// </summary>
        class SkyDriveFileOrFolder
        {
            public string id { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public string parent_id { get; set; }
            public string upload_location { get; set; }
            public int count { get; set; }
            public string link { get; set; }
            public string type { get; set; }
            public DateTime created_time { get; set; }
            public DateTime updated_time { get; set; }
        }

        class SkyDriveDestination
        {
            public SkyDriveDestination()
            {
            }
            public SkyDriveDestination(string destination_)
            {
                destination = destination_;
            }
            public string destination { get; set; }
        }

        class SkyDriveName
        {
            public SkyDriveName()
            {
            }
            public SkyDriveName(string name_)
            {
                name = name_;
            }
            public string name { get; set; }
        }

        /// <summary>
        /// The class, new() constraint lets SkyDriveNoResult be created with new ResultType(). The
        /// lower MakeRequest has already turned error replies into exceptions, so anything read
        /// here is a successful reply. The response is closed in finally, whether parsing succeeds
        /// or throws.
        /// </summary>
        internal static void MakeRequest<ResultType>(
            string verb, string contentType, string uri, System.IO.Stream body, out ResultType result)
            where ResultType : class, new()
        {
            result = null;
            HttpWebResponse response = MakeRequest(verb, contentType, uri, body);
            try
            {

                if (typeof(ResultType) == typeof(SkyDriveNoResult))
                {
                    result = new ResultType();
                }
                else
                {

                    // The whole body is read as text before parsing. A body that is empty or JSON
                    // null leaves result null, which the calling methods then dereference.
                    StreamReader copyResponse = new System.IO.StreamReader(response.GetResponseStream());
                    string responseBody = copyResponse.ReadToEnd();

                    // Parse and return the response.          
                    result = JsonConvert.DeserializeObject<ResultType>(responseBody);
                }
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Copies the successful reply body to dstFilePath in 4096-byte chunks. FileMode.Truncate
        /// opens an existing file and empties it. If dstFilePath does not exist, the FileStream
        /// constructor throws FileNotFoundException after the request has already been sent.
        /// </summary>
        internal static void MakeDownloadRequest(
                string verb, string contentType, string uri, System.IO.Stream body,
                string dstFilePath)
        {


            HttpWebResponse response = MakeRequest(verb, contentType, uri, body);
            try
            {

                byte[] buffer = new byte[4096];
                int bytesRead = 0;
                using (Stream input = response.GetResponseStream())
                {
                    using (FileStream writer = new FileStream(dstFilePath, FileMode.Truncate, FileAccess.Write))
                    {
                        while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            writer.Write(buffer, 0, bytesRead);
                        }
                        writer.Close();
                    }
                    input.Close();
                }


            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// The appSettings key SkyDriveServiceUrl, when set, takes the place of the scheme and host
        /// of every address here (drive, token service, link shortener); unset, the addresses stay.
        /// </summary>
        private static string ServiceAddress(string uri)
        {
            string serviceUrl = ConfigurationManager.AppSettings["SkyDriveServiceUrl"];
            if (string.IsNullOrEmpty(serviceUrl))
                return uri;
            return serviceUrl.TrimEnd('/') + uri.Substring(uri.IndexOf('/', uri.IndexOf("://") + 3));
        }

        internal static HttpWebResponse MakeRequest(
            string verb, string contentType, string uri, System.IO.Stream body)
        {
            HttpWebRequest request = WebRequest.Create(ServiceAddress(uri)) as HttpWebRequest;
            request.Method = verb;
            if (contentType != null)
            {
                request.ContentType = contentType;
            }

            // Requests without a body, such as the GET and DELETE calls here, never open the
            // request stream. A body is copied from its current position to its end in 4096-byte
            // chunks.
            if (body != null)
            {
                byte[] buffer = new byte[4096];
                int bytesRead = 0;
                using (Stream requestStream = request.GetRequestStream())
                {
                    while ((bytesRead = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        requestStream.Write(buffer, 0, bytesRead);
                    }
                    requestStream.Close();
                }
            }

            // Get the http response.
            HttpWebResponse response = null;
            try
            {
                response = request.GetResponse() as HttpWebResponse;
            }
            catch (WebException e)
            {
                string responseBody = "";
                {
                    // 400 and 500 errors through exception with HttpWebResponse as only property.
                    //
                    // ( https://msdn.microsoft.com/library/ee472861.aspx says 'If protocol 
                    // errors occur while the server is sending the response, a WebException of 
                    // type WebException is thrown by the GetResponse method. This exception 
                    // might not be thrown until the response stream is first accessed because 
                    // of buffering.' )
                    //
                    response = (HttpWebResponse)e.Response;
                    // e.Response is null when no reply arrived at all, as with a connection
                    // failure; responseBody then stays empty.
                    if (response != null)
                    {
                        StreamReader reader = new System.IO.StreamReader(response.GetResponseStream());
                        responseBody = reader.ReadToEnd();
                        response.Close();
                    }
                }

                SkyDriveError errorObj = null;
                try
                {
                    // A token-service body whose error is a plain string does not fit
                    // SkyDriveErrorDetails, so parsing throws and is swallowed here, and the
                    // OAuthError shape is tried next. An empty body parses to null and also falls
                    // through.
                    errorObj = JsonConvert.DeserializeObject<SkyDriveError>(responseBody);
                }
                catch { }
                if (null != errorObj)
                {
                    throw new SkyDriveException(errorObj, e);
                }
                else
                {
                    OAuthError oAuthError = null;
                    try
                    {
                        oAuthError = JsonConvert.DeserializeObject<OAuthError>(responseBody);
                    }
                    catch { }

                    if (oAuthError != null)
                    {
                        throw new ApplicationException(oAuthError.error + ": " + oAuthError.error_description, e);
                    }
                    else
                    {
                        // Bodies that fit neither shape, such as HTML or no body at all, end up
                        // here with the WebException's own message.
                        throw new ApplicationException(e.Message, e);
                    }
                }
            }
            // Only a non-error response gets here. The caller must close it, which both wrappers
            // do in finally.
            return response;
        }
    }
}
