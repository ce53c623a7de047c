/*
 * Groups one item's help ID, style flags, position, size, ID, a count, and raw byte arrays for
 * class, title and creation data.
 */
namespace GARTANO
{
    internal struct DLGITEMTEMPLATEEX
    {
        public uint helpID;
        public uint exStyle;
        public uint style;
        public short x;
        public short y;
        public short cx;
        public short cy;
        public uint id;
        public byte[] windowClass;
        public byte[] title;
        public ushort extraCount;
        public byte[] creationData;
    }
}
