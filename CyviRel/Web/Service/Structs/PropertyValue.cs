/*
 * Converts property values between the API's collection types and a serializable array form. The
 * ParseProperties overloads work in one direction or the other: from this class to an API
 * collection, or from API collections (plain, for display, or with automatic-permission checks
 * against the vault) to arrays of this class. toMFType converts a single value outward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MivaLia;
using System.ComponentModel;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	/// <summary>
	/// Defines an individual property value
	/// NOTE: Values are always value at index 0!
	/// </summary>
	[Serializable()]
	public class PropertyValue
	{
		#region Constructor
		/// <summary>
		/// Plain API values carry no content type, so it is set to unspecified; the display
		/// overload copies the real one.
		/// </summary>
		public PropertyValue(CyviRelAPI.PropertyValue value)
		{
			this.PropertyDef = value.PropertyDef;
			this.TypedValue = new TypedValue(value.TypedValue);
			this.ContentType = MFContentType.MFContentTypeUnspecified;
		}

		public PropertyValue(CyviRelAPI.PropertyValueForDisplay value)
		{
			this.PropertyDef = value.PropertyDef;
			this.TypedValue = new TypedValue(value.PropertyValue.TypedValue);
			this.ContentType = value.ContentType;
		}

		public PropertyValue()
		{
		}
		#endregion Constructor

		#region Properties
		public TypedValue TypedValue;
		public int PropertyDef;
		public MFContentType ContentType;
		[DefaultValue(false)]
		public bool HasAutomaticPermission;
		#endregion Properties

		#region Helpers

		/// <summary>
		/// With cullNullValues false every entry is converted; with true, entries whose TypedValue
		/// is null are skipped, so three inputs with one null give two.
		/// </summary>
		public static PropertyValues ParseProperties(IEnumerable<PropertyValue> values, bool cullNullValues)
		{
			PropertyValues returnValues = new PropertyValuesClass();
			foreach (PropertyValue propertyValue in values)
			{
				if (!cullNullValues || propertyValue.TypedValue != null)
				{
					returnValues.Add(-1, propertyValue.toMFType());
				}
			}
			return returnValues;
		}
		public static PropertyValues ParseProperties(IEnumerable<PropertyValue> values)
		{
			return ParseProperties(values, false);
		}

		public static PropertyValue[] ParseProperties(CyviRelAPI.PropertyValues mfValues)
		{
			List<PropertyValue> returnValues = new List<PropertyValue>();
			foreach (CyviRelAPI.PropertyValue value in mfValues)
			{
				returnValues.Add(new PropertyValue(value));
			}
			return returnValues.ToArray();
		}

		public static PropertyValue[] ParseProperties(CyviRelAPI.PropertyValuesForDisplay mfValues)
		{
			List<PropertyValue> returnValues = new List<PropertyValue>();
			foreach (CyviRelAPI.PropertyValueForDisplay value in mfValues)
			{
				returnValues.Add(new PropertyValue(value));
			}
			return returnValues.ToArray();
		}

		/// <summary>
		/// Makes one vault call per value, each with a one-element collection, so cost grows with
		/// the number of values.
		/// </summary>
		public static PropertyValue[] ParseProperties(CyviRelAPI.PropertyValues mfValues, LogicContext logicContext)
		{
			List<PropertyValue> returnValues = new List<PropertyValue>();
			CyviRelAPI.PropertyValues parameterBuild;

			PropertyValue privitorProperty;
			foreach (CyviRelAPI.PropertyValue value in mfValues)
			{
				// This blocks property permissions based on values, such as workflow stuff. 
				// Normal permissions are blocked via the meta data card.
				parameterBuild = new CyviRelAPI.PropertyValuesClass();
				parameterBuild.Add(0, value);
				CyviRelAPI.AccessControlList acl = logicContext.Vault.ObjectPropertyOperations.GenerateAutomaticPermissionsFromPropertyValues(parameterBuild);
				privitorProperty = new PropertyValue(value);

				// Any automatic component means the value drives permissions. The flag is set on
				// the TypedValue, not on this class's HasAutomaticPermission field.
				if (acl.AutomaticComponents.Count > 0)
				{
					privitorProperty.TypedValue.HasAutomaticPermission = true;
				}
				returnValues.Add(privitorProperty);
			}
			return returnValues.ToArray();
		}
		public CyviRelAPI.PropertyValue toMFType()
		{
			CyviRelAPI.PropertyValue returnvalue = new CyviRelAPI.PropertyValueClass();
			returnvalue.PropertyDef = this.PropertyDef;
			// A null TypedValue leaves the API value's TypedValue unset and keeps only the
			// property definition ID.
			if (this.TypedValue != null)
			{
				returnvalue.TypedValue = this.TypedValue.ToMFType();
			}
			return returnvalue;
		}
		#endregion Helpers
	}
}
