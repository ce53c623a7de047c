/*
 * Pairs an array of property values with an array of icon clues; the constructor stores both
 * references as given, and the parameterless one leaves them null.
 */
using System;

namespace CyviRel.Web.Service.Structs
{
	/// <summary>
	/// Properties with numbers representing icon clues
	/// </summary>
	[Serializable()]
	public class PropertiesWithIconClues
	{
		public PropertyValue[] PropertyValues;
		public IconClue[] IconClues;

		public PropertiesWithIconClues(PropertyValue[] properties, IconClue[] iconClues)
		{
			this.PropertyValues = properties;
			this.IconClues = iconClues;
		}

		public PropertiesWithIconClues()
		{
		}
	}
}
