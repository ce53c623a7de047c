/*
 * Serves value lists and their items over REST routes, reading and changing them through
 * LogicContext.Vault and wrapping results in ObjType and ValueListItem structs. Query-string
 * values (filter, filterItem, limit, refresh, selected) are read from HttpContext.Request.
 * GetSearchConditions turns filter and filterItem into vault search conditions, and both
 * item-reading paths use them. Item lists then pass through SortValueListItems, which sorts flat
 * lists and, for hierarchical lists, moves child items after their parents. The write routes load
 * an item by list and item ID before changing or removing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyviRel.Web.Service.Structs;
using PRIVITOR.RestHandlers;
using PRIVITOR.Comparers;

namespace PRIVITOR.RestHandlers
{
	public class ValueListHandler : RestHandler
	{
		[RestMethod("/valuelists")]
		public List<ObjType> GetValueLists()
		{
			CyviRelAPI.ObjTypes valueLists = LogicContext.Vault.ValueListOperations.GetValueLists();
			var itypes = new List<ObjType>();

			foreach (CyviRelAPI.ObjType item in valueLists)
			{
				// Each vault object type is wrapped one-to-one, keeping the vault's enumeration
				// order.
				itypes.Add(new ObjType(item));
			}

			return itypes;
		}

		[RestMethod("/valuelists/(id)")]
		public object GetValueList(string id)
		{
			int listID = 0;
			// A non-numeric id is rejected before the vault is called.
			if (!Int32.TryParse(id, out listID))
				throw new ArgumentException();

            return new ObjType(LogicContext.Vault.ValueListOperations.GetValueList(listID));
		}

		// Note: this method is NOT part of the API. Its implementation may be changed anytime.
		[RestMethod("/structure/properties/(id)/valuelist/items")]
		[RestMethod("/valuelistsbypropdefid/(id)/items", Deprecated = true)]
		public List<ValueListItem> GetValueListItemsByPropDefID(string idParam)
		{
			List<ValueListItem> items = new List<ValueListItem>();

			int propDefID = 0;
			if (!Int32.TryParse(idParam, out propDefID))
				throw new ArgumentException();

			CyviRelAPI.PropertyDef propertyDef = LogicContext.Vault.PropertyDefOperations.GetPropertyDef(propDefID);
			// Only properties backed by a value list have items to return; any other property is
			// reported as not found.
			if (!propertyDef.BasedOnValueList)
				throw new NotFoundException();

			bool reverse = !propertyDef.SortAscending;
			// When this is true, items are compared by DisplayID instead of Name.
			bool byExternalID = propertyDef.ValueListSortingType == CyviRelAPI.MFValueListSortingType.MFValueListSortingTypeByID;

			// Use custom filter if value list has static filter.
			if (propertyDef.StaticFilter != null && propertyDef.StaticFilter.Count > 0)
				items = GetValueListItems(propertyDef).ToList();
			else
				items = GetValueListItems(propertyDef.ValueList.ToString()).Items.ToList();

			// Items from the string overload were already sorted ascending by name there; this
			// second pass applies the property's own direction and key to the list the property
			// points at.
			items = SortValueListItems(items, propertyDef.ValueList, reverse, byExternalID);

			// Runs after sorting so that every returned item has had its flag set against this
			// property definition.
			UpdateAutomaticPermissionFlagForItems(items, propertyDef);
			return items;
		}

		/// <summary>
		/// Calls UpdateAutomaticPermissionFlag on each item in place, so the caller's list objects
		/// carry the result.
		/// </summary>
		private void UpdateAutomaticPermissionFlagForItems(List<ValueListItem> items, CyviRelAPI.PropertyDef propertyDef)
		{
			foreach (var item in items)
			{
				item.UpdateAutomaticPermissionFlag(LogicContext.Vault, propertyDef);
			}
		}

		// Note: this method is NOT part of the API. Its implementation may be changed anytime.
		private List<ValueListItem> SortValueListItems(List<ValueListItem> items, int valueListID, bool reverse, bool sortByExtID)
		{
			// The list is fetched only to learn whether it is hierarchical, which selects the
			// ordering algorithm.
			CyviRelAPI.ValueList vl = LogicContext.Vault.ValueListOperations.GetValueList(valueListID);
			bool hierarchical = vl.Hierarchical;
			if (hierarchical)
			{
				// Items with the same HasParent value compare by DisplayID or Name, and otherwise
				// false sorts before true, so top-level items come first. For example, root "b"
				// and child "a" sort as b, a.
				items.Sort((x, y) => {
					if (x.HasParent == y.HasParent)
						return (sortByExtID == true) ? x.DisplayID.CompareTo(y.DisplayID) : x.Name.CompareTo(y.Name);
					else
						return x.HasParent.CompareTo(y.HasParent);
				});

				// Reversing the whole list also puts child items ahead of roots before the
				// regrouping below.
				if (reverse)
					items.Reverse();

				// The loop walks the sorted list while moving entries only in this copy, so
				// positions in items stay stable during iteration.
				List<ValueListItem> orderedItems = new List<ValueListItem>(items);
				for (int i = 0; i < items.Count; i++)
				{
					ValueListItem item = items[i];
					if (item.HasParent)
					{
						// If the parent is not in the result, the item stays where the sort left
						// it.
						int parent = orderedItems.FindIndex(vli => vli.ID == item.ParentID);
						if (parent != -1)
						{
							int index = orderedItems.FindIndex(vli => vli.ID == item.ID);
							int nextItemIndex = index + 1;

							// Extends the block over the entries directly after the item whose
							// ParentID is the item's ID, so children already placed under it move
							// with it.
							for (; nextItemIndex < orderedItems.Count; nextItemIndex++)
							{
								if (orderedItems[nextItemIndex].ParentID != item.ID)
									break;
							}

							// The block size is one plus the number of those directly following
							// children.
							int count = nextItemIndex - index;

							List<ValueListItem> range = orderedItems.GetRange(index, count);
							orderedItems.RemoveRange(index, count);

							// Removing a block that sat before the parent shifts the parent down.
							// For example, index 1, count 2 and parent 5 give parent 3.
							if (index < parent)
								parent -= count;

							int orderedParent = parent + 1;

							// Starting just after the parent, this skips siblings with the same
							// ParentID whose Name is not greater than the item's Name. It stops at
							// the first entry with a different parent or a greater name. This uses
							// Name even when sorting by ID.
							for (; orderedParent < orderedItems.Count; orderedParent++)
							{
								if (orderedItems[orderedParent].ParentID != item.ParentID || orderedItems[orderedParent].Name.CompareTo(item.Name) > 0)
									break;
							}

							orderedItems.InsertRange(orderedParent, range);
						}
					}
				}
				// The hierarchical result is a new list. The flat branch below sorts the caller's
				// list in place.
				items = orderedItems;
			}
			else
			{
				// Normal "flat" value lists.
				if (sortByExtID)
					items.Sort((x, y) => x.DisplayID.CompareTo(y.DisplayID));
				else
					items.Sort((x, y) => x.Name.CompareTo(y.Name));

				// Reversing after an ascending sort gives a descending order.
				if (reverse)
					items.Reverse();
			}

			return items;
		}

		// Note: this method is NOT part of the API. Its implementation may be changed anytime.
		private ValueListItem[] GetValueListItems(CyviRelAPI.PropertyDef propertyDef)
		{
			int listID = 0;
			// The list ID is taken from the property's ValueList through its string form, and a
			// value that does not parse is rejected.
			if (!Int32.TryParse(propertyDef.ValueList.ToString(), out listID))
				throw new ArgumentException();

			// Returns null when the request has neither filter nor filterItem, and an empty
			// condition set is then used.
			CyviRelAPI.SearchConditions filter = GetSearchConditions(listID);
			IEnumerator results = null;

			// Create new filter, if no filtering conditions are enabled.
			if (filter == null)
				filter = new CyviRelAPI.SearchConditionsClass();

			// The search is run in the context of this property's ID, which is not passed on the
			// list-based path.
			results = LogicContext.Vault.ValueListItemOperations.SearchForValueListItemsEx2(
				listID,
				filter,		// search conditions
				true,
				CyviRelAPI.MFExternalDBRefreshType.MFExtDBRefreshTypeNone,
				true,
				propertyDef.ID,
				500			// Results per search
				).GetEnumerator();

			List<ValueListItem> items = new List<ValueListItem>();
			// Every enumerated result is wrapped in order.
			while (results.MoveNext())
			{
				CyviRelAPI.ValueListItem i = (CyviRelAPI.ValueListItem)results.Current;
				items.Add(new ValueListItem(i, LogicContext.Vault));
			}

			return items.ToArray();
		}

		private CyviRelAPI.SearchConditions GetSearchConditions(int valueListID)
		{
			// Read filters from query string.
			string filteringStr = HttpContext.Request["filter"];
			string filterItemStr = HttpContext.Request["filterItem"];
			string limitStr = HttpContext.Request["limit"];
			bool refresh = HttpContext.Request["refresh"] == "true" ? true : false;

			int maxResults = 5000;
			if (!String.IsNullOrEmpty(limitStr))
			{
				if (!Int32.TryParse(limitStr, out maxResults))
					maxResults = 5000;
			}

			// With neither filter nor filterItem there is nothing to search on, so callers receive
			// null and fall back to an unfiltered read.
			if (String.IsNullOrEmpty(filteringStr) && String.IsNullOrEmpty(filterItemStr))
				return null;

			CyviRelAPI.SearchConditions conditions = null;
			CyviRelAPI.SearchCondition condition = null;
			conditions = new CyviRelAPI.SearchConditionsClass();
			// One condition object is configured and added for each block in turn.
			condition = new CyviRelAPI.SearchConditionClass();

			CyviRelAPI.MFConditionType conditionType = CyviRelAPI.MFConditionType.MFConditionTypeNone;
			if (!String.IsNullOrEmpty(filterItemStr))
			{
				// Expected 'filterItem' format: {ObjType}:{ObjID},{ObjID},...
				string[] ss = filterItemStr.Split(':');
				int objTypeID = 0;
				// Inputs with no colon or more than one colon, such as "5" or "5:1:2", fail this
				// check, as does a non-numeric type.
				if (ss.Length != 2 || !Int32.TryParse(ss[0], out objTypeID))
					throw new ArgumentException("When specifying filterItem the value must be of form \"type:id1,id2,..\".");

				List<int> objIDs = new List<int>();
				foreach (string objIDStr in ss[1].Split(','))
				{
					try
					{
						// An empty ID, as in "5:", throws FormatException and becomes
						// ArgumentException. An ID too large for Int32 throws OverflowException,
						// which is not caught here.
						objIDs.Add(Int32.Parse(objIDStr));
					}
					catch (FormatException)
					{
						throw new ArgumentException("Filter item ids must be numeric.");
					}
				}

				CyviRelAPI.ObjType valueList = LogicContext.Vault.ValueListOperations.GetValueList(valueListID);
				// When the requested type is the list's owner type, the filter matches the item's
				// owner. Otherwise it matches a lookup on objTypeID.
				if (valueList.OwnerType > 0 && valueList.OwnerType == objTypeID)
					condition.Expression.SetValueListItemExpression(CyviRelAPI.MFValueListItemPropertyDef.MFValueListItemPropertyDefOwner, CyviRelAPI.MFParentChildBehavior.MFParentChildBehaviorNone, null);
				else
					condition.Expression.SetTypedValueExpression(CyviRelAPI.MFDataType.MFDatatypeLookup, objTypeID, CyviRelAPI.MFParentChildBehavior.MFParentChildBehaviorNone, null);
				condition.ConditionType = CyviRelAPI.MFConditionType.MFConditionTypeEqual;
				// All parsed IDs go in one multi-select lookup value, so a single condition covers
				// them.
				condition.TypedValue.SetValue(CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup, objIDs.ToArray());
				conditions.Add(-1, condition);
			}

			if (!String.IsNullOrEmpty(filteringStr))
			{
				condition.Expression.SetValueListItemExpression(CyviRelAPI.MFValueListItemPropertyDef.MFValueListItemPropertyDefName, CyviRelAPI.MFParentChildBehavior.MFParentChildBehaviorNone, null);
				// The text returned by GetFilteringType, not the raw query value, becomes the
				// compared text, and the call also supplies the condition type.
				filteringStr = GetFilteringType(filteringStr, out conditionType);
				condition.ConditionType = conditionType;
				condition.TypedValue.SetValue(CyviRelAPI.MFDataType.MFDatatypeText, filteringStr);
				conditions.Add(-1, condition);
			}

			// Whenever any filter is present, a Deleted equals false condition is appended.
			condition.Expression.SetValueListItemExpression(CyviRelAPI.MFValueListItemPropertyDef.MFValueListItemPropertyDefDeleted, CyviRelAPI.MFParentChildBehavior.MFParentChildBehaviorNone, null);
			condition.ConditionType = CyviRelAPI.MFConditionType.MFConditionTypeEqual;
			condition.TypedValue.SetValue(CyviRelAPI.MFDataType.MFDatatypeBoolean, false);
			conditions.Add(-1, condition);

			return conditions;
		}

		[RestMethod("/valuelists/(id)/items")]
		[RestMethod("/valuelists/(id)/itemsws")]
		public Results<ValueListItem> GetValueListItems(string idParam)
		{
			int listID = 0;
			if (!Int32.TryParse(idParam, out listID))
				throw new ArgumentException();

			string limitStr = HttpContext.Request["limit"];
			bool refresh = HttpContext.Request["refresh"] == "true" ? true : false;
			// The limit defaults to 5000, and a non-numeric value falls back to it. A limit of 0
			// or below is decremented past zero and never equals 0, so no cap applies.
			int limit = 5000;
			if (!string.IsNullOrEmpty(limitStr))
			{
				if (!Int32.TryParse(limitStr, out limit))
					limit = 5000;
			}

			bool moreResults = false;
			CyviRelAPI.SearchConditions filter = GetSearchConditions(listID);
			IEnumerator results = null;
			// Only the filtered search reports MoreResults. The unfiltered path always returns
			// false.
			if (filter != null && filter.Count > 0)
			{
				// refresh=true requests a full external refresh. Any other value requests none.
				CyviRelAPI.ValueListItemSearchResults searchResults = LogicContext.Vault.ValueListItemOperations.SearchForValueListItemsEx(
					listID,
					filter,
					refresh,
					refresh ? CyviRelAPI.MFExternalDBRefreshType.MFExtDBRefreshTypeFull : CyviRelAPI.MFExternalDBRefreshType.MFExtDBRefreshTypeNone,
					true
					);
				moreResults = searchResults.MoreResults;
				results = searchResults.GetEnumerator();
			}
			else
			{
				CyviRelAPI.ValueListItems items = LogicContext.Vault.ValueListItemOperations.GetValueListItemsEx(listID, refresh, refresh ? CyviRelAPI.MFExternalDBRefreshType.MFExtDBRefreshTypeFull : CyviRelAPI.MFExternalDBRefreshType.MFExtDBRefreshTypeNone, true);
				results = items.GetEnumerator();
			}

			string selected = HttpContext.Request["selected"];
			// -1 means no selected item. A non-numeric selected value leaves 0, because TryParse
			// writes 0 when it fails, and item ID 0 is then looked up.
			int selectedID = -1;
			if (!String.IsNullOrEmpty(selected))
				Int32.TryParse(selected, out selectedID);

			List<ValueListItem> items2 = new List<ValueListItem>();
			while (results.MoveNext())
			{
				CyviRelAPI.ValueListItem i = (CyviRelAPI.ValueListItem)results.Current;
				// If the selected item is in the fetched page, the marker is cleared so it is not
				// fetched again.
				if (i.ID == selectedID)
					selectedID = -1;
				items2.Add(new ValueListItem(i, LogicContext.Vault));
				limit--;

				// Stops after limit items. For example, with limit 3 the loop ends after the third
				// item.
				if (limit == 0)
					break;
			}

			// A selected item outside the fetched page is looked up by ID and appended, so the
			// result can hold limit plus one items.
			if (selectedID != -1)
			{
				CyviRelAPI.SearchConditions selectedFilter = new CyviRelAPI.SearchConditionsClass();
				CyviRelAPI.SearchCondition condition = new CyviRelAPI.SearchConditionClass();
				condition.ConditionType = CyviRelAPI.MFConditionType.MFConditionTypeEqual;
				condition.Expression.SetValueListItemExpression(CyviRelAPI.MFValueListItemPropertyDef.MFValueListItemPropertyDefID, CyviRelAPI.MFParentChildBehavior.MFParentChildBehaviorNone, null);
				condition.TypedValue.SetValue(CyviRelAPI.MFDataType.MFDatatypeLookup, selectedID);
				selectedFilter.Add(-1, condition);
				CyviRelAPI.ValueListItemSearchResults selectedResults = LogicContext.Vault.ValueListItemOperations.SearchForValueListItems( listID, selectedFilter, false, CyviRelAPI.MFExternalDBRefreshType.MFExtDBRefreshTypeNone);
				if (selectedResults.Count > 0)
					items2.Add(new ValueListItem(selectedResults[1], LogicContext.Vault));
			}

			// Sorts ascending by name, which places the appended selected item among the others.
			// Hierarchical lists are also regrouped under parents.
			items2 = SortValueListItems(items2, listID, false, false);

			return new Results<ValueListItem>(items2, moreResults);
		}

	  
		[RestMethod("/valuelists/(id)/items", Method = "POST")]
		public ValueListItem AddValueListItem(string idParam, CyviRel.Web.Service.Structs.ValueListItem item)
		{
			// The list ID from the URL overrides any ValueListID sent in the body.
			item.ValueListID = Parser.ParseInteger(idParam, "idParam");
			var force = false;
			CyviRelAPI.ValueListItem response = LogicContext.Vault.ValueListItemOperations.AddValueListItem(item.ValueListID, item.ToMFType(), force);
			return new ValueListItem(response, LogicContext.Vault);
		}

		[RestMethod("/valuelists/(id)/items/(objectid)", Method = "GET")]
		public ValueListItem GetValueListItem(string listID, string itemID)
		{
			// Convert.ToInt32 throws FormatException for non-numeric IDs, unlike the
			// ArgumentException used by other routes, and converts a null string to 0.
			CyviRelAPI.ValueListItem itemObj = LogicContext.Vault.ValueListItemOperations.GetValueListItemByID(Convert.ToInt32(listID), Convert.ToInt32(itemID));
			return new ValueListItem(itemObj, LogicContext.Vault);
		}

		[RestMethod("/valuelists/(id)/items/(objectid)/title", Method = "GET")]
		public PrimitiveType<string> GetValueListItemTitle(string listID, string itemID)
		{
			// Reuses the item lookup and returns only the item's Name.
			return GetValueListItem(listID, itemID).Name;
		}

        [RestMethod("/valuelists/(id)/items/(objectid)/title", Method = "PUT")]
		public ValueListItem RenameValueListItem(string listID, string itemID, string renameValue)
		{
            // The item is loaded, renamed and saved, and the local object with its new name is
            // returned.
            CyviRelAPI.ValueListItem itemObj = LogicContext.Vault.ValueListItemOperations.GetValueListItemByID(Convert.ToInt32(listID), Convert.ToInt32(itemID));
            itemObj.Name = renameValue;
            LogicContext.Vault.ValueListItemOperations.UpdateValueListItem(itemObj);
            return new ValueListItem(itemObj, LogicContext.Vault);
		}

		[RestMethod("/valuelists/(id)/items/(objectid)", Method = "DELETE")]
		public string DeleteValueListItem(string listID, string itemID)
		{
            // The item is read before removal so that its Name can be returned after it is
            // removed.
            CyviRelAPI.ValueListItem itemObj = LogicContext.Vault.ValueListItemOperations.GetValueListItemByID(Convert.ToInt32(listID), Convert.ToInt32(itemID));
			LogicContext.Vault.ValueListItemOperations.RemoveValueListItem(Convert.ToInt32(listID), Convert.ToInt32(itemID));
			return itemObj.Name;
		}
	}
}
