using System;
using System.Collections.Generic;

namespace CyviRel.Web.Service.Structs
{
	public class ObjectTemplateSelectorItem
	{
		/// <summary>
		/// The type of the item.
		/// </summary>
		public ObjectTemplateSelectorItemType Type;

		/// <summary>
		/// The identifier of the template object (or 0 if <see cref="Type"/> is other than <see cref="ObjectTemplateSelectorItemType.ObjectTemplate"/>).
		/// </summary>
		public int ObjectID;

		/// <summary>
		/// The identifier of the template object class (or 0 if <see cref="Type"/> is other than <see cref="ObjectTemplateSelectorItemType.ObjectTemplate"/>).
		/// </summary>
		public int ClassID;

		/// <summary>
		/// The file extension if items is an object type or blank file, otherwise <code>null</code>.
		/// </summary>
		public string FileExtension;

		/// <summary>
		/// The file icon if items is an object type or blank file, otherwise <code>null</code>.
		/// </summary>
		public string FileIcon;

		/// <summary>
		/// The file name if type is <see cref="ObjectTemplateSelectorItemType.BlankFile"/>, otherwise null.
		/// </summary>
		public string FileName;

		/// <summary>
		/// The title for the item.
		/// </summary>
		public string Title;

		/// <summary>
		/// Contains the classes for which this would be the default selection
		/// </summary>
		public List<int> DefaultForClasses = new List<int>();

		/// <summary>
		/// If the serialized string is invalid, returns <c>null</c> instead of throwing
		/// </summary>
		/// <param name="serialized"></param>
		/// <returns></returns>
		public static ObjectTemplateSelectorItem TryParse(string serialized)
		{
			// Any exception, including a null input, gives null.
			try
			{
				return Parse(serialized);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Throws an exception if syntax is wrong.
		/// </summary>
		/// <param name="serialized"></param>
		/// <returns></returns>
		public static ObjectTemplateSelectorItem Parse(string serialized)
		{
			// Format is "Type", "BlankFile:name" or "ObjectTemplate:objectId:classId", for example
			// "ObjectTemplate:12:3".
			string[] parts = serialized.Split(':');
			// Parse is case-sensitive; missing parts or non-numbers throw.
			var type = (ObjectTemplateSelectorItemType) Enum.Parse(typeof(ObjectTemplateSelectorItemType), parts[0]);

			// Where applicable, add the type-specific details.
			if (type == ObjectTemplateSelectorItemType.ObjectTemplate)
			{
				int objectId = int.Parse(parts[1]);
				int classId = int.Parse(parts[2]);
				return new ObjectTemplateSelectorItem
				{
					Type = type,
					ObjectID = objectId,
					ClassID = classId
				};

			}
			else if (type == ObjectTemplateSelectorItemType.BlankFile)
			{
				// A file name containing ':' is cut at the first colon, so it does not round-trip
				// through Serialize.
				return new ObjectTemplateSelectorItem
				{
					Type = type,
					FileName = parts[1]
				};
			}
			else
			{
				return new ObjectTemplateSelectorItem
				{
					Type = type
				};
			}
		}
		/// <summary>
		/// Inverse of Parse; extension, icon, title and default classes are not included.
		/// </summary>
		public string Serialize()
		{
			var serializedType = Enum.GetName(typeof(ObjectTemplateSelectorItemType), this.Type);
			if (this.Type == ObjectTemplateSelectorItemType.ObjectTemplate)
			{
				return serializedType + ":" + this.ObjectID + ":" + this.ClassID;
			}
			else if (this.Type == ObjectTemplateSelectorItemType.BlankFile)
			{
				return serializedType + ":" + this.FileName;
			}
			else
			{
				return serializedType;
			}
		}
	}
}
