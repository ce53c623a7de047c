/*
 * Reads and rewrites Win32 resources in a DLL file through kernel32 and user32 P/Invoke.
 * LoadString and LoadDialog each load the module, read one resource and free the module again. The
 * Update methods write icons, dialogs, string-table entries and bitmaps through one update handle.
 * BeginUpdateResource must run before any Update method and EndUpdateResource after them; false
 * writes the changes, true discards them, and the finalizer discards them if the handle is still
 * open. Every write first asks GetLanguageID for the language the resource already has, so the
 * existing entry is replaced rather than a new language being added.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace GARTANO
{
    class ResourceDLL
    {
        /// <summary>
        /// Values equal the predefined Win32 RT_* resource type IDs; they are cast to IntPtr and
        /// passed as integer resource types.
        /// </summary>
        public enum enumReseourceType: int
	    { 
		    eRT_CURSOR          = 1,
		    eRT_BITMAP          = 2,
		    eRT_ICON            = 3,
		    eRT_MENU            = 4,
		    eRT_DIALOG          = 5,
		    eRT_STRING          = 6,
		    eRT_FONTDIR         = 7,
		    eRT_FONT            = 8,
		    eRT_ACCELERATOR     = 9,
		    eRT_RCDATA          = 10,
		    eRT_MESSAGETABLE	= 11,
	    }


        /// <summary>
        /// BeginUpdateResourceW opens the file for resource writing, UpdateResourceW stages one
        /// resource, and EndUpdateResourceW commits or discards everything staged.
        /// </summary>
        [DllImport(ResourceDLL.KERNEL32_DLL, EntryPoint = "BeginUpdateResourceW", CharSet = CharSet.Auto)]
	    private static extern IntPtr BeginUpdateResourceWin32  ( string file, bool bDeleteExistingResource );
        [DllImport(ResourceDLL.KERNEL32_DLL, EntryPoint = "EndUpdateResourceW", CharSet = CharSet.Auto)]
        private static extern bool EndUpdateResourceWin32  (IntPtr handle,bool bDiscardChanges );
        [DllImport(ResourceDLL.KERNEL32_DLL, EntryPoint = "UpdateResourceW", CharSet = CharSet.Auto)]
        private static extern bool UpdateResourceWin32  ( IntPtr handle,IntPtr type,IntPtr name,short language,IntPtr pData,int dataSize );
     
        [DllImport(ResourceDLL.USER32_DLL, EntryPoint = "LoadStringW", CharSet = CharSet.Auto)]
        private static extern int LoadStringWin32  (IntPtr handle,uint resource,IntPtr buffer,int bufferSize );
        [DllImport(ResourceDLL.KERNEL32_DLL, EntryPoint = "LoadLibraryW", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibraryWin32  ( string file );
        [DllImport(ResourceDLL.KERNEL32_DLL, EntryPoint = "FreeLibrary", CharSet = CharSet.Auto)]
        private static extern bool FreeLibraryWin32  ( IntPtr handle );
        [DllImport(ResourceDLL.KERNEL32_DLL, EntryPoint = "LoadResource", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadResourceWin32  ( IntPtr handle,IntPtr hsrc );
        [DllImport(ResourceDLL.KERNEL32_DLL, EntryPoint = "FindResourceW", CharSet = CharSet.Auto)]
        private static extern IntPtr FindResourceWin32  ( IntPtr handle,IntPtr name,IntPtr type );
        [DllImport(ResourceDLL.KERNEL32_DLL, EntryPoint = "LockResource", CharSet = CharSet.Auto)]
        private static extern IntPtr LockResourceWin32  ( IntPtr handle );
        [DllImport(ResourceDLL.KERNEL32_DLL, EntryPoint = "FreeResource", CharSet = CharSet.Auto)]
        private static extern bool FreeResourceWin32  ( IntPtr hglbResource );
        /// <summary>
        /// Calls the callback once per language of the given type and name; the callback returns
        /// true to keep the enumeration going.
        /// </summary>
        [DllImport(ResourceDLL.KERNEL32_DLL, EntryPoint = "EnumResourceLanguages", CharSet = CharSet.Auto)]
        private static extern bool EnumResourceLanguagesWin32  ( IntPtr handle,IntPtr type,IntPtr name,EnumResourceLanguagesProcDelegate callback,IntPtr lParam );


        private delegate bool EnumResourceLanguagesProcDelegate  ( IntPtr handle,IntPtr type,IntPtr name,UInt16 wIDLanguage,IntPtr lParam );


        public const string KERNEL32_DLL = "kernel32.dll";
        public const string USER32_DLL = "user32.dll";
        /// <summary>
        /// Number of strings in each RT_STRING resource; string ID n lives in block n / 16 + 1 at
        /// position n % 16.
        /// </summary>
        private const int NUM_OF_STRING_BLOCKS = 16;

        /// <summary>
        /// Set by LoadLibrary and reset to zero after FreeLibrary in LoadString, LoadDialog and
        /// UpdateString, so it holds a module only during those calls.
        /// </summary>
        private IntPtr m_hLoadLibrary = IntPtr.Zero;
        /// <summary>
        /// Handle from BeginUpdateResource; zero means no update is open, and every Update method
        /// passes it to UpdateResourceW.
        /// </summary>
        private IntPtr m_hUpdate = IntPtr.Zero;
        /// <summary>
        /// Scratch value written by the language enumeration callback, then read and reset to 0 by
        /// GetLanguageID.
        /// </summary>
        private UInt16 m_uiLangID;
        private string m_fileDLL;

        // Constructor
        public ResourceDLL(string file)
        {
            m_fileDLL = file;
        }

        // destructor
        ~ResourceDLL()
        {
            // Runs on the finalizer thread; an update left open is thrown away rather than written
            // to the file.
            if (m_hUpdate != IntPtr.Zero)
                this.EndUpdateResource(true); // Discard changes
        }

        public void BeginUpdateResource(bool bDeleteExistingResource)
        {
            // With bDeleteExistingResource true, the file ends up holding only the resources
            // staged through this handle.
            m_hUpdate = Win32Error(ResourceDLL.BeginUpdateResourceWin32(m_fileDLL, bDeleteExistingResource));
        }

        public void EndUpdateResource(bool bDiscardChanges)
        {
            if (m_hUpdate == IntPtr.Zero)
                throw new System.SystemException("Update handle is empty.");

            bool succeeded = EndUpdateResourceWin32(m_hUpdate, bDiscardChanges);

            if (!succeeded)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // Cleared only on success, so a failed end leaves the handle set for the finalizer to
            // discard.
            m_hUpdate = IntPtr.Zero;
        }

        public void UpdateIcon(uint iResourceID, string iconFile)
        {
            System.IO.FileStream fs = new FileStream(iconFile, FileMode.Open);

            // The whole .ico file is read into memory, but only the slice picked below is stored.
            int size = (int)fs.Length;
            byte[] data = new byte[size];

            fs.Read(data, 0, size);
            fs.Close();

            // An .ico file begins with its directory (6 bytes, then a 16-byte entry per image), but an
            // RT_ICON resource holds one image: the first entry's dwBytesInRes bytes at its dwImageOffset.
            int offset = BitConverter.ToInt32(data, 18);
            // Example: a one-image .ico has its image right after the 6 + 16 byte directory, so
            // offset is 22 and size is that image's byte count.
            size = BitConverter.ToInt32(data, 14);

            short langID = GetLanguageID(enumReseourceType.eRT_ICON, iResourceID);

            UpdateResource(m_hUpdate, enumReseourceType.eRT_ICON, iResourceID, langID, data, offset, size);
        }

        public string LoadString(uint iResourceID)
        {
            m_hLoadLibrary = Win32Error(LoadLibraryWin32(m_fileDLL));

            // buffer size = 256
            int bufferSize = 256;
            // 256 bytes hold 128 UTF-16 characters, the count passed to LoadStringW; one of them
            // is kept for the terminating null, so longer strings come back cut to 127 characters.
            byte[] buffer = new byte[bufferSize];
            // Pinned so the native call can write into the managed array without the garbage
            // collector moving it.
            GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            string retString;
            try
            {
                IntPtr handle = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);

                // Returns the number of characters copied, not counting the terminating null.
                int charLen = LoadStringWin32(m_hLoadLibrary, iResourceID, handle, bufferSize / 2);

                // A zero count, which LoadStringW also returns for a string that is not there,
                // becomes an exception.
                if (charLen == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // Reads exactly charLen characters, so the result does not depend on the null
                // terminator.
                retString = Marshal.PtrToStringUni(handle, charLen);
            }
            finally
            {
                pinned.Free();
            }
            bool succeeded = FreeLibraryWin32(m_hLoadLibrary);
            m_hLoadLibrary = IntPtr.Zero;
            if (!succeeded)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            return retString;

        }

        public DialogResource LoadDialog(uint dialog)
        {
            m_hLoadLibrary = Win32Error(LoadLibraryWin32(m_fileDLL));
            DialogResource dl = null;
            try
            {
                // The dialog ID is passed as an integer resource name.
                IntPtr handle = FindResource(m_hLoadLibrary, dialog, enumReseourceType.eRT_DIALOG);

                IntPtr resHandle = Win32Error(LoadResourceWin32(m_hLoadLibrary, handle));

                IntPtr data = LockResourceWin32(resHandle);

                if (data == IntPtr.Zero)
                    throw new System.ArgumentException("Could not load the resource.");

                // The pointer from LockResource points into the loaded module and is only valid
                // until FreeLibrary in the finally block, so DialogResource must take what it
                // needs during construction.
                dl = new DialogResource(data, dialog);

            }
            finally
            {
                // Runs even when the lookup failed, so the module is freed; an exception thrown
                // here replaces any exception from the try block.
                bool succeeded = FreeLibraryWin32(m_hLoadLibrary);
                m_hLoadLibrary = IntPtr.Zero;
                if (!succeeded)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return dl;
        }

        public void UpdateDialog(DialogResource dl)
        {
            byte[] resourceData = dl.Serialize();

            short langID = GetLanguageID(enumReseourceType.eRT_DIALOG, dl.ResourceId);

            UpdateResource(m_hUpdate, enumReseourceType.eRT_DIALOG, dl.ResourceId, langID, resourceData, 0, resourceData.GetLength(0));

        }

        public void UpdateString(uint iResourceID, string newValue)
        {
            // Example: string ID 35 gives block 35 / 16 + 1 = 3.
            uint iBlock = iResourceID / NUM_OF_STRING_BLOCKS + 1;

            m_hLoadLibrary = Win32Error(LoadLibraryWin32(m_fileDLL));

            // Reads the block as stored in the file; changes staged through m_hUpdate are not
            // written until EndUpdateResource, so they are not seen here.
            IntPtr handle = FindResource(m_hLoadLibrary, iBlock, enumReseourceType.eRT_STRING);

            IntPtr resHandle = Win32Error(LoadResourceWin32(m_hLoadLibrary, handle));

            IntPtr data = LockResourceWin32(resHandle);

            if (data == IntPtr.Zero)
                throw new System.ArgumentException("Could not load the resource.");

            // All 16 entries are parsed so the block can be rebuilt with only one of them changed.
            List<StringBlock> blocks = ParseStringBlocks(data);

            // Position inside the block, equal to iResourceID % 16; for ID 35, 35 - (3 - 1) * 16 =
            // 3.
            int idx = (int)iResourceID - (((int)iBlock - 1) * NUM_OF_STRING_BLOCKS);

            StringBlock sb = blocks[idx];

            Encoding unicodeEncoding = Encoding.Unicode;

            byte[] data2 = unicodeEncoding.GetBytes(newValue);


            // The length prefix counts UTF-16 code units, matching the two bytes per unit that
            // Encoding.Unicode gives data2.
            sb.length = (short)newValue.Length;
            sb.buffer = data2;

            // StringBlock is a struct, so sb is a copy; storing it back is what puts the change
            // into the list.
            blocks[idx] = sb;


            int updatedResourceSizeInBytes = 0;
            // The rebuilt block can be longer or shorter than the original, so its size is taken
            // from the new buffer.
            byte[] newResourceBuffer = CreateResourceBuffer(blocks, ref updatedResourceSizeInBytes);


            GCHandle pinned = GCHandle.Alloc(newResourceBuffer, GCHandleType.Pinned);
            try
            {
                IntPtr pData = Marshal.UnsafeAddrOfPinnedArrayElement(newResourceBuffer, 0);

                blocks = ParseStringBlocks(pData);


                // Get the language of the string block
                short langID = GetLanguageID(enumReseourceType.eRT_STRING, iBlock);

                // The whole 16-string block is staged under its block number, replacing that block
                // in its existing language.
                UpdateResource(m_hUpdate, enumReseourceType.eRT_STRING, iBlock, langID, pData, updatedResourceSizeInBytes);
            }
            finally
            {
                pinned.Free();
            }

            FreeResourceWin32(resHandle);

            bool succeeded = FreeLibraryWin32(m_hLoadLibrary);
            m_hLoadLibrary = IntPtr.Zero;
            if (!succeeded)
                throw new Win32Exception(Marshal.GetLastWin32Error());

        }

        public void UpdateBitmap(BitmapResource br)
        {
            byte[] resourceData = br.SerializeForResourceDLL();

            short langID = GetLanguageID(enumReseourceType.eRT_BITMAP, br.ResourceID);

            UpdateResource(m_hUpdate, enumReseourceType.eRT_BITMAP, br.ResourceID, langID, resourceData, 0, resourceData.GetLength(0));
        }



        // private methods
        private struct StringBlock
        {
            /// <summary>
            /// Number of UTF-16 code units in the string; 0 marks an empty slot.
            /// </summary>
            public Int16 length;
            /// <summary>
            /// The string's UTF-16LE bytes, length * 2 of them, with no terminating null.
            /// </summary>
            public byte[] buffer;
        } //StringBlock

        /// <summary>
        /// Walks the 16 length-prefixed entries at pData: each is a 2-byte count followed by count
        /// * 2 bytes of text, so a block of empty slots is 32 bytes. pData must point to at least
        /// that much readable memory.
        /// </summary>
        private static List<StringBlock> ParseStringBlocks(IntPtr pData)
        {
            int iOffset = 0;

            List<StringBlock> retList = new List<StringBlock>();

            for (int i = 0; i < NUM_OF_STRING_BLOCKS; i++)
            {
                StringBlock sb = new StringBlock();

                sb.length = Marshal.ReadInt16(pData, iOffset);
                iOffset += 2;
                sb.buffer = new byte[sb.length * 2]; // unicode
                for (int j = 0; j < sb.length * 2; j++)
                {
                    sb.buffer[j] = Marshal.ReadByte(pData, iOffset);
                    iOffset++;
                }

                retList.Add(sb);
            }

            return (retList);
        }

        private static byte[] CreateResourceBuffer(List<StringBlock> blocks, ref int updatedResourceSizeInBytes)
        {
            // Example: 16 empty entries need 16 * 2 = 32 bytes; setting one entry to "Hi" adds 2 *
            // 2, giving 36.
            UInt32 uiSize = 0;

            foreach (StringBlock sb in blocks)
            {
                uiSize += 2;
                uiSize += (uint)(sb.length * 2);
            }

            byte[] retBuffer = new byte[uiSize];

            // Handed back so the caller passes exactly this many bytes to UpdateResourceW.
            updatedResourceSizeInBytes = retBuffer.GetLength(0);

            GCHandle pinned = GCHandle.Alloc(retBuffer, GCHandleType.Pinned);
            try
            {
                IntPtr pData = Marshal.UnsafeAddrOfPinnedArrayElement(retBuffer, 0);
                int iOffset = 0;
                foreach (StringBlock sb in blocks)
                {
                    // Writes the same layout ParseStringBlocks reads, entry by entry in list
                    // order.
                    Marshal.WriteInt16(pData, iOffset, sb.length);
                    iOffset += 2;
                    for (int j = 0; j < sb.length * 2; j++)
                    {
                        Marshal.WriteByte(pData, iOffset, sb.buffer[j]);
                        iOffset++;
                    }
                }
            }
            finally
            {
                pinned.Free();
            }

            return retBuffer;
        }


        /// <summary>
        /// Opens the DLL separately and enumerates the languages of the given resource. The
        /// callback stores each language in m_uiLangID, so with several languages the last one
        /// enumerated is returned. If the type or ID is not in the file, EnumResourceLanguages
        /// fails and a Win32Exception is thrown.
        /// </summary>
        private short GetLanguageID(enumReseourceType type, uint resource)
        {

            IntPtr handle = Win32Error(LoadLibraryWin32(m_fileDLL));

            try
            {

                // The method group becomes a delegate that only has to live for the length of this
                // call.
                if (!EnumResourceLanguagesWin32(handle, (IntPtr)(int)type, (IntPtr)resource, EnumResourceLanguagesProc, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                if (handle != IntPtr.Zero)
                {
                    bool succeeded = FreeLibraryWin32(handle);
                    handle = IntPtr.Zero;
                    if (!succeeded)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            // The 16-bit language ID is reinterpreted as short to fit UpdateResourceW's signature.
            short ret = (short)m_uiLangID;


            // Reset so no language carries over into the next lookup.
            m_uiLangID = 0;

            return ret;
        }

        private static IntPtr FindResource(IntPtr handle, uint resource, enumReseourceType type)
        {
            // Numeric IDs and types are passed as pointer-sized integer values, the
            // MAKEINTRESOURCE form Win32 accepts.
            return (FindResourceWin32(handle, (IntPtr)resource, (IntPtr)(int)type));
        }

        /// <summary>
        /// Looks up a resource whose name is a string, passing a pointer to its UTF-16 bytes; the
        /// array is pinned only for the call.
        /// </summary>
        private static IntPtr FindResource(IntPtr handle, string resource, enumReseourceType type)
        {
            Encoding unicodeEncoding = Encoding.Unicode;

            byte[] data = unicodeEncoding.GetBytes(resource);

            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (FindResourceWin32(handle, Marshal.UnsafeAddrOfPinnedArrayElement(data, 0), (IntPtr)(int)type));
            }
            finally
            {
                pinned.Free();
            }
        }

        private static void UpdateResource(IntPtr handle, enumReseourceType type, uint resource, short language, IntPtr pData, int dataSize)
        {
            // Only stages the data; nothing reaches the file until EndUpdateResource.
            bool ret = UpdateResourceWin32(handle, (IntPtr)(int)type, (IntPtr)resource, language, pData, dataSize);
            if (!ret)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Updates the resource with the data from the offset on; the array is pinned, so that the garbage
        /// collector cannot move it while native code reads it.
        /// </summary>
        private static void UpdateResource(IntPtr handle, enumReseourceType type, uint resource, short language, byte[] data, int offset, int dataSize)
        {
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                UpdateResource(handle, type, resource, language, Marshal.UnsafeAddrOfPinnedArrayElement(data, offset), dataSize);
            }
            finally
            {
                pinned.Free();
            }
        }

        /// <summary>
        /// Returning true keeps the enumeration going, so a later language overwrites an earlier
        /// one.
        /// </summary>
        private bool EnumResourceLanguagesProc(IntPtr handle, IntPtr type, IntPtr name, UInt16 wIDLanguage, IntPtr lParam)
        {
            m_uiLangID = wIDLanguage;
            return (true);
        }

        /// <summary>
        /// Turns a zero handle into a Win32Exception carrying the last error code, and otherwise
        /// hands the value back so calls can be wrapped in place.
        /// </summary>
        private IntPtr Win32Error(IntPtr result)
        {
            if (result == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            return (result);
        }

    }
}
