/*
 * Converts a vault typed value into a serializable form for the browser, and back again. The main
 * constructor copies the raw value and builds DisplayValue, SortingKey and IsNumberSorting. When
 * choosing a format, an optional data function (month, year-month, letter range, year, first
 * letter) takes precedence over the data type. Empty values stop early with only DataType and
 * DisplayValue filled. ToMFType reverses the conversion from Value, Lookup or Lookups, parsing
 * strings that arrived in place of doubles or dates.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using PRIVITOR;
using CyviRelAPI;
using System.Globalization;
using System.ComponentModel;
using PRIVITOR.Utils;

namespace CyviRel.Web.Service.Structs
{
    public class TypedValue
    {
        public TypedValue(CyviRelAPI.TypedValue value, MFDataFunction datafunc)
        {
            DataType = value.DataType;
            // DisplayValue is read from the COM value first; a COMException makes it an empty
            // string, and later branches may replace it.
            try
            {
                 DisplayValue = value.DisplayValue;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                DisplayValue = "";
            }

            SortingKey = "";
            IsNumberSorting = false;
            // Null, empty and uninitialized values leave Value null and HasValue false.
            // SerializedValue stays unset because the method returns before the last line.
            if (value.IsNULL() || value.IsEmpty() || value.IsUninitialized())
            {
                this.Value = null;
                return;
            }

            HasValue = true;
            if (DataType == MFDataType.MFDatatypeLookup)
            {
                // Lookup types fill Lookup or Lookups instead of Value, which stays null for them.
                Lookup = new Lookup(value.GetValueAsLookup());
            }
            else if (DataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                this.Lookups = Lookup.ParseCollection(value.GetValueAsLookups());
            }
            else if (DataType == MFDataType.MFDatatypeFloating)
            {
                // Floats are shown with two decimals in the UI culture while Value keeps full
                // precision. For example, 3.14159 displays as "3.14", or "3,14" in a culture with
                // a decimal comma.
                CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentUICulture;
                double valueDouble = (double)value.Value;
                this.Value = value.Value;
                this.DisplayValue = valueDouble.ToString("F2", ci);
            }
            else
            {
                this.Value = value.Value;
                // Data-function checks come before the plain data-type checks, so a grouped value
                // is formatted by its function even when its type has its own branch.
                if (datafunc == MFDataFunction.MFDataFunctionMonthAbbr)
                {
                    if (DataType == MFDataType.MFDatatypeText)
                    {
                        // The text is a month number. For example, "5" gives MonthNames[4] ("May"
                        // in an English culture), SortingKey "5" and numeric sorting.
                        int month = Int32.Parse(this.Value.ToString());
                        DisplayValue = System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.MonthNames[month - 1];
                        SortingKey = Value.ToString();
                        IsNumberSorting = true;
                    }
                }
                else if (datafunc == MFDataFunction.MFDataFunctionYearMonth)
                {
                    if (DataType == MFDataType.MFDatatypeText)
                    {
                        String sValue = Value.ToString();
                        // Expects "year-month" text. With exactly two parts, the first day of that
                        // month is formatted with the culture's year-month pattern. Otherwise the
                        // server's DisplayValue and an empty SortingKey remain.
                        String[] ymValue = sValue.Split('-');
                        if (ymValue.Length == 2)
                        {
                            int year = int.Parse(ymValue[0]);
                            int month = int.Parse(ymValue[1]);
                            DateTime date = new DateTime(year, month, 1);
                            DisplayValue = date.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.YearMonthPattern);
                            SortingKey = Value.ToString();
                        }
                    }
                }
                else if (datafunc == MFDataFunction.MFDataFunctionLetterRange)
                {
                    DisplayValue = value.Value.ToString().ToUpper();
                    //Numbers sorting we have to upload, to satisfy sort by letter and then number
                    Hashtable helper = new Hashtable();
                    helper.Add("A - D", "A - D");
                    helper.Add("E - H", "E - H");
                    helper.Add("I - L", "I - L");
                    helper.Add("M - P", "M - P");
                    helper.Add("Q - T", "Q - T");
                    helper.Add("U - Z", "U - Z");
                    helper.Add("0 - 9", "²");
                    helper.Add("OTHER", "■");

                    if (helper.ContainsKey(DisplayValue))
                    {
                        SortingKey = helper[DisplayValue].ToString();
                    }
                    else
                    {
                        SortingKey = DisplayValue;
                    }

                    // Only the display label is re-cased; SortingKey was already taken from the
                    // upper-case form.
                    if (DisplayValue.Equals("OTHER"))
                    {
                        DisplayValue = "Other";
                    }
                }
                else if (datafunc == MFDataFunction.MFDataFunctionYear || datafunc == MFDataFunction.MFDataFunctionInvert)
                {
                    // SortingKey is the absolute value: -42 sorts as "42" while DisplayValue still
                    // shows "-42". The value's text must parse as an Int32.
                    int valInt = System.Convert.ToInt32(this.Value.ToString());
                    if (valInt < 0)
                        valInt *= -1;

                    SortingKey = valInt.ToString();
                    DisplayValue = value.Value.ToString();
                    IsNumberSorting = true;
                }
                else if (datafunc == MFDataFunction.MFDataFunctionFirstLetter)
                {
                    // Display and sort both use the upper-cased text, so "a" and "A" fall into one
                    // group.
                    SortingKey = DisplayValue = value.Value.ToString().ToUpper();
                }
                else if (DataType == MFDataType.MFDatatypeDate)
                {
                    // Value is re-tagged as UTC with the same ticks, without shifting the clock.
                    // Display and sort still use the original value, shown as a short date in the
                    // current culture.
                    if (this.Value is DateTime)
                    {
                        DateTime v = (DateTime)this.Value;
                        v = new DateTime(v.Ticks, DateTimeKind.Utc);
                        this.Value = v;
                    }


                    DateTime dt = (DateTime)value.Value;
                    SortingKey = dt.Ticks.ToString();
                    DisplayValue = dt.ToShortDateString();
                }
                else if (DataType == MFDataType.MFDatatypeInteger || DataType == MFDataType.MFDatatypeInteger64)
                {
                    DisplayValue = value.Value.ToString();
                }
                else if (DataType == MFDataType.MFDatatypeTime)
                {
                    // Same UTC re-tagging as for dates; the original value is shown as a short
                    // time.
                    if (this.Value is DateTime)
                    {
                        DateTime v = (DateTime)this.Value;
                        v = new DateTime(v.Ticks, DateTimeKind.Utc);
                        this.Value = v;
                    }

                    DateTime dt = (DateTime)value.Value;
                    SortingKey = dt.Ticks.ToString();
                    DisplayValue = dt.ToShortTimeString();
                }
                else if (DataType == MFDataType.MFDatatypeTimestamp)
                {
                    if (this.Value is DateTime)
                    {
                        DateTime v = (DateTime)this.Value;
                        v = new DateTime(v.Ticks, DateTimeKind.Utc);
                        this.Value = v;
                    }

                    // SortingKey is taken before the offset is applied, so sorting uses the stored
                    // time. The X-Timezone request header, in minutes, shifts only the display:
                    // "120" adds two hours, and a missing or non-integer header leaves it
                    // unshifted.
                    DateTime dt = (DateTime)value.Value;
                    SortingKey = dt.Ticks.ToString();
                    string offset = HttpContext.Current.Request.Headers["X-Timezone"];
                    int offsetInt;
                    if (!System.String.IsNullOrEmpty(offset) && System.Int32.TryParse(offset, out offsetInt))
                        dt = dt.AddMinutes(offsetInt);

                    DisplayValue = dt.ToShortDateString() + " " + dt.ToShortTimeString();
                }
            }
            // Reached for every non-empty value: the original COM value goes through
            // TypedValueConverter.ToString and then EncodeURIPart.
            SerializedValue = TypedValueConverter.EncodeURIPart(TypedValueConverter.ToString(value));
        }

        /// <summary>
        /// Same as the main constructor with no data function, so only data-type formatting
        /// applies.
        /// </summary>
        public TypedValue(CyviRelAPI.TypedValue value)
            : this(value, MFDataFunction.MFDataFunctionNoFunction)
        {

        }

        public TypedValue()
        {

        }

        /// <summary>
        /// Builds a new COM typed value from DataType and the stored value. A null result is
        /// written as a typed NULL, and data types without a case throw NotImplementedException.
        /// </summary>
        public CyviRelAPI.TypedValue ToMFType()
        {
            CyviRelAPI.TypedValue retVal = new CyviRelAPI.TypedValueClass();
            object value;
            switch (DataType)
            {
                case MFDataType.MFDatatypeFloating:
                    value = Value;
                    // Non-double values, such as text from the browser, are parsed with the
                    // invariant culture. "3.5" works, but "3,5" raises a FormatException carrying
                    // a user-facing message.
                    if(value!=null && !(value is double))
                    {
                        string number = value.ToString();
                        CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentUICulture;

                        double valueDouble;
                        try
                        {
                            valueDouble = double.Parse(number, CultureInfo.InvariantCulture);
                            value = valueDouble;
                        }
                        catch (FormatException ex) //if string is not in good format
                        {
                            throw new FormatException("Please enter a valid real number", ex);
                        }
                    }
                    break;
                case MFDataType.MFDatatypeInteger:
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeMultiLineText:
                case MFDataType.MFDatatypeBoolean:
                case MFDataType.MFDatatypeInteger64:
                    value = Value;
                    break;
                case MFDataType.MFDatatypeLookup:
                    if (Lookup != null)
                        value = Lookup.ToMFType();
                    else
                        value = null;
                    break;
                case MFDataType.MFDatatypeMultiSelectLookup:
                    if (Lookups != null)
                        value =  Lookup.ParseCollection(Lookups);
                    else
                        value = null;
                    break;
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTime:
                    if (Value != null)
                    {
                        DateTime ret = DateTime.Now;
                        // Strings are parsed assuming UTC when they carry no zone, then converted
                        // to UTC. An existing DateTime of local or unspecified kind is converted
                        // from local time; a UTC one is kept as is.
                        if(Value is DateTime)
                        {
                            ret = (DateTime)Value;
                        }
                        else
                        {
                            ret = DateTime.Parse((string)Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                        }

                        ret = ret.ToUniversalTime();
                        value = ret;
                    }
                    else
                        value = null;
                    break;
                case MFDataType.MFDatatypeTimestamp:
                    if (Value != null)
                    {
                        DateTime retVal2 = DateTime.Now;
                        // Unlike dates, a DateTime here is passed through unchanged; strings are
                        // parsed directly to UTC.
                        if (Value is DateTime)
                            retVal2 = (DateTime)Value;
                        else
                            retVal2 = DateTime.Parse((string)Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                        value = retVal2;
                    }
                    else
                        value = null;
                    break;

                default:
                    throw new NotImplementedException(string.Format("Datatype {0} not implemented", DataType));
            }

            if (value != null)
            {
                retVal.SetValue(DataType, value);
            }
            else
            {
                retVal.SetValueToNULL(DataType);
            }

            return retVal;
        }


        /// <summary>
        /// It is significant what type the value is
        /// if this is lookup then there is a Lookup property instead and so on
        /// </summary>
        public object Value { get; set; }
        public Lookup Lookup { get; set; }
        public Lookup[] Lookups { get; set; }
        [DefaultValue(false)]
        public bool HasValue { get; set; }
        public string DisplayValue { get; set; }
        /// <summary>
        /// Encoded text form of the original COM value; null for empty values and
        /// default-constructed instances.
        /// </summary>
        public string SerializedValue { get; set; }
        /// <summary>
        /// Selects both the constructor's formatting branch and the conversion case in ToMFType.
        /// </summary>
        public MFDataType DataType { get; set; }

        /// <summary>
        /// In the UI this prop. is used to support sorting inside a section
        /// </summary>
        public string SortingKey { get; set; }

        //set true if you need special sorting treatment, e.g. numbers, default false
        //sample: "1.txt", "2.txt", "11.txt" - should be sorted that way, not so ["1.txt", "11.txt", "2.txt"]
        [DefaultValue(false)]    
        public bool IsNumberSorting { get; set; }

        //--- this will be set not in the constructor, but we need it in the returned properties 
        public bool HasAutomaticPermission { get; set; }
    }
}
