/*
 * Streams one file's content from the vault in blocks to a reader that reads forward to the end,
 * such as a copy into a response. Each Read asks the server for the next block at the current
 * position. Seeking, writing, setting the position and asking for the length all throw
 * NotSupportedException.
 */
using System;
using System.IO;
using CyviRelAPI;

namespace CyviRel.Web.Service.Utils
{
    /// <summary>
    /// A read-only stream over one file's content on the server. The download session opens on the
    /// first read, and the read at the end position closes it, as FileHandler's block loops do.
    /// </summary>
    public class FileDownloadStream : Stream
    {
        private readonly Vault vault;
        private readonly ObjectFile file;
        private FileDownloadSession session;
        /// <summary>
        /// Offset of the next byte to request; it advances by the bytes each block actually
        /// returned.
        /// </summary>
        private long position;
        /// <summary>
        /// Set after the end is reached so that repeated reads at the end send the closing request
        /// only once.
        /// </summary>
        private bool closed;

        public FileDownloadStream(Vault vault, IObjectFile file)
        {
            this.vault = vault;
            this.file = (ObjectFile)file;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this.session == null)
                this.session = this.vault.ObjectFileOperations.DownloadFileInBlocks_Begin(this.file.ID, this.file.Version);

            // Asks for no more than remains: with FileSize 10000 and position 8192, a count of
            // 4096 requests 1808 bytes.
            int bytesToRequest = (int)Math.Min(count, this.session.FileSize - this.position);
            // Zero or less means the whole file has been read; a count of 0 also lands here and so
            // ends the session as well.
            if (bytesToRequest <= 0)
            {
                // read zero bytes to close the session
                if (!this.closed)
                    this.vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(this.session.DownloadID, 1, this.position);
                this.closed = true;
                return 0;
            }

            byte[] dataBuffer = (byte[])this.vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(
                this.session.DownloadID, bytesToRequest, this.position);
            // Copies what the server returned and advances the position by that length, so the
            // next Read continues where this one stopped.
            Array.Copy(dataBuffer, 0, buffer, offset, dataBuffer.Length);
            this.position += dataBuffer.Length;
            return dataBuffer.Length;
        }

        public override bool CanRead { get { return true; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return false; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { return this.position; }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
