/*
 * Base for the related-object rules: it holds the fields every rule shares and the parser that
 * turns comma-separated registry strings into integer lists.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace MivaLia.RelatedObjectsRules
{
	public class RelatedObjectsRule
	{
		string ruleName;
		int enabled;
		object canShow;
		List<int> viewList;

		public string RuleName
		{
			get { return ruleName; }
			set { ruleName = value; }
		}

		public int Enabled
		{
			get { return enabled; }
			set { enabled = value; }
		}

		public object CanShow
		{
			get { return canShow; }
			set { canShow = value; }
		}

		public List<int> ViewList
		{
			get { return viewList; }
			set { viewList = value; }
		}

		/// <summary>
		/// Splits on commas and keeps only the entries int.TryParse accepts, so "1, 5,x,,7" yields
		/// [1, 5, 7] and an empty string yields an empty list.
		/// </summary>
		protected List<int> ReadNumbersFromRegistry(string valueString)
		{
			List<int> list = new List<int>();

			foreach (string str in valueString.Split(','))
			{
				int i = 0;
				bool b = int.TryParse(str, out i);
				if (b) list.Add(i);
			}

			return list;
		}


		public virtual void ReadFromRegistry(RegistryKey key)
		{
			if (key.GetValue("View") != null)
			{
				ViewList = ReadNumbersFromRegistry(key.GetValue("View").ToString());
			}
		}
	}
}
