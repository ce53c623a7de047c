/*
 * Serves a script rather than a page. Literal text and Newtonsoft JSON go through the same
 * response TextWriter, so the serialized table sits between 'MFNamespace(...,' and ');'.
 */
using System.Web;
using CyviRel.Web.Service;
using Newtonsoft.Json;
using System.Web.Services;

namespace NORRARIA.js
{
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [WebService(Namespace = "http://vendor.example/")]
    public class I18nJs : System.Web.IHttpHandler
    {
        /// <summary>
        /// Emits the translation table for the current UI culture as the argument of
        /// MFNamespace('GARTANO.I18n', ...).
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/javascript";
            context.Response.Output.Write("MFNamespace('GARTANO.I18n', ");
            var serializer = new JsonSerializer();
            var writer = new JsonTextWriter(context.Response.Output);
            writer.Formatting = Formatting.Indented;
            // Whatever I18n.GetTranslations returns for this request decides the content, and
            // TranslatedResources is written with the writer's indented formatting.
            serializer.Serialize(writer, I18n.GetTranslations().TranslatedResources);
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
