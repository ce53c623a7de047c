/*
 * Converts lookups between CyviRelAPI and this plain form in both directions, for single items and
 * for whole collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ComponentModel;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	public class Lookup
	{
		public int Item;
		public int? Version;
		[DefaultValue(false)]
		public bool Deleted;
		public string DisplayValue;
		[DefaultValue(false)]
		public bool Hidden;
		public Lookup(CyviRelAPI.Lookup lookup)
		{
			Item = lookup.Item;
			// The display value is taken from GetFormattedDisplayValue with all three flags true
			// rather than read from a raw display value field.
			DisplayValue = lookup.GetFormattedDisplayValue(true, true, true);
			Hidden = lookup.Hidden;
			Version = lookup.Version;
			Deleted = lookup.Deleted;
		}
		public Lookup()
		{
		}
		/// <summary>
		/// A null collection yields an empty array, not null; the list is presized to the API
		/// collection's Count.
		/// </summary>
		public static Lookup[] ParseCollection(CyviRelAPI.Lookups lookups)
		{
			List<Lookup> lookupList;
			if(lookups != null)
			{
				lookupList = new List<Lookup>(lookups.Count);
				foreach(CyviRelAPI.Lookup lookup in lookups)
				{
					lookupList.Add(new Lookup(lookup));
				}
			}
			else
			{
				lookupList = new List<Lookup>();
			}
			return lookupList.ToArray();
		}
		/// <summary>
		/// Unlike the other overload, a null input gives null here instead of an empty collection.
		/// </summary>
		public static CyviRelAPI.Lookups ParseCollection(Lookup[] lookups)
		{
			if(lookups == null) return null;
			CyviRelAPI.Lookups lookupList = new CyviRelAPI.Lookups();
			foreach (Lookup lookup in lookups)
			{
				lookupList.Add(-1, lookup.ToMFType());
			}
			return lookupList;
		}
		/// <summary>
		/// Only Item, DisplayValue and Version are copied, so Deleted and Hidden are not carried
		/// back into the API lookup.
		/// </summary>
		public CyviRelAPI.Lookup ToMFType()
		{
			CyviRelAPI.Lookup lk = new CyviRelAPI.Lookup();
			lk.Item = this.Item;
			lk.DisplayValue = this.DisplayValue;
			// A missing version becomes -1; for example Version 3 gives 3, and null gives -1.
			lk.Version = this.Version.HasValue ? this.Version.GetValueOrDefault() : -1;
			return lk;
		}
	}
}
