/*
 * Wraps one value of type T in a serializable object, with implicit conversions both ways so T and
 * the wrapper can be used interchangeably.
 */
using System;
using System.Xml.Serialization;
using CyviRelAPI;


namespace CyviRel.Web.Service.Structs
{
	#region ValueField
	[Serializable()]
	public class PrimitiveType<T>
	{
		public T Value;

		public PrimitiveType(T value)
		{
			this.Value = value;
		}

		public PrimitiveType()
		{
		}

		/// <summary>
		/// Converting a null wrapper throws NullReferenceException, because Value is read directly.
		/// </summary>
		public static implicit operator T(PrimitiveType<T> value)
		{
			return value.Value;
		}
		public static implicit operator PrimitiveType<T>(T value)
		{
			return new PrimitiveType<T>(value);
		}
	}
	#endregion
}
