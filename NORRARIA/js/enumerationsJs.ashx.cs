/*
 * Serves a script calling MFNamespace('GARTANO.Enumerations', {...}). The object holds one entry
 * per listed API enum, and each entry maps that enum's member names to integers. The
 * JsonTextWriter shares the response TextWriter, so WriteEnum's JSON lands between the literal
 * opening text and the closing ');'.
 */
using System;
using System.Web;
using CyviRelAPI;
using Newtonsoft.Json;
using PRIVITOR.Utils;

namespace NORRARIA.js
{
    public class EnumerationsJs : System.Web.IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/javascript";
            context.Response.Output.Write("MFNamespace('GARTANO.Enumerations', ");
            var writer = new JsonTextWriter(context.Response.Output);
            writer.Formatting = Formatting.Indented;
            writer.WriteStartObject();

            // Each call adds one top-level property named after the enum type.
            WriteEnum(writer, typeof(MFDataType));
            WriteEnum(writer, typeof(MFBuiltInPropertyDef));
            WriteEnum(writer, typeof(MFFolderContentItemType));
            WriteEnum(writer, typeof(MFDataFunction));
            WriteEnum(writer, typeof(MFFullTextSearchFlags));
            WriteEnum(writer, typeof(MFBuiltInObjectType));
            WriteEnum(writer, typeof(MFAutomaticValueType));
            WriteEnum(writer, typeof(MFBuiltInView));
            WriteEnum(writer, typeof(MFBuiltInValueList));
            WriteEnum(writer, typeof(MFObjectVersionFlag));
            WriteEnum(writer, typeof(MFPermission));

            writer.WriteEndObject();
            context.Response.Output.Write(");");
        }

        public void WriteEnum(JsonWriter writer, Type enumType)
        {
            var prefix = enumType.Name;
            writer.WritePropertyName(prefix);
            writer.WriteStartObject();

            foreach (object value in Enum.GetValues(enumType))
            {
                // Drops the type-name prefix, so a member MFDataTypeText of MFDataType would be
                // written as Text. A member name shorter than the prefix makes Substring throw.
                var name = Enum.GetName(enumType, value).Substring(prefix.Length);
                writer.WritePropertyName(name);
                // The unboxing cast works only for enums whose underlying type is int.
                writer.WriteValue((int)value);
            }

            writer.WriteEndObject();
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
