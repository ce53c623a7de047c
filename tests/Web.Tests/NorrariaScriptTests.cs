/*
 * Runs the script handlers directly against an HttpContext made up here, with no site domain, and
 * reads what they write. Script() checks that the output is one MFNamespace call, strips that
 * wrapper and parses the object inside as JSON. The tests check enumeration names and the
 * translations chosen by the thread's UI culture.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web;
using NORRARIA.js;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    public class NorrariaScriptTests
    {
        /// <summary>
        /// Runs a script handler and returns the object it passes to MFNamespace under the given name.
        /// </summary>
        private static JObject Script(IHttpHandler handler, string name)
        {
            var output = new StringWriter();
            // The handler writes its script into output through a response made up for this call.
            handler.ProcessRequest(new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(output)));
            string text = output.ToString();
            string prefix = "MFNamespace('" + name + "', ";
            Assert.StartsWith(prefix, text);
            Assert.EndsWith(");", text);
            // From "MFNamespace('N', {…});" this keeps "{…}": the prefix is cut from the front and
            // the two characters ");" from the end.
            return JObject.Parse(text.Substring(prefix.Length, text.Length - prefix.Length - 2));
        }

        [Fact]
        public void EnumerationsAreWrittenByNameWithoutTheirPrefix()
        {
            JObject enums = Script(new EnumerationsJs(), "GARTANO.Enumerations");
            // Enumeration values are keyed by their name with the type's prefix dropped, as "Text"
            // for MFDatatypeText.
            Assert.Equal((int)CyviRelAPI.MFDataType.MFDatatypeText, (int)enums["MFDataType"]["Text"]);
            Assert.Equal((int)CyviRelAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, (int)enums["MFBuiltInPropertyDef"]["Class"]);
            Assert.Equal(-3, (int)Script(new NullsJs(), "GARTANO.Nulls")["MFValueNull"]);
        }

        [Fact]
        public void TranslationsFollowTheUICulture()
        {
            // The culture is kept so the finally block can put it back for the other tests on this
            // thread.
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                Assert.Equal("Anmeldung fehlgeschlagen.", (string)Script(new I18nJs(), "GARTANO.I18n")["Login_LoginFailed"]);
                // For sv-SE the page gets the English text, as the assertion expects.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("sv-SE");
                Assert.Equal("Login failed.", (string)Script(new I18nJs(), "GARTANO.I18n")["Login_LoginFailed"]);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }
    }
}
