using System;
using System.Collections.Generic;
using CyviRelAPI;

namespace PRIVITOR.Comparers
{
	/// <summary>
	/// Orders property value sets by the value of one property; a set without the property, or
	/// with no value in it, comes first.
	/// </summary>
	public class PropertyValuesComparer : IComparer<PropertyValues>
	{
		private int propertyDef;

		public PropertyValuesComparer(int propertyDef)
		{
			this.propertyDef = propertyDef;
		}

		public int Compare(PropertyValues a, PropertyValues b)
		{
			return Comparer<object>.Default.Compare(GetValue(a), GetValue(b));
		}

		private object GetValue(PropertyValues values)
		{
			PropertyValue value = values.SearchForProperty(propertyDef);
			if (value == null || value.TypedValue.IsNULL())
				return null;
			if (value.TypedValue.DataType == MFDataType.MFDatatypeLookup || value.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
				return value.TypedValue.DisplayValue;
			return value.TypedValue.Value;
		}
	}
}
