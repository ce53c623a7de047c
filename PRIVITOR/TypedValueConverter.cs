/*
 * ToString and ToValue are meant to undo each other for a given data type, and the encode and
 * decode pair escapes that text so it can sit in a URL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyviRelAPI;

namespace PRIVITOR
{
    /// <summary>
    /// Converts typed values to and from the text used in view paths and search URLs: lookups as
    /// item ids (comma-separated for multi-select), dates as yyyy-MM-dd, times and timestamps in
    /// ISO form, numbers and booleans in invariant form, and an empty text for no value.
    /// </summary>
    public static class TypedValueConverter
    {
        private const string DateFormat = "yyyy-MM-dd";
        private const string TimeFormat = "HH:mm:ss";
        private const string TimestampFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Escapes a value so that it can stand as one path segment.
        /// </summary>
        public static string EncodeURIPart(string text)
        {
            // Null is treated as empty text, so null and "" both give "".
            return Uri.EscapeDataString(text ?? "");
        }

        public static string DecodeURIPart(string text)
        {
            return Uri.UnescapeDataString(text ?? "");
        }

        public static string ToString(TypedValue value)
        {
            // NULL and uninitialized values both become "", which ToValue turns back into a NULL
            // of the given type.
            if (value.IsNULL() || value.IsUninitialized())
                return "";
            switch (value.DataType)
            {
                case MFDataType.MFDatatypeLookup:
                    return value.GetLookupID().ToString(CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeMultiSelectLookup:
                    List<string> ids = new List<string>();
                    // Each lookup adds its item id, so items 5 and 12 give "5,12".
                    foreach (Lookup lookup in value.GetValueAsLookups())
                        ids.Add(lookup.Item.ToString(CultureInfo.InvariantCulture));
                    return string.Join(",", ids);
                case MFDataType.MFDatatypeDate:
                    return ((DateTime)value.Value).ToString(DateFormat, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeTime:
                    return ((DateTime)value.Value).ToString(TimeFormat, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeTimestamp:
                    return ((DateTime)value.Value).ToString(TimestampFormat, CultureInfo.InvariantCulture);
                default:
                    // Text, integers, floats and booleans use invariant formatting, so 1.5 gives
                    // "1.5" in any culture and true gives "True".
                    return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }
        }

        public static TypedValue ToValue(string text, MFDataType dataType)
        {
            TypedValue value = new TypedValue();
            // Setting NULL with the data type keeps the value typed even though it holds nothing.
            if (string.IsNullOrEmpty(text))
            {
                value.SetValueToNULL(dataType);
                return value;
            }
            switch (dataType)
            {
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeInteger:
                    value.SetValue(dataType, int.Parse(text, CultureInfo.InvariantCulture));
                    break;
                case MFDataType.MFDatatypeMultiSelectLookup:
                    // "5,12" becomes the ids 5 and 12; an empty segment, as in "5,", makes
                    // int.Parse throw FormatException.
                    value.SetValue(dataType, Array.ConvertAll(text.Split(','), id => int.Parse(id, CultureInfo.InvariantCulture)));
                    break;
                case MFDataType.MFDatatypeInteger64:
                    value.SetValue(dataType, long.Parse(text, CultureInfo.InvariantCulture));
                    break;
                case MFDataType.MFDatatypeFloating:
                    value.SetValue(dataType, double.Parse(text, CultureInfo.InvariantCulture));
                    break;
                case MFDataType.MFDatatypeBoolean:
                    // bool.Parse ignores case, so both "True" from ToString and "true" are
                    // accepted.
                    value.SetValue(dataType, bool.Parse(text));
                    break;
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeTimestamp:
                    // All three types are parsed the same way; a time-only text such as "14:30:00"
                    // gets the current date.
                    value.SetValue(dataType, DateTime.Parse(text, CultureInfo.InvariantCulture));
                    break;
                default:
                    // Text and any other type are stored as the text itself.
                    value.SetValue(dataType, text);
                    break;
            }
            return value;
        }
    }
}
