/*
 * Carries a property definition and value list item pair; ParseClues turns an API clue collection
 * into an array of these pairs.
 */
using System.Collections.Generic;
using System.Linq;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	public class IconClue
	{
		public int PropertyDef;
		public int ValueListItem;
		public IconClue(int propertyDef, int valueListItem)
		{
			this.PropertyDef = propertyDef;
			this.ValueListItem = valueListItem;
		}
		public IconClue()
		{
		}
		/// <summary>
		/// Walks the collection in order and copies both numbers from each clue, so an empty
		/// collection gives an empty array.
		/// </summary>
		public static IconClue[] ParseClues(PropertyValueIconClues clues)
		{
			List<IconClue> iconClues = new List<IconClue>();
			foreach(PropertyValueIconClue clue in clues)
			{
				iconClues.Add(new IconClue(clue.PropertyDef, clue.ValueListItem));
			}
			return iconClues.ToArray();
		}
	}
}
