using System.Text.RegularExpressions;
using PRIVITOR;
using Xunit;

namespace Web.Tests
{
    public class RoutingTests
    {
        private static Match Match(string template, string path)
        {
            return Regex.Match(path, RestHandlerFactory.CompileTemplate(template), RegexOptions.IgnoreCase);
        }

        [Fact]
        public void TypedSegmentsCaptureInOrder()
        {
            var m = Match("/objects/(int:TypeID)/(id:ID)/(latest)/files;name/(:fileName)", "/objects/0/e12/latest/files;name/a b.txt");
            Assert.True(m.Success);
            Assert.Equal(new[] { "0", "e12", "latest", "a b.txt" }, new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value });
            Assert.False(Match("/objects/(int:TypeID)", "/objects/x").Success);
        }

        [Fact]
        public void MacrosAcceptWhatIDParserReads()
        {
            const string template = "/objects/(type)/(objectid)/(version)/files/(file)";
            Assert.True(Match(template, "/objects/guid/{6A5D9B51-1C1A-4D88-9C43-1E5B3E1C3F00}/latest/files/12").Success);
            Assert.True(Match(template, "/objects/0/e42/-1/files/6A5D9B51-1C1A-4D88-9C43-1E5B3E1C3F00").Success);
            Assert.False(Match(template, "/objects/0/12/3/files/content").Success);
            // "/(version)" may be left out; then its capture is empty.
            var m = Match("/objects/(type)/(objectid)/(version)/properties", "/objects/0/12/properties");
            Assert.True(m.Success);
            Assert.Equal("", m.Groups[3].Value);
        }

        [Fact]
        public void TailsSpanSegments()
        {
            Assert.Equal("V12/L5", Match("/views/(path)/items", "/views/V12/L5/items").Groups[1].Value);
            Assert.Equal("a/b;c", Match("/objects/properties;(*objects)", "/objects/properties;a/b;c").Groups[1].Value);
        }
    
        [Fact]
        public void UnknownPathIs404AndUnknownVerbIs405()
        {
            var session = new Rest.Session();
            var missing = Rest.Call("GET", "/no/such/route", null, session);
            Assert.True(404 == missing.Status, missing.Body);
            Assert.Contains("NotFoundException", missing.Body);
            Assert.Equal(405, Rest.Call("POST", "/session/vaults", null, session).Status);
        }
    }
}
