/*
 * Translates between single characters and CyviRel data type values in both directions. The static
 * constructor fills the character table once and derives the reverse table from it. Both lookups
 * turn a missing entry into NotImplementedException, with the original KeyNotFoundException as its
 * inner exception.
 */
using System;
using System.Collections.Generic;
using CyviRelAPI;

namespace PRIVITOR
{
    /// <summary>
    /// Two-way mapping between one-letter codes and CyviRel property data types.
    /// </summary>
    public static class DataTypeCharMapping
    {
        private static Dictionary<char, MFDataType> dataTypesByChar;
        private static Dictionary<MFDataType, char> dataTypesByType;

        static DataTypeCharMapping()
        {
            dataTypesByChar = new Dictionary<char, MFDataType>();
            dataTypesByType = new Dictionary<MFDataType, char>();

            dataTypesByChar['-'] = MFDataType.MFDatatypeUninitialized; // no value
            dataTypesByChar['A'] = MFDataType.MFDatatypeACL; // acl
            
            // Text-based data types
            dataTypesByChar['T'] = MFDataType.MFDatatypeText; // text

            dataTypesByChar['B'] = MFDataType.MFDatatypeBoolean; // bool

            // Multiline text
            dataTypesByChar['M'] = MFDataType.MFDatatypeMultiLineText; // multiline

            dataTypesByChar['L'] = MFDataType.MFDatatypeLookup; // lookup
            dataTypesByChar['S'] = MFDataType.MFDatatypeMultiSelectLookup; // multiselectlookup
            dataTypesByChar['D'] = MFDataType.MFDatatypeDate; // date
            dataTypesByChar['C'] = MFDataType.MFDatatypeTime; // time
            dataTypesByChar['I'] = MFDataType.MFDatatypeInteger; // int
            dataTypesByChar['J'] = MFDataType.MFDatatypeInteger64; // int64
            dataTypesByChar['R'] = MFDataType.MFDatatypeFloating; // float
            dataTypesByChar['E'] = MFDataType.MFDatatypeFILETIME; // filetime
            dataTypesByChar['P'] = MFDataType.MFDatatypeTimestamp; // timestamp

            // Add throws on a repeated value, so each data type may be given only one character;
            // the entries above are all distinct.
            foreach (var kv in dataTypesByChar)
            {
                dataTypesByType.Add(kv.Value, kv.Key);
            }
        }

        /// <summary>
        /// Keys are case-sensitive: 'T' gives MFDatatypeText, while 't' throws.
        /// </summary>
        public static MFDataType GetDataType(char c)
        {
            try
            {
                return dataTypesByChar[c];
            }
            catch (KeyNotFoundException ex)
            {
                throw new NotImplementedException(String.Format("The character '{0}' is not mapped to any data type", c), ex);
            }
        }

        /// <summary>
        /// Inverse of the char overload, e.g. MFDatatypeInteger64 gives 'J'.
        /// </summary>
        public static char GetDataType(MFDataType dt)
        {
            try
            {
                return dataTypesByType[dt];
            }
            catch (KeyNotFoundException ex)
            {
                throw new NotImplementedException(String.Format("Data type '{0}' has not been mapped to any character", Enum.GetName(typeof(MFDataType), dt)), ex);
            }
        }
    }
}
