using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRIVITOR.Utils;
using CyviRel.Web.Service;
using System.Runtime.InteropServices;
using CyviRelAPI;
using SharedLocations;
using System.Web;
using Ionic.Zip;
using CyviRel.Web.Service.Structs;
using CyviRel.Web.Service.Structs.Input;
using CyviRel.Web.Service.Utils;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ObjVer = CyviRelAPI.ObjVer;
using ObjectVersion = CyviRelAPI.ObjectVersion;
using ObjectFile = CyviRelAPI.ObjectFile;
using FileVer = CyviRelAPI.FileVer;
using Vault = CyviRelAPI.Vault;


namespace PRIVITOR.RestHandlers
{
    public class FileHandler : RestHandler
    {
        [RestMethod("/filesws", Method = "POST")]
        [RestMethod("/files", Method = "POST")]
        public CyviRel.Web.Service.Structs.Union<UploadInfo, UploadInfo[]> UploadTemporaryFile()
        {
            string singleFileStr = HttpContext.Request["singleFile"];
            if (singleFileStr != null)
                singleFileStr = singleFileStr.ToLower();

            // Check if this was a multipart request which probably contains files.
            // In case of making it easy for the client, will just check whether it is a "multipart" request.
            if (HttpContext.Request.ContentType.StartsWith("multipart/form-data"))
            {
                // If the singleFile parameter is absent, one attached file means single mode and
                // several mean an array. "true" requires exactly one file, and "false" always
                // returns an array, even for one file.
                bool singleFileMode = HttpContext.Request.Files.Count == 1;
                if (singleFileStr == "true")
                {
                    if (!singleFileMode)
                        throw new ArgumentException("Only one file is allowed when using singleFile mode");
                }
                else if (singleFileStr == "false")
                    singleFileMode = false;

                // There are 1 to N files attached using a mutipart request
                return UploadFormFiles(singleFileMode);
            }
            else
            {
                // A raw body can carry only one file, so an explicit multi-file request must use
                // multipart encoding.
                if (singleFileStr == "false")
                    throw new ArgumentException("Use multipart/form-data encoding when uploading multiple files");

                // This is a raw file request. Just access the input stream.
                var uploadID = UploadFileToCyviRel(HttpContext.Request.InputStream, HttpContext.Request.ContentLength);
                // A raw upload has no file name, so the title and extension are null here. Callers
                // that add the file then fall back to "Unnamed" and an empty extension.
                return new CyviRel.Web.Service.Structs.Union<UploadInfo, UploadInfo[]>(new UploadInfo(uploadID, null, null, HttpContext.Request.ContentLength));
            }
        }

        [RestMethod("/share/skydrive", Method = "PUT")]
        public SkyDriveLink ShareSkyDrive(SkydriveUploadObject skydriveUploadObj)
        {

            ObjVer ov = Parser.GetObjVer(skydriveUploadObj.ObjVer.Type.ToString(), skydriveUploadObj.ObjVer.ID.ToString(), skydriveUploadObj.ObjVer.Version.ToString(), true);
            ObjectVersion obv = LogicContext.Vault.ObjectOperations.GetObjectInfo(ov, ov.Version == -1, false);
            ObjectFile objFile = Parser.GetFileByID(obv.Files, skydriveUploadObj.FileVer.ID, obv);

            MemoryStream ms = new MemoryStream();

            FileDownloadSession fileDownloadSession = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_Begin(objFile.ID, objFile.Version);
            long position = 0;
            long fileSize = fileDownloadSession.FileSize;
            string fileName = objFile.Title;
            fileName = PRIVITOR.Utils.Helper.EncodeDocumentFileName(fileName);
            fileName = !string.IsNullOrEmpty(objFile.Extension) ? string.Format("{0}.{1}", fileName, objFile.Extension) : fileName;
            // Request the data from CyviRel server in 500kb chunks
            while (fileDownloadSession.FileSize - position > 0)
            {
                // The cast is safe only while the remainder fits in an int. The min caps each
                // request at 500 KB.
                int bytesToRequest = Math.Min(500 * 1024, (int)(fileDownloadSession.FileSize - position));

                byte[] dataBuffer = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(
                    fileDownloadSession.DownloadID, bytesToRequest, position) as byte[];

                ms.Write(dataBuffer, 0, dataBuffer.Length);
                position += dataBuffer.Length;
            }

            // Close the download session on the server
            ms.Position = 0; // Sometimes it fails to commit if this not done
            // This read at the end position ends the server download session. The stream is
            // rewound first so the upload to the cloud starts at byte 0.
            LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(fileDownloadSession.DownloadID, 1, position);
            SkyDriveAPI skyDrvAPI = new SkyDriveAPI();
            string errorString = string.Empty;

            // errorString is not inspected. The returned link is passed back as is.
            string link = skyDrvAPI.UploadFile(ms, fileName, skydriveUploadObj.FolderName, skydriveUploadObj.AccessToken, SkyDriveAPI.LinkType.edit, out errorString);
            SkyDriveLink skyLink = new SkyDriveLink() { link = link };
            return skyLink;
        }

        [RestMethod("/share/skydrive/Shorten", Method = "PUT")]
        public SkyDriveLink ShortLink(SkyDriveLink link)
        {
            SkyDriveAPI skyDrvAPI = new SkyDriveAPI();
            SkyDriveLink shortLink = new SkyDriveLink() { link = skyDrvAPI.ShortLink(link.link) };
            return shortLink;
        }

        /// <summary>
        /// Replaces the file.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="id">The id.</param>
        /// <param name="version">The version.</param>
        /// <param name="fileIDstr">The file idstr.</param>
        [RestMethod("/objects/(int:TypeID)/(int:ID)/(int:Version)/files/(int:FileID)", Method = "PUT", Extension = "GARTANO")]
        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)/content", Method = "PUT")]
        public CyviRel.Web.Service.Structs.ObjectVersion ReplaceFile(string typeID, string id, string version, string fileIDstr)
        {
            IDParser idp = new IDParser(LogicContext);
            var objVer = idp.GetObjVer(typeID, id, version, true);
            int fileID = idp.ParseInteger(fileIDstr, "File ID");

            string title = null;
            string fileName = null;
            string format = null;

            foreach (string key in this.HttpContext.Request.Files)
            {
                var postedFile = this.HttpContext.Request.Files[key];
                fileName = Path.GetFileName(postedFile.FileName);
                int dotStart = fileName.LastIndexOf('.');
                if (dotStart > -1)
                {
                    format = fileName.Substring(dotStart + 1);
                }
            }

            var objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1, false);

