/*
 * Serves a JavaScript file that registers one object under 'GARTANO.Enumerations' through an
 * MFNamespace call, holding one nested object per listed enum that maps member names to integer
 * values. ProcessRequest writes the opening of the call, streams the JSON through WriteEnum once
 * per type, and closes the call, all on the same response writer.
 */
using System;
using System.Web;
using System.Configuration;
using Newtonsoft.Json;

namespace GARTANO.js
{
    public class EnumerationsJs : IHttpHandler
    {
        #region IHttpHandler Members

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/javascript";

			context.Response.Output.Write("MFNamespace('GARTANO.Enumerations', ");

			JsonWriter writer = new JsonTextWriter(context.Response.Output);

			// Output is indented unless the Minified setting reads as true; a missing setting
			// converts to false, so it is indented then too.
			if(!Convert.ToBoolean(ConfigurationManager.AppSettings["Minified"]))
				writer.Formatting = Newtonsoft.Json.Formatting.Indented;

			writer.WriteStartObject();

			WriteEnum(writer, typeof(CyviRelAPI.MFDataType));
			WriteEnum(writer, typeof(CyviRelAPI.MFBuiltInPropertyDef));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderContentItemType));
			WriteEnum(writer, typeof(CyviRelAPI.MFDataFunction));
			WriteEnum(writer, typeof(CyviRelAPI.MFFullTextSearchFlags));

			WriteEnum(writer, typeof(CyviRelAPI.MFBuiltInObjectType));
			WriteEnum(writer, typeof(CyviRelAPI.MFAutomaticValueType));
			WriteEnum(writer, typeof(CyviRelAPI.MFBuiltInView));
			WriteEnum(writer, typeof(CyviRelAPI.MFBuiltInValueList));
			WriteEnum(writer, typeof(CyviRelAPI.MFObjectVersionFlag));
			WriteEnum(writer, typeof(CyviRelAPI.MFPermission));
			WriteEnum(writer, typeof(CyviRel.Web.Service.Structs.GroupingInfo));
			WriteEnum(writer, typeof(CyviRelAPI.MFACLMode));
			WriteEnum(writer, typeof(CyviRelAPI.MFPredefinedSearchFilterType));

			WriteEnum(writer, typeof(CyviRelAPI.MFFolderUIStateLocationType));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderListingColumnFlags));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderListingViewMode));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderListingItemGroupingMode));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderColumnId));

			writer.WriteEndObject();

			context.Response.Output.Write(");");
        }

		/// <summary>
		/// Each enum becomes a nested object keyed by its type name, with one property per value
		/// returned by Enum.GetValues.
		/// </summary>
		public void WriteEnum(JsonWriter writer, Type enumType)
		{
			string propertyName = enumType.Name;
			writer.WritePropertyName(propertyName);
			writer.WriteStartObject();
			foreach (var value in Enum.GetValues(enumType))
			{
				// Cuts off as many leading characters as the type name has, so a type Foo with
				// member FooBar yields 'Bar'; this relies on every member name starting with its
				// type name.
				string name = Enum.GetName(enumType, value).Substring(propertyName.Length);
				writer.WritePropertyName(name);
				// The cast unboxes the value as int, which works for enums whose underlying type
				// is int.
				writer.WriteValue((int)value);
			}
			writer.WriteEndObject();
		}

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        #endregion
    }
}
