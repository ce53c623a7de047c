/*
 * Holds one value from a fixed set of types, together with the type it was given as. Each generic
 * constructor records its own type parameter, so Union<string, int> built from 5 reports
 * typeof(int). Only the two-type form offers implicit conversions.
 */
using System;

namespace CyviRel.Web.Service.Structs
{
	#region Unio 
	public abstract class Union
	{
		public Object Value
		{
			get;
			protected set;
		}

		public Type ValueType
		{
			get;
			protected set;
		}

		protected void SetValue(Object value, Type valueType)
		{
			Value = value;
			ValueType = valueType;
		}
	}

	public class Union<T1, T2> : Union
	{
		public Union(T1 value)
		{
			SetValue(value, typeof(T1));
		}
		public Union(T2 value)
		{
			SetValue(value, typeof(T2));
		}

		public static implicit operator Union<T1, T2>(T1 value)
		{
			return new Union<T1, T2>(value);
		}

		public static implicit operator Union<T1, T2>(T2 value)
		{
			return new Union<T1, T2>(value);
		}
	}

	public class Union<T1, T2, T3> : Union
	{
		public Union(T1 value)
		{
			SetValue(value, typeof(T1));
		}
		public Union(T2 value)
		{
			SetValue(value, typeof(T2));
		}
		public Union(T3 value)
		{
			SetValue(value, typeof(T3));
		}
	}
    #endregion
}
