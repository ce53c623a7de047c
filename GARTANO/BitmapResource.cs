using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GARTANO
{
    /* 
     *  This class should NOT be used for bitmaps like icons or cursors. These 
     *  types have a special internal! structure and need different handling. 
     */
    class BitmapResource // represent a BMP or JPG file 
    {
        public BitmapResource(string file, uint resourceID)
        {
            // Does the file exists?
            if (!File.Exists(file))
            {
                throw new ArgumentException("File does not exist: " + file);
            }
            m_resourceID = resourceID;
            // Read the binary image file and store it in buffer. 
            long bytes;
            byte[] buffer;
            int read;
            using (FileStream fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Read))
            {
                bytes = fs.Length;
                buffer = new byte[bytes];
                read = fs.Read(buffer, 0, (int)bytes);
            }
            if (read == 0)
            {
                throw new System.SystemException("Could not read the file.");
            }
            // For a description of the BITMAPFILEHEADER structure, see the SDK documentation.
            // Marshall.SizeOf(m_bmpHeader) would return 16 as m_bmpHeader is aligned on DWORD.
            // In the original structure from MS, it the alignment is set to 1 byte (pack=1).
            // Therefore, we can NOT marshal the managed struct to unmanaged. 

            // Marshall the header from the buffer to m_bmpHeader; the buffer is pinned so that the garbage
            // collector cannot move it while it is read through its address.
            GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            IntPtr pinnedBuffer = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0); // C equiv: pinnedBuffer = &buffer[0]
            int offset = 0; // Position in buffer. 
            BITMAPFILEHEADER bof = new BITMAPFILEHEADER();
            bof.bfType = (UInt16)Marshal.ReadInt16(pinnedBuffer, offset); offset += 2;
            bof.bfSize = (UInt32)Marshal.ReadInt32(pinnedBuffer, offset); offset += 4;
            bof.bfReserved1 = (UInt16)Marshal.ReadInt16(pinnedBuffer, offset); offset += 2;
            bof.bfReserved2 = (UInt16)Marshal.ReadInt16(pinnedBuffer, offset); offset += 2;
            bof.bfOffset = (UInt32)Marshal.ReadInt32(pinnedBuffer, offset); offset += 4;
            pinned.Free();
            m_bmpHeader = bof;

            // Copy everything behind the header into the m_buffer
            m_buffer = new byte[bytes - offset];
            System.Array.Copy(buffer, offset, m_buffer, 0, bytes - offset);
        }

        /* Returns the 'images raw data' for .rc including a BITMAPINFOHEADER */

        public byte[] SerializeForResourceDLL()
        {
            return m_buffer;
        }

        #region Private Stuff

        private BITMAPFILEHEADER m_bmpHeader;
        private byte[] m_buffer;
        private uint m_resourceID;
        /* WINGDI.H */
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BITMAPFILEHEADER
        {
            public UInt16 bfType;
            public UInt32 bfSize;
            public UInt16 bfReserved1;
            public UInt16 bfReserved2;
            public UInt32 bfOffset;
        }

        
        public uint ResourceID { get { return m_resourceID; } }
        #endregion
    }
}
