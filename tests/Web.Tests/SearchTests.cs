/*
 * Tests object search through the REST routes, using ViewTests' Get and Titles helpers and a
 * session from SessionTests.LogIn. Each search runs twice, once for the listing and once for its
 * /count route, and the two must agree. The tests cover quick search by text, property and
 * value-list filters, and quick-search keys written with another operator. They also cover a
 * search kept inside a view and the CSV export of chosen properties of a listing.
 */
using System.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// Searches through /objects and inside views, and the export of a listing (SearchHandler).
    /// </summary>
    public class SearchTests
    {
        /// <summary>
        /// Type, when given, is a path segment such as "/0" that limits the search to one object
        /// type. It goes right after /objects in both requests, so the count searches the same set
        /// and must equal the number of titles returned.
        /// </summary>
        private static string[] Search(string query, Rest.Session session, string type = "")
        {
            var titles = ViewTests.Titles(ViewTests.Get("/objects" + type + query, session));
            Assert.Equal(titles.Length, (int)ViewTests.Get("/objects" + type + "/count" + query, session)["Value"]);
            return titles;
        }

        [Fact]
        public void ObjectsAreFoundByTitleContentPropertyAndValueList()
        {
            var session = SessionTests.LogIn("alice");
            Assert.Contains("Service agreement", Search("?q=agreement", session));
            Assert.Equal(new[] { "Meeting notes" }, Search("?q=kickoff", session));
            // Keys outside the grammar (a cache-busting "_", a property without its ID) are left out.
            Assert.Equal(new[] { "Meeting notes" }, Search("?q=kickoff&_=1&pzz=1", session));
            Assert.Equal(new[] { "Example Corp", "Service agreement" }, Search("?q=example", session).OrderBy(t => t));
            // Adding the property condition p1001=1 narrows the two matches for "example" to one.
            Assert.Equal(new[] { "Service agreement" }, Search("?q=example&p1001=1", session));
            Assert.Equal(new[] { "Example Corp" }, Search("?vl102=1", session));
            // Numeric ids and an external id ("e" and the item's external ID) in one list.
            Assert.Equal(new[] { "Acme Ltd", "Example Corp" }, Search("?vl102=e1,3", session).OrderBy(t => t));
            Assert.Equal(new[] { "Service agreement" }, Search("?q=example", session, "/0"));
        }

        [Fact]
        public void AQuickSearchKeyWithAnotherOperatorIs400()
        {
            var session = SessionTests.LogIn("alice");
            // The keys q and d are accepted only with plain "=". Written as "q^=" or "d>=", they
            // give 400 instead of being left out like unknown keys.
            Assert.Equal(400, Rest.Call("GET", "/objects?q^=agreement", null, session).Status);
            Assert.Equal(400, Rest.Call("GET", "/objects?d>=true", null, session).Status);
        }

        [Fact]
        public void ASearchInsideAViewKeepsToTheView()
        {
            var session = SessionTests.LogIn("alice");
            var found = ViewTests.Titles(ViewTests.Get("/views/V101/objects?q=agreement", session));
            Assert.Contains("Service agreement", found);
            Assert.DoesNotContain("Review the service agreement", found);
            Assert.Equal(found, ViewTests.Titles(ViewTests.Get("/views/V101/searchws?q=agreement", session)));
        }

        [Fact]
        public void AListingIsExportedToAFile()
        {
            var session = SessionTests.LogIn("alice");
            // The form fields carry URL-encoded JSON arrays of property IDs, column names and
            // object versions. The CSV's header row comes from the names and each following row
            // from one object.
            var r = Rest.Call("POST", "/views/exportdatatofile",
                "PropertyDefIds=%5B-1%2C1003%5D&PropertyNames=%5B%22Title%22%2C%22Amount%22%5D&ObjectsDetails=%5B%7B%22Type%22%3A0%2C%22ID%22%3A2%2C%22Version%22%3A1%7D%5D",
                session, new System.Collections.Generic.Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } });
            Assert.True(200 == r.Status, r.Body);
            Assert.Equal("text/csv; charset=utf-8", r.ContentType);
            Assert.Contains("Title,Amount", r.Body);
            Assert.Contains("Service agreement,1250.50", r.Body);
        }
    }
}
