/*
 * Serves a script that passes the GetStruct object, serialized as indented JSON, to
 * MFNamespace('GARTANO.Nulls', ...). Literal text and JSON go through the same response
 * TextWriter.
 */
using System.Web;
using CyviRelAPI;
using Newtonsoft.Json;
using PRIVITOR.Utils;

namespace NORRARIA.js
{
    public class NullsJs : System.Web.IHttpHandler
    {
        /// <summary>
        /// The marker -3 is published to scripts as GARTANO.Nulls.MFValueNull.
        /// </summary>
        public object GetStruct()
        {
            return new { MFValueNull = -3 };
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/javascript";
            context.Response.Output.Write("MFNamespace('GARTANO.Nulls', ");
            var serializer = new JsonSerializer();
            var writer = new JsonTextWriter(context.Response.Output);
            writer.Formatting = Formatting.Indented;
            // The anonymous type's property name becomes the JSON key, so renaming MFValueNull
            // changes the name scripts see.
            serializer.Serialize(writer, this.GetStruct());
            context.Response.Output.Write(");");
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
