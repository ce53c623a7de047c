// Part of the stand-in for the document server and its client API (CyviRelAPI): files kept in memory,
// block download and block upload sessions, and adding, renaming and removing an object's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyviRelAPI
{
    internal sealed partial class VaultImpl : VaultObjectFileOperations
    {
        internal static FileData FileOf(VerData v, FileVer fv) =>
            v.Files.FirstOrDefault(f => f.ID == fv.ID && (fv.Version < 0 || f.Version == fv.Version)) ?? throw Err.Missing("File", fv.ID + "-" + fv.Version);

        /// <summary>The visible object version that holds the file version (-1: the latest one this user sees).</summary>
        Tuple<ObjData, VerData, FileData> Locate(int fileID, int fileVersion)
        {
            foreach (var o in V.Objects.Where(Visible))
            {
                var last = LatestFor(o);
                foreach (var v in o.Versions.Where(x => x.Version <= last.Version).Reverse())
                {
                    var f = v.Files.FirstOrDefault(x => x.ID == fileID && (fileVersion < 0 || x.Version == fileVersion));
                    if (f != null) return Tuple.Create(o, v, f);
                }
            }
            throw Err.Missing("File", fileID + "-" + fileVersion);
        }

        public FileVer GetLatestFileVersion(int fileID, bool flagAlwaysFalse)
        {
            lock (Server.Gate) { var f = Locate(fileID, -1).Item3; return new FileVerClass { ID = f.ID, Version = f.Version }; }
        }

        public FileDownloadSession DownloadFileInBlocks_Begin(int fileID, int fileVersion) =>
            DownloadFileInBlocks_BeginEx(fileID, fileVersion, MFFileFormat.MFFileFormatNative);

        /// <summary>The stand-in converts nothing: a PDF is only given for a file that is a PDF already.</summary>
        public FileDownloadSession DownloadFileInBlocks_BeginEx(int fileID, int fileVersion, MFFileFormat format)
        {
            lock (Server.Gate)
            {
                var f = Locate(fileID, fileVersion).Item3;
                if (format == MFFileFormat.MFFileFormatPDF && !Server.Same(f.Ext, "pdf"))
                    throw Err.E(Err.Invalid, "The file " + f.Title + "." + f.Ext + " cannot be converted to PDF.");
                int id = ++V.NextSession;
                V.Downloads[id] = f.Data;
                return new Download { DownloadID = id, FileSize = f.Data.Length };
            }
        }

        /// <summary>Reads up to blockSize bytes; a read at or past the end closes the session.</summary>
        public object DownloadFileInBlocks_ReadBlock(int downloadID, int blockSize, long offset)
        {
            lock (Server.Gate)
            {
                byte[] data;
                if (!V.Downloads.TryGetValue(downloadID, out data)) throw Err.Missing("Download session", downloadID);
                if (offset >= data.Length) { V.Downloads.Remove(downloadID); return new byte[0]; }
                var block = new byte[Math.Min(blockSize, data.Length - offset)];
                Array.Copy(data, offset, block, 0, block.Length);
                return block;
            }
        }

        public ObjID GetObjIDOfFile(int fileID)
        {
            lock (Server.Gate) { var o = Locate(fileID, -1).Item1; return new ObjIDClass { Type = o.Type, ID = o.ID }; }
        }

        public int UploadFileBlockBegin()
        {
            lock (Server.Gate) { int id = ++V.NextSession; V.Uploads[id] = new MemoryStream(); return id; }
        }

        public int UploadFileBlockBegin_32bit() => UploadFileBlockBegin();

        public void UploadFileBlock(int uploadID, long blockSize, long offset, object data)
        {
            lock (Server.Gate)
            {
                MemoryStream upload;
                if (!V.Uploads.TryGetValue(uploadID, out upload)) throw Err.Missing("Upload session", uploadID);
                var bytes = (byte[])data;
                upload.Position = offset;
                upload.Write(bytes, 0, (int)Math.Min(blockSize, bytes.Length));
            }
        }

        /// <summary>Replaces the content of a file of an object checked out to this user with the uploaded bytes.</summary>
        public void UploadFileCommit(int uploadID, int fileID, int fileVersion, long size)
        {
            lock (Server.Gate)
            {
                MemoryStream upload;
                if (!V.Uploads.TryGetValue(uploadID, out upload)) throw Err.Missing("Upload session", uploadID);
                var data = upload.ToArray();
                if (size > data.Length) throw Err.E(Err.Invalid, "The upload has " + data.Length + " bytes, not " + size + ".");
                SetContent(fileID, fileVersion, data.Take((int)size).ToArray());
                V.Uploads.Remove(uploadID);
            }
        }

        public void UploadFile(int fileID, int fileVersion, string localPath)
        {
            lock (Server.Gate) SetContent(fileID, fileVersion, File.ReadAllBytes(localPath));
        }

        void SetContent(int fileID, int fileVersion, byte[] data)
        {
            var found = Locate(fileID, fileVersion);
            if (found.Item1.CheckedOutTo != User.ID || found.Item2 != found.Item1.Latest)
                throw Err.E(Err.NotCheckedOut, "The file's object is not checked out to this user.");
            found.Item3.Data = data;
            found.Item3.Changed = DateTime.UtcNow;
        }

        public ObjectVersion RenameFile(ObjVer objVer, FileVer fileVer, string title, string extension, bool flag5) =>
            Modify(objVer, v =>
            {
                var f = FileOf(v, new FileVerClass { ID = fileVer.ID });
                Unique(v, title, extension, f);
                f.Title = title; f.Ext = (extension ?? "").TrimStart('.'); f.Changed = DateTime.UtcNow;
            }).VersionData;

        public ObjectVersion RemoveFile(ObjVer objVer, FileVer fileVer) =>
            Modify(objVer, v =>
            {
                v.Files.Remove(FileOf(v, new FileVerClass { ID = fileVer.ID }));
                if (v.Files.Count != 1) v.SingleFile = false;
            }).VersionData;

        public ObjectFiles GetFiles(ObjVer objVer)
        {
            lock (Server.Gate) return new ObjectFiles_(Ver(objVer).Files.Select(f => new ObjectFileImpl(f)));
        }

        public long GetFileSize(FileVer fileVer)
        {
            lock (Server.Gate) return Locate(fileVer.ID, fileVer.Version).Item3.Data.Length;
        }

        public FileVer AddFile(ObjVer objVer, string title, string extension, string strAlwaysEmpty) => AddEmptyFile(objVer, title, extension);

        public FileVer AddEmptyFile(ObjVer objVer, string title, string extension)
        {
            FileData added = null;
            Modify(objVer, v =>
            {
                if (!V.Type(objVer.Type).CanHaveFiles) throw Err.E(Err.Invalid, "This object cannot have files.");
                Unique(v, title, extension, null);
                v.Files.Add(added = NewFile(title, extension));
                if (v.Files.Count != 1) v.SingleFile = false;
            });
            return new FileVerClass { ID = added.ID, Version = added.Version };
        }

        static void Unique(VerData v, string title, string ext, FileData except)
        {
            if (v.Files.Any(f => f != except && Server.Same(f.Title, title) && Server.Same(f.Ext, (ext ?? "").TrimStart('.'))))
                throw Err.E(Err.Duplicate, "The object already has a file named " + title + "." + ext + ".");
        }

        sealed class Download : FileDownloadSession { public int DownloadID { get; set; } public long FileSize { get; set; } }
    }
}
