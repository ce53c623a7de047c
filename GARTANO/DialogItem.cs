/*
 * Wraps one extended dialog item template, reading and writing its title as a string and its size
 * and position directly in the held template, which Template hands back; the position it had at
 * construction is kept separately.
 */
using System;
using System.Text;

namespace GARTANO
{
    class DialogItem
    {
        public DialogItem(DLGITEMTEMPLATEEX dlgitemex)
        {
            m_dlgitemex = dlgitemex; m_originalX = m_dlgitemex.x; m_originalY = m_dlgitemex.y;
        }

        public String Title
        {
            get
            {
                // Title bytes are UTF-16; an empty array or a leading 0xFFFF word gives an empty
                // string.
                byte[] byteTitle = m_dlgitemex.title;
                // Special case: first WORD may be 0 or 0xFFFF
                if (byteTitle.GetLength(0) == 0) return "";
                byte oneB = byteTitle[0];
                byte twoB = byteTitle[1];
                if (oneB == 0xFF && twoB == 0xFF) return "";
                // :-/ Why can it be that the last two bytes are 0 and not \0 terminated?? 

                int trimEnd = 0;
                int lenByte = byteTitle.GetLength(0);
                if (lenByte >= 2)
                {
                    // A trailing zero word counts as the terminator and is dropped: for bytes 4F
                    // 00 4B 00 00 00 only the first four bytes are decoded, giving "OK".
                    if (byteTitle[lenByte - 2] == 0x00 && byteTitle[lenByte - 1] == 0x00)
                    {
                        trimEnd = 2;
                    }
                }
                string title = System.Text.Encoding.Unicode.GetString(byteTitle, 0, byteTitle.GetLength(0) - trimEnd);
                return title;
            }
            set
            {
                // Stored without a terminating zero word.
                byte[] title = System.Text.Encoding.Unicode.GetBytes(value);
                m_dlgitemex.title = title;
            }
        }

        public Int16 Width { get { return m_dlgitemex.cx; } set { m_dlgitemex.cx = value; } }
        public Int16 Height { get { return m_dlgitemex.cy; } set { m_dlgitemex.cy = value; } }
        /// <summary>
        /// Setting X or Y saves Width or Height first and writes it back afterwards, so moving an
        /// item leaves its size unchanged.
        /// </summary>
        public Int16 X { get { return m_dlgitemex.x; } set { Int16 cx = this.Width; m_dlgitemex.x = value; this.Width = cx; } }
        public Int16 Y { get { return m_dlgitemex.y; } set { Int16 cy = this.Height; m_dlgitemex.y = value; this.Height = cy; } }
        public Int16 OriginalX { get { return m_originalX; } }
        public Int16 OriginalY { get { return m_originalY; } }

        public DLGITEMTEMPLATEEX Template
        {
            get { return m_dlgitemex; }
        }

        #region Private Stuff
        private DLGITEMTEMPLATEEX m_dlgitemex;
        private Int16 m_originalX;
        private Int16 m_originalY;
        #endregion
    }
}
