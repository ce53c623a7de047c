/*
 * Holds one page of items and a flag for whether more exist; SortByProperty reorders ObjectVersion
 * items by a property fetched from the vault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MivaLia;
using CyviRelAPI;
using PRIVITOR.Comparers;

namespace CyviRel.Web.Service.Structs
{
	public class Results<TType>
	{
		public TType[] Items;
		public bool MoreResults;

		public Results(IEnumerable<TType> items, bool moreResults)
		{
			Items = items.ToArray();
			MoreResults = moreResults;
		}

		public void SortByProperty(int sortBy, LogicContext logicContext)
		{
			// Only a TType equal to or derived from ObjectVersion passes; any other type throws
			// before any vault call.
			if(typeof(ObjectVersion).IsAssignableFrom(typeof(TType)) == false)
			{
				throw new InvalidOperationException("Sorting can only be done for ObjectVersion results");
			}

			IEnumerable<ObjVer> objVers = Items.Cast<ObjectVersion>().Select(ov => ov.ObjVer );

			ObjVers mfObjVers = new ObjVersClass();

			foreach(ObjVer objVer in objVers)
			{
				mfObjVers.Add(-1, objVer.toMFType());
			}

			PropertyValuesOfMultipleObjects properties = logicContext.Vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjects(mfObjVers);
			// The fetched collection is indexed from 1, so item i pairs with properties[i + 1].
			IEnumerable<Tuple<ObjectVersion, PropertyValues>> objectVersionsAndPropertyValues =
				Items.Select((t, i) => new Tuple<ObjectVersion, PropertyValues>((ObjectVersion)(object)t, properties[i + 1]));

			// OrderBy is stable, so items whose values compare equal keep their prior order.
			objectVersionsAndPropertyValues = objectVersionsAndPropertyValues.OrderBy(t => t.Item2, new PropertyValuesComparer(sortBy));

			Items = objectVersionsAndPropertyValues.Select(t => t.Item1).Cast<TType>().ToArray();
		}
	}
}
