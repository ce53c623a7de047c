/*
 * Drives ObjectHandler's REST routes through Rest.Call with a signed-in session. Each test signs
 * in, makes a fresh object with POST /objects/0, then reads or changes it through paths under
 * /objects/0/{id}/… and checks status, version numbers and display values. The request bodies are
 * JSON built by string concatenation with the Property helper. Versions are traced from 1 at
 * creation, so each test relies on its own object being untouched by others.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// ObjectHandler's routes. Each test makes its own objects, since the stand-in's data is shared
    /// by all tests of the run.
    /// </summary>
    public class ObjectTests
    {
        /// <summary>
        /// The vault that LogIn selects for the session.
        /// </summary>
        private const string SampleVault = "{476D03A0-E2A0-4441-AE3B-18D992AE4BE4}";

        private static Rest.Session LogIn()
        {
            var session = new Rest.Session();
            // Rest.Call stores the session cookie from this answer; the vault PUT after it sends
            // that cookie, so the order matters.
            Assert.Equal(200, Rest.Call("PUT", "/session", "{\"Username\":\"alice\",\"Password\":\"alice\"}", session).Status);
            Assert.Equal(200, Rest.Call("PUT", "/session/vault", "{\"GUID\":\"" + SampleVault + "\"}", session).Status);
            return session;
        }

        private static string Property(int id, int dataType, string value)
        {
            // Property(0, 1, "\"Value\":\"X\"") gives
            // {"PropertyDef":0,"TypedValue":{"DataType":1,"Value":"X"}}.
            return "{\"PropertyDef\":" + id + ",\"TypedValue\":{\"DataType\":" + dataType + "," + value + "}}";
        }

        /// <summary>
        /// Creates a checked-in object of class classID (Document unless given) and returns its ID.
        /// </summary>
        private static int Create(Rest.Session session, string title, string more = "", int classID = 0)
        {
            // Property 100 looks up the class and property 0 holds the title; more must begin with
            // a comma, and class 1 also gets workflow 101.
            string body = "{\"PropertyValues\":[" + Property(100, 9, "\"Lookup\":{\"Item\":" + classID + "}") + ","
                + Property(0, 1, "\"Value\":\"" + title + "\"") + more + "]" + (classID == 1 ? ",\"Workflow\":101" : "") + "}";
            var r = Rest.Call("POST", "/objects/0", body, session);
            Assert.Equal(200, r.Status);
            // The new object's ID comes from the ObjVer of the answer.
            return (int)JObject.Parse(r.Body)["ObjVer"]["ID"];
        }

        private static JToken Get(Rest.Session session, string path)
        {
            // Checks for 200 before parsing, so a failing route stops the test here.
            var r = Rest.Call("GET", path, null, session);
            Assert.Equal(200, r.Status);
            return JToken.Parse(r.Body);
        }

        private static int Version(string body)
        {
            return (int)JObject.Parse(body)["ObjVer"]["Version"];
        }

        [Fact]
        public void ReadsAnObjectWithPropertiesTitleCommentsAndHistory()
        {
            var session = LogIn();
            // Adds text property 41 beside the title.
            int id = Create(session, "Read me", "," + Property(41, 13, "\"Value\":\"Some words\""));
            // Adding a comment makes version 2, which is why the history reads 2 then 1, newest
            // first.
            Assert.Equal(200, Rest.Call("PUT", "/objects/0/" + id + "/latest/comments", "{\"Value\":\"Looked at\"}", session).Status);

            var o = Get(session, "/objects/0/" + id + "/latest?include=properties,propertiesForDisplay");
            Assert.Equal("Read me", (string)o["Title"]);
            Assert.Contains("Some words", o["Properties"].Select(p => (string)p["TypedValue"]["DisplayValue"]));
            // The display properties include the signed-in user's full name.
            Assert.Contains("Alice Smith", o["PropertiesForDisplay"].Select(p => (string)p["TypedValue"]["DisplayValue"]));
            Assert.Equal("Read me", (string)Get(session, "/objects/0/" + id + "/latest/title"));
            Assert.Contains("Looked at", Get(session, "/objects/0/" + id + "/latest/comments").Select(c => (string)c["Comment"]["TypedValue"]["Value"]));
            Assert.Equal(new[] { 2, 1 }, Get(session, "/objects/0/" + id + "/history").Select(v => (int)v["ObjVer"]["Version"]));
        }

        [Fact]
        public void CreatesAnObjectFromAClassAndPropertyValues()
        {
            var session = LogIn();
            // Lookup property 1001 points at item 2, whose title then shows as the display value.
            int id = Create(session, "Order for Acme", "," + Property(1001, 9, "\"Lookup\":{\"Item\":2}"));

            var properties = Get(session, "/objects/0/" + id + "/latest/properties");
            Assert.Contains("Acme Ltd", properties.Select(p => (string)p["TypedValue"]["DisplayValue"]));
            // A null Value means the object is not checked out, so Create leaves it checked in.
            Assert.Null(Get(session, "/objects/0/" + id + "/latest/checkedout")["Value"]);
        }

        [Fact]
        public void SettingPropertiesAndTitleMakesNewVersions()
        {
            var session = LogIn();
            int id = Create(session, "Draft text");
            // Gets the current properties and adds one, since the PUT sends the whole set.
            var properties = (JArray)Get(session, "/objects/0/" + id + "/latest/properties");
            properties.Add(JToken.Parse(Property(41, 13, "\"Value\":\"Now described\"")));

            var set = Rest.Call("PUT", "/objects/0/" + id + "/latest/properties", properties.ToString(), session);
            Assert.Equal(200, set.Status);
            // Created at version 1, the properties PUT makes 2 and the title PUT then makes 3.
            Assert.Equal(2, Version(set.Body));
            var renamed = Rest.Call("PUT", "/objects/0/" + id + "/latest/title", "{\"Value\":\"Final text\"}", session);
            Assert.Equal(3, Version(renamed.Body));

            var o = Get(session, "/objects/0/" + id + "/latest?include=properties");
            Assert.Equal("Final text", (string)o["Title"]);
            Assert.Contains("Now described", o["Properties"].Select(p => (string)p["TypedValue"]["DisplayValue"]));
        }

        [Fact]
        public void ATimestampSentAsTextIsSaved()
        {
            var session = LogIn();
            int id = Create(session, "Stamped");
            var properties = (JArray)Get(session, "/objects/0/" + id + "/latest/properties");
            // Text that the JSON reader does not take for a date stays a string, as for a date property.
            properties.Single(p => (int?)p["PropertyDef"] == 21)["TypedValue"]["Value"] = "2026-01-05 09:00:00";

            var set = Rest.Call("PUT", "/objects/0/" + id + "/latest/properties", properties.ToString(), session);
            // The answer's body becomes the failure message, so a refusal shows its reason.
            Assert.True(200 == set.Status, set.Body);
        }

        [Fact]
        public void RenamingAnObjectCheckedOutToMeLeavesItCheckedOut()
        {
            var session = LogIn();
            int id = Create(session, "Being edited");
            // Value 2 checks the object out to the signed-in user.
            Rest.Call("PUT", "/objects/0/" + id + "/latest/checkedout", "{\"Value\":2}", session);

            var renamed = Rest.Call("PUT", "/objects/0/" + id + "/latest/title", "{\"Value\":\"Edited\"}", session);
            // While checked out the rename stays in version 2 and leaves the checkout in place.
            Assert.Equal(2, Version(renamed.Body));
            Assert.Equal(2, (int)Get(session, "/objects/0/" + id + "/latest/checkedout")["Value"]);
            Assert.Equal("Edited", (string)Get(session, "/objects/0/" + id + "/latest/title"));
        }

        [Fact]
        public void CheckOutCheckInAndUndoChangeTheCheckOutStatus()
        {
            var session = LogIn();
            int id = Create(session, "Checked out and in");
            string status = "/objects/0/" + id + "/latest/checkedout";

            // Checking out makes version 2 and checking in with Value 0 keeps it.
            Assert.Equal(2, Version(Rest.Call("PUT", status, "{\"Value\":2}", session).Body));
            Assert.Equal(2, (int)Get(session, status)["Value"]);
            Assert.Equal(2, Version(Rest.Call("PUT", status, "{\"Value\":0}", session).Body));
            Assert.Null(Get(session, status)["Value"]);

            Rest.Call("PUT", status, "{\"Value\":2}", session);
            // DELETE on the latest version undoes the second checkout, going back to version 2 and
            // checking the object in.
            var undone = Rest.Call("DELETE", "/objects/0/" + id + "/latest", null, session);
            Assert.Equal(2, Version(undone.Body));
            Assert.Null(Get(session, status)["Value"]);
        }

        [Fact]
        public void DeleteAndUndeleteSetTheDeletedFlag()
        {
            var session = LogIn();
            int id = Create(session, "Soon deleted");
            string deleted = "/objects/0/" + id + "/deleted";

            Assert.Equal(200, Rest.Call("PUT", deleted, "{\"Value\":true}", session).Status);
            Assert.True((bool)Get(session, deleted)["Value"]);
            Assert.Equal(200, Rest.Call("PUT", deleted, "{\"Value\":false}", session).Status);
            // Undeleting leaves the flag's Value null rather than false.
            Assert.Null(Get(session, deleted)["Value"]);
        }

        [Fact]
        public void DeleteWithoutAVersionDeletesTheObject()
        {
            var session = LogIn();
            int id = Create(session, "Deleted by its route");

            // With no version in the path, DELETE marks the whole object deleted.
            Assert.Equal(200, Rest.Call("DELETE", "/objects/0/" + id, null, session).Status);
            Assert.True((bool)Get(session, "/objects/0/" + id + "/deleted")["Value"]);
        }

        [Fact]
        public void NamedACLIsSetOnTheLatestVersion()
        {
            var session = LogIn();
            int id = Create(session, "Only for Alice");
            // Picks the named ACL with ID 3 and posts it back as read.
            var nacl = Get(session, "/structure/namedaclsws").Single(n => (int)n["ID"] == 3);

            Assert.Equal(200, Rest.Call("PUT", "/objects/0/" + id + "/latest/false/nacl", nacl.ToString(), session).Status);
            Assert.Equal("Only Alice", (string)Get(session, "/objects/0/" + id + "/latest/nacl")["Name"]);
        }

        [Fact]
        public void RelationshipsReferencesAndSubobjectsComeWithTheirCounts()
        {
            var session = LogIn();
            int id = Create(session, "Letter to Acme", "," + Property(1001, 9, "\"Lookup\":{\"Item\":2}"));
            string o = "/objects/0/" + id + "/latest";

            // The new object's lookup to item 2 of type 101 is its only outgoing relationship.
            Assert.Equal(new[] { "Acme Ltd" }, Get(session, o + "/relationships?direction=from").Select(v => (string)v["Title"]));
            // The same link seen from the other side lists this object.
            Assert.Contains("Letter to Acme", Get(session, "/objects/101/2/latest/relationships?direction=to").Select(v => (string)v["Title"]));
            // Nothing points at version 1 of the new object.
            Assert.Empty(Get(session, "/objects/0/" + id + "/1/relationships?direction=to"));
            Assert.Equal(1, (int)Get(session, o + "/relationships/count")["Value"]);
            Assert.Equal(new[] { 2 }, Get(session, o + "/references/101").Select(i => (int)i));
            Assert.Equal(1, (int)Get(session, o + "/references/101/count")["Value"]);
            Assert.Empty(Get(session, o + "/subobjects"));
            // Without subobjects the count's Value is null, not 0.
            Assert.Null(Get(session, o + "/subobjects/count")["Value"]);
        }

        [Fact]
        public void WorkflowStateIsReadItsTransitionsListedAndOneTaken()
        {
            var session = LogIn();
            // Class 1 with workflow 101 and the lookup to item 1.
            int id = Create(session, "Contract to approve", "," + Property(1001, 9, "\"Lookup\":{\"Item\":1}"), 1);
            string state = "/objects/0/" + id + "/latest/workflowstate";

            // The object starts in state 101 and may move on to 102.
            Assert.Equal(101, (int)Get(session, state)["StateID"]);
            Assert.Contains(102, Get(session, state + "/transitions").Select(s => (int)s["ID"]));
            // Takes the transition to state 102 with a version comment.
            var taken = Rest.Call("PUT", state, "{\"WorkflowID\":101,\"StateID\":102,\"VersionComment\":\"Please approve\"}", session);
            Assert.Equal(200, taken.Status);
            Assert.Equal("Waiting for approval", (string)Get(session, state)["StateName"]);

            // The state of several objects at once: objects without a workflow have neither workflow nor state.
            var one = JObject.Parse(Rest.Call("POST", "/objects/workflowstates", "[{\"Type\":0,\"ID\":" + id + ",\"Version\":-1}]", session).Body);
            Assert.True((bool)one["HasWorkflow"] && (bool)one["HasState"]);
            // Item 1 of type 0 and item 1 of type 101 have no workflow.
            var none = JObject.Parse(Rest.Call("POST", "/objects/workflowstates", "[{\"Type\":0,\"ID\":1,\"Version\":-1},{\"Type\":101,\"ID\":1,\"Version\":-1}]", session).Body);
            Assert.False((bool)none["HasWorkflow"] || (bool)none["HasState"], none.ToString());
        }

        [Fact]
        public void BadPropertyValueAnswers400()
        {
            var session = LogIn();
            int id = Create(session, "Priced");
            // Text for a number property is refused as a bare value and with a DisplayValue alike.
            foreach (string value in new[] { "\"Value\":\"abc\"", "\"Value\":\"abc\",\"DisplayValue\":\"abc\"" })
            {
                // Property 1003 of data type 3 gets text it cannot hold, so the handler answers
                // 400.
                var r = Rest.Call("PUT", "/objects/0/" + id + "/latest/properties", "[" + Property(1003, 3, value) + "]", session);
                Assert.Equal(400, r.Status);
            }
        }
    }
}
