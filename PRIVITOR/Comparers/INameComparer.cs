/*
 * Orders objects that implement IName by comparing their Name values with the string's own
 * CompareTo.
 */
using System;
using System.Collections.Generic;
using System.Web;
using CyviRel.Web.Service.Structs;

namespace PRIVITOR.Comparers
{

		public class INameComparer<TObj> : IComparer<TObj> where TObj : IName
	{
			public int Compare(TObj a, TObj b)
			{
				return a.Name.CompareTo(b.Name);
			}
		}
}
