/*
 * Parses an extended dialog template from unmanaged memory into a header struct and a list of item
 * structs, lets callers edit the title, size and items, and writes the result back out as a byte
 * array. The constructor drives the parse: it checks the signature word, reads the header with
 * ParseDialogTemplateEx, then reads exactly the header's item count with ParseDialogItemEx, all
 * sharing one byte offset passed by ref. Serialize walks the same layout with the Serialize
 * methods and writes zero bytes wherever the alignment helpers move the offset to a 2- or 4-byte
 * boundary. Items are located by their x and y coordinates: GetDialogItem insists on exactly one
 * match, while UpdateDialogItem and RemoveDialogItem act on every item at the given position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace GARTANO
{
    class DialogResource
    {
		/// <summary>
		/// Style bit tested by both the extended parser and the serializer; when it is clear both
		/// throw, so every dialog held by this class carries font fields after its title.
		/// </summary>
		public const int DS_FONT = 0x00000040;

		/// <summary>
		/// Header of a non-extended dialog item, read and written field by field, so the declared
		/// order is the byte order in the resource, 18 bytes in total (4+4+2+2+2+2+2).
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct DLGITEMTEMPLATE
		{
			public uint style;
			public uint dwExtendedStyle;
			public short x;
			public short y;
			public short cx;
			public short cy;
			public ushort id;
		}

		/// <summary>
		/// Header of a non-extended dialog template: 18 bytes read by ParseDialogTemplate, followed
		/// in the resource by menu, class and title fields that are checked or skipped but not
		/// stored here.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct DLGTEMPLATE
		{
			public uint style;
			public uint dwExtendedStyle;
			public ushort cdit;
			public short x;
			public short y;
			public short cx;
			public short cy;
		}

		/// <summary>
		/// In-memory form of the extended header; the fixed part is 26 bytes (2+2+4+4+4+2+2+2+2+2),
		/// and the fields after it have variable length and are filled by ParseDialogTemplateEx and
		/// written back by SerializeDialogTemplateEx.
		/// </summary>
		struct DLGTEMPLATEEX
		{
			public ushort dlgVer;
			public ushort signature;
			public uint helpID;
			public uint exStyle;
			public uint style;
			public ushort cDlgItems;   
			public short x;
			public short y;
			public short cx;
			public short cy;
			// after menu[], windowClass[] and title are optional and not supported fields
			public byte[] menu;
			public byte[] windowClass;

			public string title;
			public byte[] paddingTitle;	// for alignment only

			public ushort pointsize;	// present only if style & DS_SETFONT
			public ushort weight;		// present only if style & DS_SETFONT
			public byte italic;		// present only if style & DS_SETFONT
			public byte charset;	// present only if style & DS_SETFONT
			public string typeface;		// present only if style & DS_SETFONT
			public byte[] paddingTypeface;		// align to DWORD for next DLGITEMTEMPLATE32 struct. Present only if style & DS_SETFONT
		};

		/// <summary>
		/// Kept only to be returned by ResourceId; parsing and serializing never use it.
		/// </summary>
		private uint m_resourceId;

		DLGTEMPLATEEX m_dlgex = new DLGTEMPLATEEX();

		/// <summary>
		/// Item structs in resource order; Serialize writes them in this order, and cDlgItems in
		/// the header must equal the list length, which RemoveDialogItem keeps in step.
		/// </summary>
		List<DLGITEMTEMPLATEEX> m_listDlgItems = new List<DLGITEMTEMPLATEEX>();

		/// <summary>
		/// pResource must stay readable for the whole call; the signature word sits at byte offset
		/// 2, after dlgVer. Example: a resource starting 01 00 FF FF reads 0xFFFF and is parsed as
		/// extended; any other value throws ArgumentException before any item is read.
		/// </summary>
		public DialogResource(IntPtr pResource, uint resourceId)
		{
			m_resourceId = resourceId;

			bool isExtendedTemplate = false;
			// Check signature == -1
			ushort signature = (ushort)Marshal.ReadInt16(pResource, 2);
			if (signature == 0xFFFF)
			{
				isExtendedTemplate = true;
			}
			// Shared cursor: each parse call advances it past what it read, so the next call
			// starts at the right byte.
			int iOffset = 0;

			if (isExtendedTemplate)
			{
				// This is a DLGTEMPLATEEX, so read the header
				m_dlgex = ParseDialogTemplateEx(pResource, ref iOffset);

				// Read items following DLGTEMPLATEEX header
				for (ushort i = 0; i < m_dlgex.cDlgItems; i++)
				{
					// Each item must begin on a 4-byte boundary, which ParseDialogItemEx enforces
					// before reading its fields.
					var item = ParseDialogItemEx(pResource, ref iOffset);
					m_listDlgItems.Add(item);
				}
			}
			else {
				throw new ArgumentException("Normal dialogs are not supported.");
			}
		}

		/// <summary>
		/// Builds into a 1 MiB scratch buffer, then copies out only the iOffset bytes written, so
		/// the returned length is the exact serialized size including any trailing alignment
		/// padding.
		/// </summary>
		public byte[] Serialize()
		{
			byte[] buffer = new byte[1048576];
			int iOffset = 0;
			// The array is pinned, so the garbage collector cannot move the buffer while bytes are
			// written through its address.
			GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			try
			{
				// This address is valid only while the handle is held, and every Marshal write
				// below goes through it.
				IntPtr pResource = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
				SerializeDialogTemplateEx(m_dlgex, pResource, ref iOffset);
				foreach (var item in m_listDlgItems)
				{
					SerializeDialogTemplateItemEx(item, pResource, ref iOffset);
				}
			}
			finally
			{
				// Runs in finally so the buffer is unpinned even when a serializer throws, as it
				// does for a header without DS_FONT.
				pinned.Free();
			}
			// Example: a header plus one item whose writing ends at offset 98 yields a 98-byte
			// array; the unused rest of the scratch buffer is dropped.
			byte[] result = new byte[iOffset];
			Array.Copy(buffer, result, iOffset);
			return result;
		}

		private byte[] SerializeDialogTemplate()
		{
			throw new SystemException("Not fully implemented.");
		}

		/// <summary>
		/// A new title changes how many bytes precede the font block, but SerializeDialogTemplateEx
		/// recomputes all alignment padding, so no stored offsets need adjusting.
		/// </summary>
		public string Title
		{
			get {
				return m_dlgex.title;
			}
			set {
				m_dlgex.title = value;
			}
		}

		/// <summary>
		/// Reads and writes the header's cx directly; a new value takes effect in the next
		/// Serialize call.
		/// </summary>
		public short Width
		{
			get
			{
				return m_dlgex.cx;
			}
			set
			{
				m_dlgex.cx = value;
			}
		}

		public short Height
		{
			get
			{
				return m_dlgex.cy;
			}
			set
			{
				m_dlgex.cy = value;
			}
		}

		public uint ResourceId {
			get {
				return m_resourceId;
			}
		}

		/// <summary>
		/// Matches on exact x and y rather than on the item id, and throws ArgumentException both
		/// when no item and when several items sit at the position, so a result is returned only
		/// when the position is unambiguous.
		/// </summary>
		public DialogItem GetDialogItem(short x, short y)
		{
			List<DLGITEMTEMPLATEEX> res = new List<DLGITEMTEMPLATEEX>();

			foreach (var item in m_listDlgItems)
			{
				if (item.x == x && item.y == y)
				{
					res.Add(item);
				}
			}
			if (res.Count != 1)
			{
				throw new ArgumentException("Not found.");
			}
			
			return new DialogItem(res[0]);
		}

		/// <summary>
		/// Matches on the OriginalX and OriginalY the DialogItem carries rather than on its
		/// template's current x and y; every match is overwritten with item.Template, and no match
		/// leaves the list unchanged.
		/// </summary>
		public void UpdateDialogItem(DialogItem item)
		{
			for (int i = 0; i < m_listDlgItems.Count; i++)
			{
				var itm = m_listDlgItems[i];				
				if (itm.x == item.OriginalX && itm.y == item.OriginalY)
				{
					m_listDlgItems[i] = item.Template;
				}
			}
		}

		public void RemoveDialogItem(short x, short y)
		{
			// After RemoveAt the index steps back, so the item that moved into its place is checked
			// too; the count in the header drops once per removal to keep it equal to the list length.
			for (int i = 0; i < m_listDlgItems.Count; i++)
			{
				var item = m_listDlgItems[i];
				if (item.x == x && item.y == y)
				{
					m_listDlgItems.RemoveAt(i--);
					m_dlgex.cDlgItems--;
				}
			}
		}

		/// <summary>
		/// Reads the fixed part of a non-extended header, rejects a menu or custom class, then
		/// steps over the title and, with DS_FONT, a point size and typeface; only the fixed fields
		/// end up in the returned struct, and no alignment is applied between fields.
		/// </summary>
		static private DLGTEMPLATE ParseDialogTemplate(IntPtr pResource, ref int iOffset)
		{
			DLGTEMPLATE dlg = new DLGTEMPLATE();

			dlg.style = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;
			dlg.dwExtendedStyle = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;
			dlg.cdit = (ushort)Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlg.x = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlg.y = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlg.cx = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlg.cy = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;

			// parse menu
			short menu = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			if (menu != 0) {
				throw new ArgumentException("Dialogs with menus are not supported.");
			}


			// parse class
			short windowClass = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			if (windowClass != 0) {
				throw new ArgumentException("Dialogs with custom classes are not supported.");
			}

			// parse title
			var title = ParseUnicodeString(pResource, ref iOffset);
			if ((dlg.style & DS_FONT) != 0)
			{
				short font_size = Marshal.ReadInt16(pResource, iOffset);
				iOffset += 2;
				var font_typeface = ParseUnicodeString(pResource, ref iOffset);
			}

			


			return dlg;
		}

		/// <summary>
		/// Reads the 26 fixed bytes, then the variable fields, each after word alignment. Menu and
		/// class must each be a single zero word or ArgumentException is thrown; without DS_FONT a
		/// SystemException follows the title. Example: from offset 0 the fixed part ends at 26, the
		/// menu and class words bring it to 30, and a title 'Ab' (two UTF-16 units plus a
		/// terminator) ends at 36.
		/// </summary>
		static private DLGTEMPLATEEX ParseDialogTemplateEx(IntPtr pResource, ref int iOffset)
		{
			DLGTEMPLATEEX dlgex = new DLGTEMPLATEEX();

			dlgex.dlgVer = (ushort)Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgex.signature = (ushort)Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgex.helpID = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;
			dlgex.exStyle = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;
			dlgex.style = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;
			dlgex.cDlgItems = (ushort)Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgex.x = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgex.y = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgex.cx = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgex.cy = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;

			// parse menu
			AlignReadWordBoundary(pResource, ref iOffset);
			short menuPresent = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			if (menuPresent != 0)
			{
				throw new ArgumentException("Dialogs with menus are not supported.");
			}
			else
			{
				dlgex.menu = new byte[0];
			}

			// parse class
			AlignReadWordBoundary(pResource, ref iOffset);
			short windowClassPresent = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			if (windowClassPresent != 0)
			{
				throw new ArgumentException("Dialogs with custom classes are not supported.");
			}
			else
			{
				dlgex.windowClass = new byte[0];
			}

			// parse title
			AlignReadWordBoundary(pResource, ref iOffset);
			dlgex.title = ParseUnicodeString(pResource, ref iOffset);
			if ((dlgex.style & DS_FONT) != 0)
			{
				// Font block of 2+2+1+1 = 6 bytes; from 36 it ends at 42, which is already even,
				// so the typeface starts there.
				dlgex.pointsize = (ushort)Marshal.ReadInt16(pResource, iOffset);
				iOffset += 2;
				dlgex.weight = (ushort)Marshal.ReadInt16(pResource, iOffset);
				iOffset += 2;
				dlgex.italic = Marshal.ReadByte(pResource, iOffset);
				iOffset += 1;
				dlgex.charset = Marshal.ReadByte(pResource, iOffset);
				iOffset += 1;
				AlignReadWordBoundary(pResource, ref iOffset);
				// Not really Dword because the chars are storected as 2 bytes each...
				dlgex.typeface = ParseUnicodeString(pResource, ref iOffset);	
				
				// Query padding bytes
				int bPadding = iOffset % 4;
				// The offset is even after a UTF-16 terminator, so this remainder is 0 or 2 and
				// reading that many bytes reaches a multiple of 4; example: a typeface ending at
				// 50 gives 50 % 4 = 2, two bytes go into paddingTypeface and the offset becomes
				// 52.
				byte[] bPaddingBytes = new byte[bPadding];
				for (int i = 0; i < bPaddingBytes.GetLength(0); i++)
				{
					bPaddingBytes[i] = Marshal.ReadByte(pResource, iOffset);
					iOffset += 1;
				}
				dlgex.paddingTitle = new byte[0];
				dlgex.paddingTypeface = bPaddingBytes;
			}
			else
			{
				throw new SystemException("Dialogs without DS_FONT not supported.");
			}

			return dlgex;
		}

		/// <summary>
		/// Reads the 18-byte non-extended item header and returns it; the class, title and creation
		/// data that follow it are left unread.
		/// </summary>
		static private DLGITEMTEMPLATE ParseDialogItem(IntPtr pResource, ref int iOffset)
		{
			DLGITEMTEMPLATE dlgItem = new DLGITEMTEMPLATE();

			dlgItem.style = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;
			dlgItem.dwExtendedStyle = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;
			dlgItem.x = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgItem.y = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgItem.cx = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgItem.cy = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgItem.id = (ushort)Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;

			return dlgItem;
		}

		/// <summary>
		/// Reads one extended item: 4-byte alignment, 24 fixed bytes (helpID, exStyle, style, four
		/// coordinates, a 4-byte id), then class and title as sz_Or_Ord values and a word count of
		/// creation bytes. Example: starting at 52 the fixed part ends at 76, a 4-byte ordinal
		/// class ends at 80, title 'OK' with terminator ends at 86 and a zero count ends the item
		/// at 88.
		/// </summary>
		static private DLGITEMTEMPLATEEX ParseDialogItemEx(IntPtr pResource, ref int iOffset)
		{
			// padding
			AlignReadDWordBoundary(pResource, ref iOffset);

			DLGITEMTEMPLATEEX dlgItem = new DLGITEMTEMPLATEEX();

			dlgItem.helpID = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;
			dlgItem.exStyle = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;
			dlgItem.style = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;
			dlgItem.x = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgItem.y = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgItem.cx = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			dlgItem.cy = Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;

			dlgItem.id = (uint)Marshal.ReadInt32(pResource, iOffset);
			iOffset += 4;

			// padding
			AlignReadWordBoundary(pResource, ref iOffset);

			// Kept as raw bytes rather than decoded, so the serializer can tell an ordinal (FF FF
			// prefix) from a string by its first two bytes.
			dlgItem.windowClass = ParseSz_Or_Ord(pResource, ref iOffset);

			// padding
			AlignReadWordBoundary(pResource, ref iOffset);

			dlgItem.title = ParseSz_Or_Ord(pResource, ref iOffset);

			// When nonzero, exactly that many bytes are copied after word alignment; when zero an
			// empty array is stored and only the count word is written back.
			dlgItem.extraCount = (ushort)Marshal.ReadInt16(pResource, iOffset);
			iOffset += 2;
			if (dlgItem.extraCount != 0)
			{
				AlignReadWordBoundary(pResource, ref iOffset);
				byte[] data = new byte[dlgItem.extraCount];
				for (ushort i = 0; i < dlgItem.extraCount; i++)
				{
					data[i] = Marshal.ReadByte(pResource, iOffset);
					iOffset += 1;
				}
				dlgItem.creationData = data;
			}
			else { 
				// I read 0 which stands for not having additional data
				dlgItem.creationData = new byte[0];
			}

			return dlgItem;
		}

		/// <summary>
		/// Counterpart of ParseDialogItem for the 18 fixed bytes; the short cast keeps only the low
		/// 16 bits of the id.
		/// </summary>
		static private void SerializeDialogItem(DLGITEMTEMPLATE dlgitem, IntPtr pResource, ref int iOffset)
		{
			Marshal.WriteInt32(pResource, iOffset, (int)dlgitem.style);
			iOffset += 4;
			Marshal.WriteInt32(pResource, iOffset, (int)dlgitem.dwExtendedStyle);
			iOffset += 4;
			Marshal.WriteInt16(pResource, iOffset, dlgitem.x);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, dlgitem.y);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, dlgitem.cx);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, dlgitem.cy);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, (short)dlgitem.id);
			iOffset += 2;

		}

		/// <summary>
		/// Counterpart of ParseDialogTemplateEx: starts on a 4-byte boundary and writes zero bytes
		/// wherever the parser skipped alignment. Menu and class are always written as zero words,
		/// and neither padding array is written; the closing DWord alignment produces the padding
		/// instead, so the first item starts on a 4-byte boundary.
		/// </summary>
		static private void SerializeDialogTemplateEx(DLGTEMPLATEEX dlgex, IntPtr pResource, ref int iOffset)
		{
			AlignWriteDWordBoundary(pResource, ref iOffset);

			Marshal.WriteInt16(pResource, iOffset, (short)dlgex.dlgVer);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, (short)dlgex.signature);
			iOffset += 2;
			Marshal.WriteInt32(pResource, iOffset, (int)dlgex.helpID);
			iOffset += 4;
			Marshal.WriteInt32(pResource, iOffset, (int)dlgex.exStyle);
			iOffset += 4;
			Marshal.WriteInt32(pResource, iOffset, (int)dlgex.style);
			iOffset += 4;
			Marshal.WriteInt16(pResource, iOffset, (short)dlgex.cDlgItems);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, dlgex.x);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, dlgex.y);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, dlgex.cx);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, dlgex.cy);
			iOffset += 2;

			// write menu
			AlignWriteWordBoundary(pResource, ref iOffset);
			// All temlates shoudl have these 3 empty fields as WORDs
			Marshal.WriteInt16(pResource, iOffset, 0);
			iOffset += 2;

			// write class
			AlignWriteWordBoundary(pResource, ref iOffset);
			Marshal.WriteInt16(pResource, iOffset, 0);
			iOffset += 2;

			// write title
			AlignWriteWordBoundary(pResource, ref iOffset);
			WriteUnicodeStringToResource(dlgex.title, pResource, ref iOffset);
			if ((dlgex.style & DS_FONT) != 0)
			{
				Marshal.WriteInt16(pResource, iOffset, (short)dlgex.pointsize);
				iOffset += 2;
				Marshal.WriteInt16(pResource, iOffset, (short)dlgex.weight);
				iOffset += 2;
				Marshal.WriteByte(pResource, iOffset, dlgex.italic);
				iOffset += 1;
				Marshal.WriteByte(pResource, iOffset, dlgex.charset);
				iOffset += 1;
				AlignWriteWordBoundary(pResource, ref iOffset);
				WriteUnicodeStringToResource(dlgex.typeface, pResource, ref iOffset);

				AlignWriteDWordBoundary(pResource, ref iOffset);

			}
			else
			{
				throw new SystemException("Dialogs without DS_FONT not supported.");
			}
		}

		/// <summary>
		/// Follows the same field order and alignment rules as ParseDialogItemEx, including the
		/// 4-byte id and the word alignment before class, title and creation data, so its output
		/// can be parsed again by that reader.
		/// </summary>
		static private void SerializeDialogTemplateItemEx(DLGITEMTEMPLATEEX dlgitemex, IntPtr pResource, ref int iOffset)
		{
			AlignWriteDWordBoundary(pResource, ref iOffset);

			Marshal.WriteInt32(pResource, iOffset, (int)dlgitemex.helpID);
			iOffset += 4;
			Marshal.WriteInt32(pResource, iOffset, (int)dlgitemex.exStyle);
			iOffset += 4;
			Marshal.WriteInt32(pResource, iOffset, (int)dlgitemex.style);
			iOffset += 4;
			Marshal.WriteInt16(pResource, iOffset, dlgitemex.x);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, dlgitemex.y);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, dlgitemex.cx);
			iOffset += 2;
			Marshal.WriteInt16(pResource, iOffset, dlgitemex.cy);
			iOffset += 2;
			Marshal.WriteInt32(pResource, iOffset, (int)dlgitemex.id);
			iOffset += 4;

			AlignWriteWordBoundary(pResource, ref iOffset);
			WriteSz_Or_OrdToResource(dlgitemex.windowClass, pResource, ref iOffset);
			AlignWriteWordBoundary(pResource, ref iOffset);
			WriteSz_Or_OrdToResource(dlgitemex.title, pResource, ref iOffset);

			// The count comes from extraCount, not from creationData.Length, so the two must agree
			// for the written item to parse back correctly.
			Marshal.WriteInt16(pResource, iOffset, (short)dlgitemex.extraCount);
			iOffset += 2;
			if (dlgitemex.extraCount != 0)
			{
				AlignWriteWordBoundary(pResource, ref iOffset);
				WriteBufferToResource(dlgitemex.creationData, pResource, ref iOffset);
			}
		}
        #region CString string parsing

		/// <summary>
		/// Assumes your text is in Unicode.
		/// </summary>
		static private string ParseUnicodeString(IntPtr pResource, ref int iOffset)
		{
			// Reads UTF-16LE units two bytes at a time until a 0x0000 unit and returns the text
			// without the terminator, leaving the offset just past it. The first check covers an
			// empty string: it skips the two zero bytes and the loop never runs. Example: bytes 41
			// 00 62 00 00 00 give 'Ab' and advance the offset by 6.
			List<byte> buffer = new List<byte>();
			// Weird behaviours witnessed: sometimes string is already present
			byte c1 = Marshal.ReadByte(pResource, iOffset);
			byte c1High = Marshal.ReadByte(pResource, iOffset + 1);
			bool eof = (c1 == 0 && c1High == 0);
			if (eof)
			{
				// detected the end of the string
				iOffset += 2;	// skip the 0 0 CString terminating sequence
			}
			while (!eof)
			{
				byte c2 = Marshal.ReadByte(pResource, iOffset);
				iOffset += 1;
				byte c3 = Marshal.ReadByte(pResource, iOffset);
				iOffset += 1;
				if (c2 == 0 && c3 == 0)
				{
					eof = true;
				}
				else {
					buffer.Add(c2);
					buffer.Add(c3);
				}
			}

			return Encoding.Unicode.GetString(buffer.ToArray(), 0, buffer.ToArray().GetLength(0));
		}

		/// <summary>
		/// Returns four raw bytes (FF FF plus the ordinal word) for an ordinal, otherwise the
		/// UTF-16 bytes of the string without its terminator; an empty string yields an empty
		/// array. Example: FF FF 80 00 returns those four bytes and advances the offset by 4.
		/// </summary>
		static private byte[] ParseSz_Or_Ord(IntPtr pResource, ref int iOffset)
		{
			byte c1 = Marshal.ReadByte(pResource, iOffset);
			byte c2 = Marshal.ReadByte(pResource, iOffset + 1);

			byte[] res;
			// integer values starts with 0xFFFF
			if (c1 == 0xFF && c2 == 0xFF)
			{
				res = new byte[4];
				iOffset += 2;
				res[0] = c1;
				res[1] = c2;

				// read next word to see which one it is
				res[2] = Marshal.ReadByte(pResource, iOffset);
				iOffset += 1;
				res[3] = Marshal.ReadByte(pResource, iOffset);
				iOffset += 1;
			}
			else {
				// string is unicode so each letter is stored as 2 bytes
				string s = ParseUnicodeString(pResource, ref iOffset);
				res = Encoding.Unicode.GetBytes(s);
			}

			return res;
		}

		/// <summary>
		/// Inverse of ParseSz_Or_Ord: an ordinal array is written as is, a string array gets a
		/// two-byte zero terminator appended, and an empty array becomes the terminator alone, so
		/// an empty parsed title is written back as 00 00.
		/// </summary>
		static private void WriteSz_Or_OrdToResource(byte[] sz_Or_Ord, IntPtr pResource, ref int iOffset)
		{
			byte c1 = 0;
			byte c2 = 0;

			if (sz_Or_Ord.GetLength(0) > 0)
			{
				c1 = sz_Or_Ord[0];
				c2 = sz_Or_Ord[1];
			}
			
			if (c1 == 0xFF && c2 == 0xFF)
			{
				WriteBufferToResource(sz_Or_Ord, pResource, ref iOffset);
			}
			else if (sz_Or_Ord.GetLength(0) > 0)
			{
				WriteBufferToResource(sz_Or_Ord, pResource, ref iOffset);
				Marshal.WriteByte(pResource, iOffset, 0);
				iOffset += 1;
				Marshal.WriteByte(pResource, iOffset, 0);
				iOffset += 1;
			}
			else
			{
				Marshal.WriteByte(pResource, iOffset, 0);
				iOffset += 1;
				Marshal.WriteByte(pResource, iOffset, 0);
				iOffset += 1;
			}
		}
        #endregion

        #region alignment

		/// <summary>
		/// Skips the data to align with the next read on word (2 bytes) boundary.
		/// </summary>
		static private void AlignReadWordBoundary(IntPtr pResource, ref int iOffset)
		{
			while (iOffset % 2 != 0)
			{
				Marshal.ReadByte(pResource, iOffset);
				iOffset += 1;
			}
		}

		/// <summary>
		/// Fills the gap with zero bytes; example: an offset of 41 gets one zero byte and becomes
		/// 42, while an even offset is left alone.
		/// </summary>
		static private void AlignWriteWordBoundary(IntPtr pResource, ref int iOffset)
		{
			while (iOffset % 2 != 0)
			{
				Marshal.WriteByte(pResource, iOffset, 0);
				iOffset += 1;
			}
		}

		/// <summary>
		/// Skips the data to align with the next read on dword (4 bytes) boundary.
		/// </summary>
		static private void AlignReadDWordBoundary(IntPtr pResource, ref int iOffset)
		{
			while (iOffset % 4 != 0)
			{
				Marshal.ReadByte(pResource, iOffset);
				iOffset += 1;
			}
		}

		/// <summary>
		/// Example: from 42 it writes two zero bytes and stops at 44; from 44 it writes nothing.
		/// </summary>
		static private void AlignWriteDWordBoundary(IntPtr pResource, ref int iOffset)
		{
			while (iOffset % 4 != 0)
			{
				Marshal.WriteByte(pResource, iOffset, 0);
				iOffset += 1;
			}
		}
        #endregion

		#region Writing

		/// <summary>
		/// Writes the string's UTF-16LE bytes followed by a 0x0000 terminator, the form
		/// ParseUnicodeString reads back; 'Ab' takes 6 bytes.
		/// </summary>
		public static void WriteUnicodeStringToResource(string unicodeString, IntPtr pTargetResource, ref int iOffset)
		{
			// UTF-16 
			byte[] unicodeBytes = Encoding.Unicode.GetBytes(unicodeString);

			WriteBufferToResource(unicodeBytes, pTargetResource, ref iOffset);

			Marshal.WriteByte(pTargetResource, iOffset, 0);
			iOffset += 1;
			Marshal.WriteByte(pTargetResource, iOffset, 0);
			iOffset += 1;
		}

		/// <summary>
		/// Advances the offset by exactly the buffer length, writing one byte at a time through
		/// Marshal.WriteByte.
		/// </summary>
		private static void WriteBufferToResource(byte[] buffer, IntPtr pTargetResource, ref int iOffset)
		{
			foreach (var b in buffer)
			{
				Marshal.WriteByte(pTargetResource, iOffset, b);
				iOffset += 1;
			}
		}

        #endregion


    }
}