            using (CheckOutScope scope = new CheckOutScope(LogicContext, objVersion))
            {

                FileVer fver = null;

                foreach (ObjectFile f in scope.ObjectVersion.Files)
                {
                    if (f.ID == fileID)
                    {
                        fver = f.FileVer;
                        // An extension taken from the uploaded name wins. Without one, the file
                        // keeps its current extension.
                        if (format == null) // if we weren't provided a format, use the existing one.
                            format = f.Extension;
                        // title is always null at this point, so the existing title is kept.
                        if (title != null) // if we're provided with a title, then just use that. Else use the file existing one.
                            break;
                        title = f.Title;

                        break;
                    }
                }

                if (fver == null)
                    throw new ArgumentException(string.Format("File ID {0} is not present on object ID {1}, version {2}, type {3}.",
                        fileID,
                        objVer.ID,
                        objVer.Version,
                        objVer.Type));

                Stream inputStream;
                long size;

                // The file loop above only reads the name. The content comes from here, and a
                // multipart request must hold exactly one file.
                if (HttpContext.Request.ContentType.StartsWith("multipart/form-data"))
                {
                    if (HttpContext.Request.Files.Count != 1)
                        throw new ArgumentException("There must be exactly one file present in the request when replacing file");

                    inputStream = HttpContext.Request.Files[0].InputStream;
                    size = HttpContext.Request.Files[0].ContentLength;
                }
                else
                {
                    inputStream = HttpContext.Request.InputStream;
                    size = HttpContext.Request.ContentLength;
                }

                var uploadID = UploadFileToCyviRel(inputStream, size);

                // Renaming happens inside the check-out, before the content is committed, so the
                // new extension from the uploaded name is applied to the version the check-in makes.
                LogicContext.Vault.ObjectFileOperations.RenameFile(scope.ObjectVersion.ObjVer, fver, title, format, true);

                // The upload is committed onto the existing file ID and version inside the
                // check-out, replacing its content.
                LogicContext.Vault.ObjectFileOperations.UploadFileCommit(uploadID, fver.ID, fver.Version, size);
                scope.Commit(); // This checks the object back in if it were checked out

                ObjectVersion objectVersion;

                if (scope.ObjectVersion.ObjectCheckedOut)
                    objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(scope.ObjectVersion.ObjVer, false, false);
                else
                    objectVersion = scope.ObjectVersion;

                return new CyviRel.Web.Service.Structs.ObjectVersion(objectVersion);
            }
        }

        private ExtendedObjectVersion addFileToObject(ObjectVersion objVersion, List<UploadInfo> uploadInfo)
        {
            List<string> nameCollision = new List<String>();
            List<CyviRel.Web.Service.Structs.FileVer> addedFilesList = new List<CyviRel.Web.Service.Structs.FileVer>();

            using (CheckOutScope scope = new CheckOutScope(LogicContext, objVersion))
            {
                foreach (var x in uploadInfo)
                {
                    var title = x.Title;
                    var format = x.Extension;
                    if (string.IsNullOrEmpty(title))
                        title = "Unnamed";
                    if (string.IsNullOrEmpty(format))
                        format = "";

                    try
                    {
                        FileVer fver = LogicContext.Vault.ObjectFileOperations.AddFile(scope.ObjectVersion.ObjVer, title, format, "");

                        LogicContext.Vault.ObjectFileOperations.UploadFileCommit(x.UploadID.Value, fver.ID, fver.Version, x.Size.Value);
                        addedFilesList.Add(new CyviRel.Web.Service.Structs.FileVer(fver));
                    }
                    catch (System.Exception err)
                    {
                        uint errCode = ErrorHelper.ExtractCyviRelErrorCode(err.Message);
                        switch (errCode)
                        {
                            // A duplicate name does not abort the batch. The name is reported in
                            // DuplicateFilesUploadFailed, and the other files are still added and
                            // committed. Any other error propagates out of the check-out scope.
                            case 38: // duplicate name
                                nameCollision.Add(title + '.' + format);
                                break;
                            default:
                                throw err;
                        }
                    }
                }

                // Commit runs after all files are added, so every successful addition lands in a
                // single new object version.
                scope.Commit(); // This checks the object back in if it were checked out

                ObjectVersion objectVersion;

                // If the object is still checked out after Commit, the scope's version is re-read
                // from the server so the returned data reflects the committed files.
                if (scope.ObjectVersion.ObjectCheckedOut)
                    objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(scope.ObjectVersion.ObjVer, false, false);
                else
                    objectVersion = scope.ObjectVersion;

                var objVer2 = ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(objectVersion, null, GetParameter("include", ""), LogicContext);
                objVer2.AddedFiles = addedFilesList.ToArray();
                objVer2.DuplicateFilesUploadFailed = nameCollision.ToArray();
                return objVer2;
            }
        }

        /// <summary>
        /// Adds the file.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="id">The id.</param>
        /// <param name="version">The version.</param>
        /// <param name="uploadInfos">Binary content</param>
        [RestMethod("/objects/(type)/(objectid)/(version)/files/upload", Method = "POST")]
        public ExtendedObjectVersion AddFile(string typeID, string id, string version, List<UploadInfo> uploadInfos)
        {
            IDParser idp = new IDParser(LogicContext);
            var objVer = idp.GetObjVer(typeID, id, version, true);


            var objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1, false);

            List<String> fileNames = new List<String>();
            foreach (ObjectFile objectFile in objVersion.Files)
                fileNames.Add(objectFile.Title + '.' + objectFile.Extension);

            bool collision;
            string newTitle;
            int sequence;
            List<UploadInfo> uploadInfoList = new List<UploadInfo>();

            // iterate over upload files list
            foreach (UploadInfo x in uploadInfos)
            {
                // Defaults are written back into the UploadInfo objects themselves, which
                // addFileToObject then reads.
                if (string.IsNullOrEmpty(x.Title))
                    x.Title = "Unnamed";
                if (string.IsNullOrEmpty(x.Extension))
                    x.Extension = "";

                String fileName = x.Title + '.' + x.Extension;
                newTitle = string.Empty;
                sequence = 0;
                do
                {
                    collision = false;
                    foreach (String tmpFileName in fileNames)
                    {
                        if (tmpFileName == fileName)
                        {
                            // The counter keeps rising and the name list is rescanned after every
                            // change. "Report.docx" with "Report (1).docx" already present
                            // therefore becomes "Report (2).docx".
                            newTitle = String.Format("{0} ({1})", x.Title, ++sequence);
                            fileName = newTitle + '.' + x.Extension;
                            collision = true;
                            break;
                        }
                    }
                } while (collision);

                if (!String.IsNullOrEmpty(newTitle))
                    x.Title = newTitle;
                // The final name is added to the list, so two uploads with the same name in one
                // request also get distinct names.
                fileNames.Add(x.Title + '.' + x.Extension);
                uploadInfoList.Add(x);
            }

            return addFileToObject(objVersion, uploadInfoList);
        }

        /// <summary>
        /// Adds the file.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="id">The id.</param>
        /// <param name="version">The version.</param>
        [RestMethod("/objects/(type)/(objectid)/(version)/files", Method = "POST")]
        public ExtendedObjectVersion AddFile(string typeID, string id, string version)
        {
            IDParser idp = new IDParser(LogicContext);
            var objVer = idp.GetObjVer(typeID, id, version, true);


            var objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1, false);

            UploadInfo[] uploadInfos;
            if (HttpContext.Request.ContentType.StartsWith("multipart/form-data"))
            {
                // There are 1 to N files attached using a mutipart request
                uploadInfos = (UploadInfo[])UploadFormFiles(false).Value;
            }
            else
            {
                // This is a raw file request. Just access the input stream.
                var uploadID = UploadFileToCyviRel(HttpContext.Request.InputStream, HttpContext.Request.ContentLength);

                uploadInfos = (new UploadInfo[] { new UploadInfo(uploadID, null, null, HttpContext.Request.ContentLength) });
            }

            return addFileToObject(objVersion, uploadInfos.ToList());
        }

        /// <summary>
        /// Adds the empty file.
        /// </summary>
        /// <param name="typeIDParam">The type ID param.</param>
        /// <param name="objectIDParam">The object ID param.</param>
        /// <param name="versionParam">The version param.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        [RestMethod("/objects/(int:typeID)/(int:objID)/(:version)/addemptyfile", Method = "PUT", Deprecated = true)]
        public CyviRel.Web.Service.Structs.FileVer AddEmptyFile(string typeIDParam, string objectIDParam, string versionParam, string fileName)
        {
            var objVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam);

            // A name without a dot makes LastIndexOf return -1, and Substring(0, -1) then throws.
            // The name must contain a dot.
            int fileNameSeparator = fileName.LastIndexOf('.');

            string title = fileName.Substring(0, fileNameSeparator);
            string extension = fileName.Substring(fileNameSeparator + 1);

            return new CyviRel.Web.Service.Structs.FileVer(LogicContext.Vault.ObjectFileOperations.AddEmptyFile(objVer, title, extension));

        }

        // -----------------
        // DOWNLOAD SECTION
        // -----------------

        /// <summary>
        /// Downloads the file default path.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="minIDSeg">The min ID seg.</param>
        /// <param name="maxIDSeg">The max ID seg.</param>
        /// <param name="objectID">The object ID.</param>
        /// <param name="versionType">Type of the version.</param>
        /// <param name="version">The version.</param>
        /// <param name="objectname">The objectname.</param>
        [RestMethod("/objects/(int:TypeID)/(int:minID)-(int:maxID)/(int:objectID)/([lsc])/([lc]|v\\d+)/(:objectname)", RawOutput = true)]
        public void DownloadFileDefaultPath(string typeID, string minID, string maxID, string objectID, string versionType, string version, string objectname)
        {
            var objectVersion = GetObjectVersionByPathParams(typeID, objectID, versionType, version);

            // Without a file-name segment, only single-file objects can be downloaded. Multi-file
            // objects must name the file.
            if (!objectVersion.SingleFile)
            {
                string message = string.Format("Please specify the file. Object '{0}' (ID: {1}, Version: {2}) is a multi-file object.", objectVersion.Title, objectVersion.ObjVer.ID, objectVersion.ObjVer.Version);
                throw new NotFoundException(message);
            }

            DownloadFile(objectVersion, objectVersion.Files[1]);
        }

        [RestMethod("/objects/(int:TypeID)/(int:minID)-(int:maxID)/(int:ID)/([lsc])/([lc]|v\\d+)/(:objectname)/(:filename)", RawOutput = true)]
        public void DownloadFileDefaultPath(string typeID, string minID, string maxID, string objectID, string versionType, string version, string objectname, string filename)
        {
            ObjectVersion obVersion = GetObjectVersionByPathParams(typeID, objectID, versionType, version);
            ObjectFile subOb = null;

            foreach (ObjectFile obFile in obVersion.Files)
            {
                string fileName2 = obFile.Title;
                if (!string.IsNullOrEmpty(obFile.Extension))
                    fileName2 += "." + obFile.Extension;
                // File names match case-insensitively on title plus extension. The first match
                // wins if names differ only in case.
                if (filename.ToLower() == fileName2.ToLower())
                {
                    subOb = obFile;
                    break;
                }
            }
            if (subOb == null)
            {
                throw new NotFoundException(string.Format("Object {0} (ID {1}, Version {2}) does not contain file named {3}.", obVersion.Title, obVersion.ObjVer.ID, obVersion.ObjVer.Version, filename));
            }
            DownloadFile(obVersion, subOb);
        }


        protected ObjectVersion GetObjectVersionByPathParams(string typeID, string objectID, string versionType, string version)
        {
            // The versionType part of URL is either 'l' (latest, meaning just take the latest version)
            // or refers to a specific version, in which case the version part starts with 'v'.
            if (versionType == "l")
            {
                var lObjVer = Parser.GetObjVer(typeID, objectID, "latest", true);
                return LogicContext.Vault.ObjectOperations.GetObjectInfo(lObjVer, true, false);
            }

            // The route only allows "l", "c" or "v<digits>" as the version segment. With a
            // non-latest type, anything not starting with 'v' is rejected.
            if (version[0] != 'v')
                throw new ArgumentException("The version argument must start with 'v' when referring to a specific version");

            // For example, "v12" becomes "12" and is parsed as version 12.
            var verParam = version.Substring(1);
            var objVer = Parser.GetObjVer(typeID, objectID, verParam);
            return LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, false, false);
        }

        /// <summary>
        /// Downloads the file with filename.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="objectID">The object ID.</param>
        /// <param name="version">The version.</param>
        /// <param name="filename">The filename.</param>
        [RestMethod("/objects/(int:TypeID)/(int:ID)/(int:version)/files;name/(str:fileName)", RawOutput = true)]
        [RestMethod("/objects/(int:TypeID)/(int:ID)/(latest)/files;name/(:fileName)", RawOutput = true)]
        public void DownloadFileWithFilename(string typeID, string objectID, string version, string filename)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version, true);

            var objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1, false);

            ObjectFile subOb = null;
            foreach (ObjectFile obFile in objVersion.Files)
            {
                string fileName2 = obFile.Title;
                if (!string.IsNullOrEmpty(obFile.Extension))
                    fileName2 += "." + obFile.Extension;
                if (filename.ToLower() == fileName2.ToLower())
                {
                    subOb = obFile;
                    break;
                }
            }
            if (subOb != null)
            {
                DownloadFile(objVersion, subOb);
                return;
            }

            throw new NotFoundException(string.Format("Object '{0}' (ID: {1}, Version: {2}) has no file named '{3}'", objVersion.Title, objVersion.ObjVer.ID, objVersion.ObjVer.Version, filename));
        }

        /// <summary>
        /// Downloads the file.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="objectID">The object ID.</param>
        /// <param name="version">The version.</param>
        /// <param name="fileParam">The file param.</param>
        [RestMethod("/objects/(int:TypeID)/(int:ID)/(int:Version)/files/(int:FileID)/download", RawOutput = true)]
        [RestMethod("/objects/(int:TypeID)/(int:ID)/(latest)/files/(int:FileID)/download", RawOutput = true)]
        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)/content", RawOutput = true)]
        public void DownloadFile(string typeID, string objectID, string version, string fileParam)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version, true);

            var objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1, false);

            var objFile = Parser.GetFileByIDOrGUID(objVersion.Files, fileParam, objVersion);

            DownloadFile(objVersion, objFile);
        }

        /// <summary>
        /// Downloads the archive.
        /// </summary>
        [RestMethod("/objects/files;form", Method = "POST")]
        public void DownloadArchive()
        {
            var formFiles = HttpContext.Request.Form["filesToDownload"];
            var formObjects = HttpContext.Request.Form["objectsToDownload"];
            var timeZoneOffsetString = HttpContext.Request.Form["timezoneOffset"];
            string zipName = HttpContext.Request.Form["fileName"];
            // Both fields are comma-separated lists of "type/id/version" or
            // "type/id/version/fileID". Empty entries, including those from a blank field, are
            // dropped below.
            var filesToDownload = formFiles.Split(',').ToList();
            var objectsToDownload = formObjects.Split(',').ToList();

            var downloadList = filesToDownload.Concat(objectsToDownload).ToList();
            downloadList = downloadList.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

            HttpContext.Response.Clear();
            HttpContext.Response.ClearHeaders();
            zipName = zipName ?? "CyviRel";
            int timeZoneOffset;
            // In case there's no timezone info available default to UTC instead.
            // We can't use the timezone info of the server since it might be different from the user's timezone
            // (in case the user uses CyviRel Web and the server is somewhere else in the world).
            var zipDate = DateTime.UtcNow;
            // The offset is in minutes and is added to UTC. For example, 120 turns 14:30 UTC into
            // "1630" in the name.
            if (!string.IsNullOrEmpty(timeZoneOffsetString) && int.TryParse(timeZoneOffsetString, out timeZoneOffset))
                zipDate = zipDate.AddMinutes(timeZoneOffset);
            // The invariant culture keeps the digits and separators the same for every server
            // locale, producing a name like "Docs (yyyy-MM-dd HHmm).zip".
            zipName = string.Format("{0} ({1}).zip", zipName, zipDate.ToString("yyyy'-'MM'-'dd' 'HHmm", System.Globalization.CultureInfo.InvariantCulture));

            DownloadFilesAsZip(downloadList, zipName);
        }

        /// <summary>
        /// Downloads the files as zip.
        /// </summary>
        /// <param name="filesToDownload">The files to download.</param>
        public void DownloadFilesAsZip(List<string> filesToDownload, string fileName)
        {
            Dictionary<string, IObjectFile> filesToBeDownloaded = new Dictionary<string, IObjectFile>();

            ObjVer objVer = null;
            ObjectVersion objectVersion = null;
            IObjectFile objectFile = null;
            foreach (string file in filesToDownload)
            {
                // There are 3 to 4 values here.
                // If we have three values (Type, Id, Version), then download the all files from the object
                // If we have four values (Type, Id, Version, FileID) then only download this exact file
                var values = file.Split(new[] { '/' });

                // Fewer than three slash-separated parts make this indexing throw.
                objVer = Parser.GetObjVer(values[0], values[1], values[2]);

                // If we have a 4th value, we are downloading a specific file instead of all the files from the object
                string fileID = values.Length == 4 ? values[3] : null;

                objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1, false);

                string directoryName = null;
                // Files from multi-file objects go into a folder named after the object. Files
                // from single-file objects sit at the archive root.
                if(!objectVersion.SingleFile)
                {
                    directoryName = PRIVITOR.Utils.Helper.ConstructNameForFileSystem(objectVersion, objectVersion.GetNameForFileSystem(false));
                }

                if (fileID != null)
                {
                    objectFile = Parser.GetFileByID(objectVersion.Files, Convert.ToInt32(fileID), objectVersion);
                    AddFileToDownloadList(filesToBeDownloaded, objectVersion, objectFile, Convert.ToInt32(fileID), objectVersion.ThisVersionCheckedOut, directoryName);
                }
                else
                {
                    // Get the objects files: for a single file this is only just the one, but for a multi-file document there's 1-N.
                    foreach (ObjectFile objFile in objectVersion.Files)
                    {
                        AddFileToDownloadList(filesToBeDownloaded, objectVersion, objFile, objFile.FileVer.ID, objectVersion.ThisVersionCheckedOut, directoryName);
                    }
                }
            }

            DownloadMultipleFiles(filesToBeDownloaded, fileName);

        }

        /// <summary>
        /// Downloads the archive.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="objectID">The object ID.</param>
        /// <param name="version">The version.</param>
        [RestMethod("/objects/(type)/(objectid)/(version)/files/content", RawOutput = true)]
        public void DownloadArchive(string typeID, string objectID, string version)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version, true);

            var objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1, false);
            HttpContext.Response.BufferOutput = false;
            HttpContext.Response.Buffer = false;

            string fileName = objVersion.Title;

            // If we're downloading a latest version, try to see whether this is a cached request and cache headers
            // can be used instead.
            if (!objVersion.ThisVersionCheckedOut)
            {
                string ifModifiedSinceStr = HttpContext.Request.Headers["If-Modified-Since"];
                string ifNoneMatch = HttpContext.Request.Headers["If-None-Match"];
                if (!string.IsNullOrEmpty(ifModifiedSinceStr) || !string.IsNullOrEmpty(ifNoneMatch))
                {
                    bool noChange = true;
                    DateTime ifModifiedSince;
                    int ifNoneMatchInt;
                    if (DateTime.TryParse(ifModifiedSinceStr, out ifModifiedSince)
                        && ifModifiedSince != objVersion.LastModifiedUtc)
                        noChange = false;
                    if (int.TryParse(ifNoneMatch, out ifNoneMatchInt)
                        && ifNoneMatchInt != objVersion.ObjVer.Version)
                        noChange = false;

                    if (noChange)
                    {
                        HttpContext.Response.StatusCode = 304;
                        HttpContext.Response.SuppressContent = true;
                        return;
                    }
                }
            }

            var filesToBeDownloaded = new Dictionary<string, IObjectFile>();

            // If the object is checked out, we need to ask our own latest versions, otherwise
            // CyviRel will try to get the checked in versions for each of these files.
            if (objVersion.ThisVersionCheckedOut)
            {
                foreach (ObjectFile objFile in objVersion.Files)
                {
                    var objectFileLatestVer = this.GetLatestObjectVersionForFile(objVersion, objFile);
                    // Dictionary.Add throws if two files share a file-system name, so archive
                    // names must be unique here.
                    filesToBeDownloaded.Add(objFile.GetNameForFileSystem(), Parser.GetFileByID(objectFileLatestVer.Files, objFile.ID, objectFileLatestVer));
                }
            }
            else
            {
                foreach (ObjectFile objFile in objVersion.Files)
                {
                    filesToBeDownloaded.Add(objFile.GetNameForFileSystem(), objFile);
                }
            }

            HttpContext.Response.Cache.SetETag(objVersion.ObjVer.Version.ToString());
            HttpContext.Response.Cache.SetLastModified(objVersion.LastModifiedUtc);

            DownloadMultipleFiles(filesToBeDownloaded, fileName);
        }

        /// <summary>
        /// Downloads the multiple files.
        /// </summary>
        /// <param name="filesToBeDownloaded">The files to be downloaded.</param>
        /// <param name="fileName">Name of the file.</param>
        protected void DownloadMultipleFiles(Dictionary<string, IObjectFile> filesToBeDownloaded, string fileName)
        {
            // The check is case-insensitive, so "X.ZIP" keeps its extension rather than gaining a
            // second one.
            if (!fileName.ToLower().EndsWith(".zip"))
                fileName += ".zip";

            // Disallow invalid file name characters
            fileName = PRIVITOR.Utils.Helper.EncodeDocumentFileName(fileName);

            HttpContext.Response.ContentType = MimeMapping.GetMimeMapping(fileName) ?? "application/octet-stream";
            HttpContext.Response.AppendHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", fileName));
            // This is a cookie for jquery.fileDownload.js to tell
            // it when downloading is complete
            System.Web.HttpContext.Current.Response.SetCookie(
                new HttpCookie("fileDownload", "true")
                {
                    Path = "/"
                });


            // Entries are added as lazy streams and only read during Save, so every stream must
            // stay open until Save returns. They are disposed together afterwards.
            using (ZipFile zip = new ZipFile())
            {
                var allTheOpenStreamsOnMemoryRightNow = new List<Stream>();
                try
                {
                    foreach (var fileToBeDownloaded in filesToBeDownloaded)
                    {
                        var fileStream = new FileDownloadStream(LogicContext.Vault, fileToBeDownloaded.Value);
                        allTheOpenStreamsOnMemoryRightNow.Add(fileStream);

                        zip.AddEntry(fileToBeDownloaded.Key, fileStream);
                    }

                    zip.Save(HttpContext.Response.OutputStream);
                }
                finally
                {
                    foreach (var stream in allTheOpenStreamsOnMemoryRightNow)
                    {
                        stream.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Downloads the file.
        /// </summary>
        /// <param name="objectVersion">The object version structure.</param>
        /// <param name="objectFile">The object file structure.</param>
        protected void DownloadFile(CyviRelAPI.ObjectVersion objectVersion, CyviRelAPI.ObjectFile objectFile)
        {
            HttpContext.Response.BufferOutput = false;
            HttpContext.Response.Buffer = false;


            var fileName = objectFile.Title;
            fileName = PRIVITOR.Utils.Helper.EncodeDocumentFileName(fileName);
            if (!string.IsNullOrEmpty(objectFile.Extension))
                fileName = string.Format("{0}.{1}", fileName, objectFile.Extension);

            // If we are dealing with a file from a checked out object we want to check if it has been changed after checcking out.
            // This can be used for checking whether check-in is safe at the end of the download.
            if (objectVersion.ThisVersionCheckedOut && objectVersion.ObjVer.Version > 1
                && objectFile.LastWriteTimeUtc < objectVersion.CheckedOutAtUtc)
            {
                var modifiedTime = objectFile.LastWriteTimeUtc;
                // A last-write time of exactly midnight keeps the given version.
                if (modifiedTime.TimeOfDay.TotalSeconds != 0)
                {
                    // As long as modified time is midnight, we are the case that document has been modified only from outside.

                    // We need to use latest version, not the one we have been given, because the client might have
                    // varias values such as latest/stamped which is confusing and should be handled server side.
                    var objVerFromLatest = LogicContext.Vault.ObjectOperations.GetLatestObjVer(objectVersion.ObjVer.ObjID, false, false);
                    objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVerFromLatest, false, false);
                    objectFile = Parser.GetFileByID(objectVersion.Files, objectFile.ID, objectVersion);
                }
            }

            // If there were cache headers that told that the file hasn't been modified
            // and would use the same file, tell browser to use its cache. However, do not
            // allow this for files from checked out documents because their file versions
            // can potentially collide (one from checked in document, one from checked out document).
            var ifModifiedSinceStr = HttpContext.Request.Headers["If-Modified-Since"];
            var ifNoneMatch = HttpContext.Request.Headers["If-None-Match"];
            // Either header can trigger a 304. A header that is missing or unparsable does not
            // count as a change, so only a parsed mismatch forces a full download.
            if (!objectVersion.ObjectCheckedOut && (!string.IsNullOrEmpty(ifModifiedSinceStr) || !string.IsNullOrEmpty(ifNoneMatch)))
            {
                bool noChange = true;
                DateTime ifModifiedSince;
                int ifNoneMatchInt;
                // The date comparison is exact. Any difference from ChangeTimeUtc, even a
                // sub-second one, sends the file again.
                if (DateTime.TryParse(ifModifiedSinceStr, out ifModifiedSince)
                    && ifModifiedSince != objectFile.ChangeTimeUtc)
                    noChange = false;
                if (int.TryParse(ifNoneMatch, out ifNoneMatchInt)
                    && ifNoneMatchInt != objectFile.Version)
                    noChange = false;

                if (noChange)
                {
                    HttpContext.Response.StatusCode = 304;
                    HttpContext.Response.SuppressContent = true;
                    return;
                }
            }

            var formatParameter = GetParameter("format", "native");

            MFFileFormat fileFormat = MFFileFormat.MFFileFormatNative;
            if (formatParameter.Equals("pdf", StringComparison.InvariantCultureIgnoreCase))
                fileFormat = MFFileFormat.MFFileFormatPDF;

            var contentDisposition = "attachment";

            HttpContext.Response.ContentType = MimeMapping.GetMimeMapping(objectFile.Extension) ?? "application/octet-stream";

            // Default to native file format
            // If file extension is pdf and format is PDF, we do want to use it as native file content because it is a more special case
            // because otherwise we would be doing just format conversion pdf=>pdf  which means wasted time on server.
            if (fileFormat == MFFileFormat.MFFileFormatPDF)
            {
                HttpContext.Response.ContentType = "application/pdf";
                contentDisposition = "inline";

                // A pdf file asked for as pdf is streamed natively, with no conversion on the
                // server, but it is still sent inline as application/pdf.
                if (objectFile.Extension.Equals("pdf", StringComparison.InvariantCultureIgnoreCase))
                    fileFormat = MFFileFormat.MFFileFormatNative;
            }

            HttpContext.Response.AppendHeader("Content-Disposition", string.Format("{1}; filename=\"{0}\"", fileName, contentDisposition));
            // This is a cookie for jquery.fileDownload.js to tell
            // it when downloading is complete
            System.Web.HttpContext.Current.Response.SetCookie(
                new HttpCookie("fileDownload", "true")
                {
                    Path = "/"
                });

            FileDownloadSession fileDownloadSession;
            try
            {
                // If the download session cannot be opened, the server's error reaches the caller,
                // which answers with the error instead of the file.
                fileDownloadSession = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_BeginEx(objectFile.ID, objectFile.Version, fileFormat);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                throw;
            }


            long position = 0;
            long fileSize = fileDownloadSession.FileSize;
            const int defaultTransferBufferLength = 500 * 1024;

            bool macEnabled = GetBooleanParameter("mac", false);
            var hmac = HttpContext.Request.Headers["X-Hmac"];
            HashAlgorithm hmacCipher = null;

            if (!string.IsNullOrEmpty(hmac))
            {
                // A client-supplied X-Hmac header holds the key encrypted with the application's
                // RSA key. A per-request key takes precedence over the "mac" query flag, which
                // uses the context's own cipher instead.
                var hmacKey = RSAKeyManager.AccessKeyManager(LogicContext.Application).Decrypt(hmac, false);
                hmacCipher = new HMACSHA256(hmacKey);
            }
            else if (macEnabled)
            {
                hmacCipher = LogicContext.GetFileTransferMACCipher();
            }

            if (hmacCipher != null)
            {
                // The HMAC is appended after the file data, so Content-Length must include it.
                // With HMACSHA256, HashSize is 256 bits, so 32 extra bytes follow the file
                // content.
                fileSize += hmacCipher.HashSize / 8; // This many bytes will be added to the hash in the end.
                // The content is fed through TransformBlock one block at a time. An algorithm that
                // cannot take multiple blocks would need the whole file in one call, so it is
                // rejected before any header is written.
                if (!hmacCipher.CanTransformMultipleBlocks)
                    throw new SystemException(); // This should never happen as long as we use the supported hash algorithms
            }

            // Content-Length is set before any body bytes are flushed. Output is unbuffered, so
            // this header must be written first.
            HttpContext.Response.AppendHeader("Content-Length", fileSize.ToString());

            // IE9/IE8 fix, see also IE9 fix in table.js/resizeAndreposition function
            HttpBrowserCapabilities bc = System.Web.HttpContext.Current.Request.Browser;
            if (bc.Browser == "IE" && (bc.Version == "8.0"))
            {
                HttpContext.Response.AppendHeader("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1
                HttpContext.Response.AppendHeader("Pragma", "no-cache"); // HTTP 1.0.
                HttpContext.Response.AppendHeader("Expires", "0"); // Proxies
            }

            // The ETag is the object version while the If-None-Match check above compares against
            // the file version, so the two values can differ.
            HttpContext.Response.Cache.SetETag(objectVersion.ObjVer.Version.ToString());
            HttpContext.Response.Cache.SetLastModified(objectFile.ChangeTimeUtc.ToLocalTime());

            // Request the data from CyviRel server in blocks
            while (fileDownloadSession.FileSize - position > 0)
            {
                long remainingBytes = fileDownloadSession.FileSize - position;
                int bytesToRequest = defaultTransferBufferLength;

                // Sizes of Int32.MaxValue or more keep the full 500 KB request, because casting
                // remainingBytes to int would overflow.
                if (remainingBytes < Int32.MaxValue && remainingBytes > 0)
                {
                    bytesToRequest = Math.Min(defaultTransferBufferLength, (int)remainingBytes);
                }

                byte[] dataBuffer = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(
                    fileDownloadSession.DownloadID, bytesToRequest, position) as byte[];
                // The hash is updated with each block before the block is written, so the final
                // HMAC covers exactly the bytes the client receives, in the same order.
                if (hmacCipher != null)
                    hmacCipher.TransformBlock(dataBuffer, 0, dataBuffer.Length, dataBuffer, 0);
                HttpContext.Response.OutputStream.Write(dataBuffer, 0, dataBuffer.Length);
                HttpContext.Response.Flush();
                position += dataBuffer.Length;
            }

            // read zero bytes to close the session
            LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(fileDownloadSession.DownloadID, 1, position);

            if (hmacCipher != null)
            {
                // https://stackoverflow.com/questions/22578674/how-to-use-hashalgorithm-incrementally-without-calling-initializeinput-or-getth
                var testBuffer = new byte[0];
                // Finalizing with an empty input closes the incremental hash without adding any
                // data. Only after this call is Hash valid, and the call must produce no output
                // bytes of its own.
                var finalTest = hmacCipher.TransformFinalBlock(testBuffer, 0, 0);
                if (finalTest.Length > 0)
                    throw new SystemException();

                byte[] finalHmac = hmacCipher.Hash;
                // The trailing MAC length must match the 32 bytes (for SHA-256) already counted in
                // Content-Length. A different length would leave the response shorter or longer
                // than announced.
                if (finalHmac.Length != (hmacCipher.HashSize / 8))
                    throw new SystemException();

                // The MAC is written after the last data block, so a client reads fileSize - 32
                // bytes of content followed by the 32-byte code.
                HttpContext.Response.OutputStream.Write(finalHmac, 0, finalHmac.Length);
                HttpContext.Response.Flush();
            }
        }

        protected Union<UploadInfo, UploadInfo[]> UploadFormFiles(bool singleFileMode)
        {
            List<UploadInfo> uploadedInfos = new List<UploadInfo>();

            for (int postIndex = 0; postIndex < HttpContext.Request.Files.Count; postIndex++)
            {
                var postedFile = HttpContext.Request.Files[postIndex];
                var stream = postedFile.InputStream;
                var title = Path.GetFileName(postedFile.FileName);
                var format = "";
                int dotStart = title.LastIndexOf('.');
                if (dotStart > -1)
                {
                    format = title.Substring(dotStart + 1);
                    title = title.Remove(dotStart);
                }

                var contentLength = postedFile.ContentLength;
                var uploadID = UploadFileToCyviRel(stream, contentLength);

                var uploadInfo = new UploadInfo(uploadID, title, format, contentLength);

                // In single mode the first file is returned immediately. Any later files in the
                // request are not uploaded.
                if (singleFileMode)
                    return new Union<UploadInfo, UploadInfo[]>(uploadInfo);

                uploadedInfos.Add(uploadInfo);
            }

            // This is reached only in single mode with zero files posted.
            if (singleFileMode)
                throw new ArgumentException("The file is required when posting files in single file mode");

            return new Union<UploadInfo, UploadInfo[]>(uploadedInfos.ToArray());
        }

        /// <summary>
        /// Uploads the file to CyviRel.
        /// </summary>
        /// <param name="inputStream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <returns></returns>
        protected int UploadFileToCyviRel(Stream inputStream, long size)
        {
            // Begins a new server-side upload session. The returned ID is what a later
            // UploadFileCommit attaches to a file version.
            var uploadID = LogicContext.Vault.ObjectFileOperations.UploadFileBlockBegin_32bit();
            return UploadFileToCyviRel(inputStream, size, uploadID);
        }

        /// <summary>
        /// Uploads the file to CyviRel.
        /// </summary>
        /// <param name="inputStream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="uploadID">The upload ID.</param>
        /// <returns>Upload ID</returns>
        protected int UploadFileToCyviRel(Stream inputStream, long size, int uploadID)
        {
            return UploadFileToCyviRel(inputStream, size, uploadID, 0);
        }

        /// <summary>
        /// Uploads the file to CyviRel.
        /// </summary>
        /// <param name="inputStream">The stream.</param>
        /// <param name="size">The size.</param>
        /// <param name="uploadID">The upload ID.</param>
        /// <returns>Upload ID</returns>
        protected int UploadFileToCyviRel(Stream inputStream, long size, int uploadID, long startingPoint)
        {
            const int fileBlockSize = 500 * 1024;

            var fileBlockArray = new byte[fileBlockSize];

            long bytesRead = 0L;
            long totalBytesRead = 0L;
            // With size 0, no block is sent and the upload session stays empty.
            while (totalBytesRead < size)
            {
                // The last block is shorter than 500 KB. For example, a 1200 KB upload is sent as
                // 500, 500 and 200 KB blocks, and the 200 KB block gets a right-sized buffer.
                int blockBytes = (int)Math.Min(fileBlockSize, size - totalBytesRead);
                if (fileBlockArray.Length != blockBytes)
                {
                    // If this is the last block, we don't want it to contain 0s.
                    fileBlockArray = new byte[blockBytes];
                }
                // Each block is sent with the count Read actually returned. The offset advances by
                // that count, so a short read is continued on the next pass.
                bytesRead = inputStream.Read(fileBlockArray, 0, blockBytes);
                LogicContext.Vault.ObjectFileOperations.UploadFileBlock(uploadID, bytesRead,
                    startingPoint + totalBytesRead, fileBlockArray);
                totalBytesRead += bytesRead;
            }

            return uploadID;
        }

        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="objectID">The object ID.</param>
        /// <param name="version">The version.</param>
        /// <returns></returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/files", Method = "GET")]
        public CyviRel.Web.Service.Structs.ObjectFile[] GetFiles(string typeID, string objectID, string version)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version, false);

            var objInfo = LogicContext.Vault.ObjectFileOperations.GetFiles(objVer);

            return objInfo.Cast<CyviRelAPI.ObjectFile>().Select(of => new CyviRel.Web.Service.Structs.ObjectFile(of)).ToArray();
        }

        /// <summary>
        /// Gets the file info.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="objectID">The object ID.</param>
        /// <param name="version">The version.</param>
        /// <param name="fileParam">The file param.</param>
        /// <returns></returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)", Method = "GET")]
        public CyviRel.Web.Service.Structs.ObjectFile GetFileInfo(string typeID, string objectID, string version, string fileParam)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version);
            var objInfo = LogicContext.Vault.ObjectFileOperations.GetFiles(objVer);

            var file = Parser.GetFileByIDOrGUID(objInfo, fileParam, null);

            return new CyviRel.Web.Service.Structs.ObjectFile(file);
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="objectID">The object ID.</param>
        /// <param name="version">The version.</param>
        /// <param name="fileParam">The file param.</param>
        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)", Method = "DELETE")]
        public CyviRel.Web.Service.Structs.ObjectVersion DeleteFile(string typeID, string objectID, string version, string fileParam)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version);

            // The file is looked up first so that an unknown ID or GUID fails before RemoveFile is
            // called.
            var file = this.GetFileInfo(typeID, objectID, version, fileParam);

            return new CyviRel.Web.Service.Structs.ObjectVersion( LogicContext.Vault.ObjectFileOperations.RemoveFile(objVer, file.toMFType()));
        }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <param name="typeID">The type ID.</param>
        /// <param name="objectID">The object ID.</param>
        /// <param name="version">The version.</param>
        /// <param name="fileParam">The file param.</param>
        /// <returns></returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)/title", Method = "GET")]
        public string GetFileName(string typeID, string objectID, string version, string fileParam)
        {
            var objVer = Parser.GetObjVer(typeID, objectID, version, true);

            var objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1, false);

            var file = Parser.GetFileByIDOrGUID(objVersion.Files, fileParam, objVersion);

            string title = file.Title;

            return title;
        }

        /// <summary>
        /// Starts the upload session.
        /// </summary>
        /// <param name="startUpload">The start upload.</param>
        /// <returns></returns>
        [RestMethod("/files/upload", Method = "POST")]
        public UploadInfo StartUploadSession(UploadInfo startUpload)
        {
            startUpload.UploadID = LogicContext.Vault.ObjectFileOperations.UploadFileBlockBegin_32bit();
            return startUpload;
        }

        /// <summary>
        /// Ends the upload session.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="fileID">The file ID.</param>
        /// <param name="version">The version.</param>
        /// <param name="size">The size.</param>
        /// <param name="objVerInfo">The object ver info.</param>
        /// <returns></returns>
        [RestMethod("/files/(id)/(int:fileID)/(ver:version)/(int:size)/uploadcommit", Method = "POST")]
        public CyviRel.Web.Service.Structs.ObjectVersion EndUploadSession(string id, string fileID, string version, string size, CyviRel.Web.Service.Structs.ObjVer objVerInfo)
        {
            var idp = new IDParser(LogicContext);

            var objVer = new CyviRelAPI.ObjVer();
            objVer.ID = objVerInfo.ID;
            objVer.Version = objVerInfo.Version;
            objVer.Type = objVerInfo.Type;
            int i_fileID = idp.ParseInteger(fileID, "File ID");
            int uploadID = idp.ParseInteger(id, "Upload ID");
            int fVer = idp.ParseInteger(version, "File Version");
            // The size is parsed as a double and truncated, so "1024.0" is accepted as 1024.
            long lSize = (long)Convert.ToDouble(size);

            var objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1, false);

            // The upload is committed inside the check-out scope, and Commit checks the object in
            // again if the scope checked it out.
            using (CheckOutScope scope = new CheckOutScope(LogicContext, objVersion))
            {
                LogicContext.Vault.ObjectFileOperations.UploadFileCommit(uploadID, i_fileID, fVer, lSize);
                scope.Commit(); // This checks the object back in if it were checked out

                CyviRelAPI.ObjectVersion objectVersion;

                if (scope.ObjectVersion.ObjectCheckedOut)
                    objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(scope.ObjectVersion.ObjVer, false, false);
                else
                    objectVersion = scope.ObjectVersion;

                return new CyviRel.Web.Service.Structs.ObjectVersion(objectVersion);
            }
        }

        /// <summary>
        /// Uploads the block.
        /// </summary>
        /// <param name="uploadID">The upload ID.</param>
        /// <returns></returns>
        [RestMethod("/files/upload/(id)", Method = "POST")]
        public UploadInfo UploadBlock(string uploadID)
        {
            long startingPoint = 0;
            long chunkNumber = Parser.ParseLong(GetParameter("resumableChunkNumber", "0"), "Chunk size");
            long chunkSize = Parser.ParseLong(GetParameter("resumableChunkSize", "0"), "Chunk size");
            // Chunk numbers are treated as 1-based, so chunk N starts at (N - 1) * chunkSize. For
            // example, chunk 3 with a chunk size of 1048576 starts at offset 2097152. If either
            // parameter is absent, the block is written at offset 0.
            if (chunkNumber > 0 && chunkSize > 0)
                startingPoint = chunkNumber * chunkSize - chunkSize;

            Stream inputStream = null;
            long size = 0;

            if (HttpContext.Request.ContentType.StartsWith("multipart/form-data"))
            {
                if (HttpContext.Request.Files.Count != 1)
                    throw new ArgumentException("Request must contain only one segment of file data.");

                inputStream = HttpContext.Request.Files[0].InputStream;
                size = HttpContext.Request.Files[0].ContentLength;
            }
            else
            {
                inputStream = HttpContext.Request.InputStream;
                size = HttpContext.Request.ContentLength;
            }
            // Several blocks may be sent to the same upload session at different offsets. The
            // returned size is only the size of this segment, not the running total.
            return new UploadInfo(UploadFileToCyviRel(inputStream, size, Convert.ToInt32(uploadID), startingPoint), null, null, size);
        }

        [RestMethod("/objects/(int:TypeID)/(id:objectID)/(ver:version)/files/(int:FileID)/upload", Method = "PUT")] // PUT = replace file
        public CyviRel.Web.Service.Structs.ObjectVersion ReplaceFile(string typeID, string id, string version, string fileIDstr, UploadInfo uploadInfo)
        {
            var idp = new IDParser(LogicContext);
            var objVer = idp.GetObjVer(typeID, id, version, true);
            int fileID = idp.ParseInteger(fileIDstr, "File ID");

            var objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1, false);

            string title = null;
            using (CheckOutScope scope = new CheckOutScope(LogicContext, objVersion))
            {
                // SingleOrDefault throws if two files share the ID. No match gives null and the
                // explicit error below.
                ObjectFile objFile = scope.ObjectVersion.Files.Cast<ObjectFile>().SingleOrDefault(f => f.ID == fileID);

                if (objFile == null)
                {
                    throw new ArgumentException(string.Format("File ID {0} is not present on object ID {1}, version {2}, type {3}.",
                    fileID,
                    objVer.ID,
                    objVer.Version,
                    objVer.Type));
                }

                // title is always null here, so the file keeps its existing title. Only the
                // extension can change, and only when one is supplied.
                if (title == null)
                    title = objFile.Title;
                if (uploadInfo.Extension == null)
                {
                    uploadInfo.Extension = objFile.Extension;
                }
                // Renaming is done only when the title or extension differs, which avoids an extra
                // rename when nothing changed.
                if (uploadInfo.Title != objFile.Title || uploadInfo.Extension != objFile.Extension)
                {
                    LogicContext.Vault.ObjectFileOperations.RenameFile(scope.ObjectVersion.ObjVer, objFile.FileVer, title, uploadInfo.Extension, true);
                }

                LogicContext.Vault.ObjectFileOperations.UploadFileCommit(uploadInfo.UploadID.Value,
                            objFile.FileVer.ID,
                            objFile.FileVer.Version,
                            (long)uploadInfo.Size);

                scope.Commit(); // This checks the object back in if it were checked out

                CyviRelAPI.ObjectVersion objectVersion;

                if (scope.ObjectVersion.ObjectCheckedOut)
                    objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(scope.ObjectVersion.ObjVer, false, false);
                else
                    objectVersion = scope.ObjectVersion;
                return new CyviRel.Web.Service.Structs.ObjectVersion(objectVersion);
            }
        }

        private void AddFileToDownloadList(Dictionary<string, IObjectFile> filesToBeDownloaded, ObjectVersion objectVersion, CyviRelAPI.IObjectFile objectFile, int fileID, bool isCheckedOut, string directoryName)
        {
            string directoryAndFileName = string.Empty;

            if (isCheckedOut)
            {
                objectVersion = this.GetLatestObjectVersionForFile(objectVersion, objectFile);
                objectFile = Parser.GetFileByID(objectVersion.Files, fileID, objectVersion);
            }

            directoryAndFileName = objectFile.GetNameForFileSystem();

            if (directoryName != null)
            {
                directoryAndFileName = String.Format("{0}/{1}", directoryName, directoryAndFileName);
            }
            else
            {
                // This strips the last extension to get the base name. For example, "a.b.docx"
                // gives "a.b", which is then decorated and has ObjectFile.Extension re-appended.
                var fileNames = directoryAndFileName.Split('.');
                var filePlusExtension = string.Join(".", fileNames, 0, fileNames.Length - 1);
                directoryAndFileName = PRIVITOR.Utils.Helper.ConstructNameForFileSystem(objectVersion, filePlusExtension);
                directoryAndFileName = String.Format("{0}.{1}", directoryAndFileName, objectFile.Extension);
            }

            // ZIP entry names must be unique. When two entries map to the same name, the first one
            // is kept and later ones are silently left out.
            if (!filesToBeDownloaded.Keys.Contains(directoryAndFileName))
            {
                filesToBeDownloaded.Add(directoryAndFileName, objectFile);
            }
        }

        private ObjectVersion GetLatestObjectVersionForFile(ObjectVersion objectVersion, IObjectFile objectFile)
        {
            ObjVer objVerFromLatest = null;
            ObjectVersion objectVersionFromLatest = null;
            ObjectVersion resultObjectVersion = null;

            // A checked-out file whose last write is before the check-out and not at midnight is
            // read from the latest object version. Otherwise the given version is used.
            if (objectFile.LastWriteTimeUtc < objectVersion.CheckedOutAtUtc)
            {
                if (objectFile.LastWriteTimeUtc.TimeOfDay.TotalSeconds != 0)
                {
                    if (objVerFromLatest == null)
                    {
                        objVerFromLatest = LogicContext.Vault.ObjectOperations.GetLatestObjVer(objectVersion.ObjVer.ObjID, false, false);
                        objectVersionFromLatest = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVerFromLatest, false, false);
                    }

                    resultObjectVersion = objectVersionFromLatest;
                }
                else
                {
                    resultObjectVersion = objectVersion;
                }
            }
            else
            {
                resultObjectVersion = objectVersion;
            }

            return resultObjectVersion;
        }


        [RestMethod("/objects/copyFile", Method = "POST")]
        public CyviRel.Web.Service.Structs.ExtendedObjectVersion CopyFile(CyviRel.Web.Service.Structs.CopyFileInfo copyFileInfo)
        {
            CyviRel.Web.Service.Structs.ObjVer copyFromObjVer = copyFileInfo.CopyFromObjVer;
            CyviRel.Web.Service.Structs.ObjVer copyToObjVer = copyFileInfo.CopyToObjVer;

            Vault vault = LogicContext.Vault;
            CyviRelAPI.ObjVer toObjVer =
                Parser.GetObjVer(copyToObjVer.Type.ToString(), copyToObjVer.ID.ToString(), copyToObjVer.Version.ToString());
            CyviRelAPI.ObjVer fromObjVer =
                Parser.GetObjVer(copyFromObjVer.Type.ToString(), copyFromObjVer.ID.ToString(), copyFromObjVer.Version.ToString());

            var objVersion = vault.ObjectOperations.GetObjectInfo(fromObjVer, fromObjVer.Version == -1, false);
            ObjectFile fileIWannaCopy = Parser.GetFileByIDOrGUID(objVersion.Files, copyFileInfo.fileParam, objVersion);
            FileVer fileVersionIWannaCopy = fileIWannaCopy.FileVer;

            // If we weren't provided with a title & extension, these will probably be the same as of the file we're copying from
            string title = string.IsNullOrWhiteSpace(copyFileInfo.fileName) ? fileIWannaCopy.Title : copyFileInfo.fileName;
            string extension = string.IsNullOrWhiteSpace(copyFileInfo.format) ? fileIWannaCopy.Extension : copyFileInfo.format;
            // We need to tell CyviRel server to convert the file to PDF if it's not yet a PDF and we want a PDF
            MFFileFormat fileFormat = extension == "pdf"
                && fileIWannaCopy.Extension != "pdf"
                ? MFFileFormat.MFFileFormatPDF : MFFileFormat.MFFileFormatNative;

            // Start preparing the file upload from the "from" version, which we're gonna download
            const int maxTransferRate = 8 * 1024;

            long position = 0;
            int uploadSessionID = vault.ObjectFileOperations.UploadFileBlockBegin();
            FileDownloadSession fileDownloadSession = null;

            try
            {
                // If fileIWannaCopy is checked out and has a previous version, we need to return it.
                // Currently this is an issue in NET_MF1803.2 because CyviRel server returns a null version for a checked out file.
                // As a solution, return previous version of the file when checked out. This results in correct version contents.
                // If your system has only one (current) version for checked out documents, comparison will be false.
                if (objVersion.ObjectCheckedOutToThisUser && fileVersionIWannaCopy.Version > 1)
                {
                    // When the object is checked out to this user and the file has more than one
                    // version, the previous file version is read instead of the current one.
                    fileDownloadSession = vault.ObjectFileOperations.DownloadFileInBlocks_BeginEx(fileIWannaCopy.ID, fileIWannaCopy.Version - 1, fileFormat);
                }
                else
                {
                    fileDownloadSession = vault.ObjectFileOperations.DownloadFileInBlocks_BeginEx(fileIWannaCopy.ID, fileIWannaCopy.Version, fileFormat);
                }

                // Blocks are copied straight from the download session into the upload session at
                // the same offset, so the data is never held whole in memory.
                while (position < fileDownloadSession.FileSize)
                {
                    int bytesToRequest = (int)Math.Min(maxTransferRate, fileDownloadSession.FileSize - position);

                    vault.ObjectFileOperations.UploadFileBlock(
                        uploadSessionID,
                        bytesToRequest,
                        position,
                        vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(fileDownloadSession.DownloadID, bytesToRequest, position) as Array);

                    position += bytesToRequest;
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Now the file is uploaded and by committing it, we get it attached to the "to" version after we first check it out (if it were checked in).
            using (CheckOutScope scope = new CheckOutScope(LogicContext, toObjVer))
            {
                // Add the new file to target object to get the required fileversion structure.
                var fileVersion = vault.ObjectFileOperations.AddFile(scope.ObjectVersion.ObjVer, title, extension, "");
                // Commit the file with a desired title & extension
                vault.ObjectFileOperations.UploadFileCommit(uploadSessionID, fileVersion.ID, fileVersion.Version, position);

                scope.Commit(); // This checks the object back in if it were checked out

                CyviRelAPI.ObjectVersion objectVersion;

                // Get latest version to get the correct object version on return value
                if (scope.ObjectVersion.ObjectCheckedOut)
                    objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(scope.ObjectVersion.ObjVer, false, false);
                else
                    objectVersion = scope.ObjectVersion;

                // There's now a new version of the second file, as well as the target object also has a new version.
                return CyviRel.Web.Service.Structs.ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(objectVersion, null, GetParameter("include", ""), LogicContext);
            }
        }

        protected byte[] GetFileContent(ObjectVersion objectVersion, ObjectFile objectFile, string formatParameter = "native")
        {
            var ms = new List<byte>();

            // If we are dealing with a file from a checked out object we want to check if it has been changed after checcking out.
            // This can be used for checking whether check-in is safe at the end of the download.
            if (objectVersion.ThisVersionCheckedOut
                && objectFile.LastWriteTimeUtc < objectVersion.CheckedOutAtUtc)
            {
                var modifiedTime = objectFile.LastWriteTimeUtc;
                if (modifiedTime.TimeOfDay.TotalSeconds != 0)
                {
                    // As long as modified time is midnight, we are the case that document has been modified only from outside.

                    // We need to use latest version, not the one we have been given, because the client might have
                    // varias values such as latest/stamped which is confusing and should be handled server side.
                    var objVerFromLatest = LogicContext.Vault.ObjectOperations.GetLatestObjVer(objectVersion.ObjVer.ObjID, false, false);
                    objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVerFromLatest, false, false);
                    objectFile = Parser.GetFileByID(objectVersion.Files, objectFile.ID, objectVersion);
                }
            }

            MFFileFormat fileFormat = MFFileFormat.MFFileFormatNative;
            if (formatParameter.Equals("pdf", StringComparison.InvariantCultureIgnoreCase))
                fileFormat = MFFileFormat.MFFileFormatPDF;

            // As in DownloadFile, a pdf asked for as pdf is read natively, with no server-side
            // conversion.
            if (fileFormat == MFFileFormat.MFFileFormatPDF && objectFile.Extension.Equals("pdf", StringComparison.InvariantCultureIgnoreCase))
                fileFormat = MFFileFormat.MFFileFormatNative;

            FileDownloadSession fileDownloadSession;
            try
            {
                fileDownloadSession = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_BeginEx(objectFile.ID, objectFile.Version, fileFormat);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // If the download session cannot be opened, the result is null rather than an
                // exception. Callers must check for null.
                return null;
            }

            long position = 0;
            long fileSize = fileDownloadSession.FileSize;
            const int maxTransferRate = 500 * 1024;

            // Request the data from CyviRel server in blocks
            while (fileDownloadSession.FileSize - position > 0)
            {
                long remainingBytes = fileDownloadSession.FileSize - position;
                int bytesToRequest = maxTransferRate;

                if (remainingBytes < Int32.MaxValue && remainingBytes > 0)
                {
                    bytesToRequest = Math.Min(maxTransferRate, (int)remainingBytes);
                }

                byte[] dataBuffer = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(
                    fileDownloadSession.DownloadID, bytesToRequest, position) as byte[];

                // The whole file is collected in memory, so the result size equals the file size.
                ms.AddRange(dataBuffer);
                position += dataBuffer.Length;
            }

            // read zero bytes to close the session
            LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(fileDownloadSession.DownloadID, 1, position);

            return ms.ToArray();
        }
        /// <summary>
        /// Values are fixed integers: 0 for no flags and 1 for HMAC-SHA256.
        /// </summary>
        public enum enumFileDownloadFlags : int
        {
            efdfNone = 0,
            efdfHMACSHA256 = 1
        }
    }
}
