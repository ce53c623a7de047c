/*
 * Checks how the service answers requests it cannot route: an unknown path gives 404 and names
 * NotFoundException, and a known path with an unsupported verb gives 405.
 */
using Xunit;

namespace Web.Tests
{
    public class RoutingTests
    {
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
