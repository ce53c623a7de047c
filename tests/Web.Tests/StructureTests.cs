/*
 * Tests the structure and value-list routes with requests that each log in through X-Username,
 * X-Password and X-Vault headers, without a kept session. Reads check the names and order of
 * object types, classes, properties, named ACLs, workflows and value-list items. Writes create an
 * object or a value-list item of their own and then check the change. Saving the configuration
 * needs a web session, so that test first logs the administrator in with PUT /session and PUT
 * /session/vault, then reads the result through header calls.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// StructureHandler's and ValueListHandler's routes: vault structure, workflows, permissions,
    /// value lists and the client configuration. Tests that change data change only their own.
    /// </summary>
    public class StructureTests
    {
        private const string SampleVault = "{476D03A0-E2A0-4441-AE3B-18D992AE4BE4}";

        /// <summary>
        /// Runs a request as the user, who logs in with the request's own credential headers.
        /// </summary>
        private static Rest.Response Call(string user, string verb, string path, string body = null)
        {
            // The password is the user name itself, and X-Vault picks the sample vault. Rest.Call
            // gets no session, so each call rests on these headers alone.
            var credentials = new Dictionary<string, string> { { "X-Username", user }, { "X-Password", user }, { "X-Vault", SampleVault } };
            return Rest.Call(verb, path, body, null, credentials);
        }

        private static JToken Get(string user, string path)
        {
            var r = Call(user, "GET", path);
            // A reply other than 200 fails the test here, before its body is parsed.
            Assert.Equal(200, r.Status);
            return JToken.Parse(r.Body);
        }

        private static string[] Names(JToken list)
        {
            // Reads each element's Name. An element without one gives null rather than throwing.
            return list.Select(t => (string)t["Name"]).ToArray();
        }

        [Fact]
        public void ObjectTypesAndClassesInTheirGroups()
        {
            // The array is compared in the order the service returns it, so order is part of the
            // check.
            Assert.Equal(new[] { "Document", "Assignment", "Customer" }, Names(Get("alice", "/structure/objecttypes")));

            // With byGroup=true the reply is a list of groups, each with a Name and its Classes;
            // the first group holds classes of object type 0.
            var groups = Get("alice", "/structure/objecttypes/0/classes?byGroup=true");
            Assert.Equal("Documents", (string)groups[0]["Name"]);
            Assert.Equal(new[] { "Document", "Contract" }, Names(groups[0]["Classes"]));
            Assert.Equal("Contract", (string)Get("alice", "/structure/classes/1")["Name"]);
        }

        [Fact]
        public void UnknownClassIsNotFound()
        {
            Assert.Equal(404, Call("alice", "GET", "/structure/classes/9999").Status);
        }

        [Fact]
        public void PropertyDefinitionsByFilterAndAllForAnEmptyOne()
        {
            // filter=cre keeps only two properties. filter= with no text returns the same list as
            // no filter at all, and the same holds for the classes route.
            Assert.Equal(new[] { "Created", "Created by" }, Names(Get("alice", "/structure/properties?filter=cre")));
            Assert.Equal(Names(Get("alice", "/structure/properties")), Names(Get("alice", "/structure/properties?filter=")));
            Assert.Contains("Contract", Names(Get("alice", "/structure/objecttypes/0/classes?filter=")));
        }

        [Fact]
        public void NamedACLs()
        {
            Assert.Equal(new[] { "Full control for all internal users", "Editors edit, others read", "Only Alice" },
                Names(Get("alice", "/structure/namedaclsws")));
        }

        [Fact]
        public void ValueListsAndTheirItemsByFilter()
        {
            Assert.Contains("Country", Names(Get("alice", "/valuelists")));
            Assert.Equal(new[] { "Finland" }, Names(Get("alice", "/valuelists/102/items?filter=fin")["Items"]));
        }

        [Fact]
        public void WorkflowsWithTheirStatesAndTransitions()
        {
            Assert.Equal(new[] { "Document approval" }, Names(Get("alice", "/structure/workflows")));
            Assert.Equal(new[] { "Draft", "Waiting for approval", "Approved" }, Names(Get("alice", "/structure/workflows/101/states")));
            // With currentstate=101 the list leaves out Approved and keeps the other two states in
            // order.
            Assert.Equal(new[] { "Draft", "Waiting for approval" }, Names(Get("alice", "/structure/workflows/101/states?currentstate=101")));
        }

        [Fact]
        public void SettingAnObjectsACLChangesItsPermissions()
        {
            // Creates an object of type 0 with property 100 set as a lookup to item 0 and property
            // 0 set to "Permissions".
            string body = "{\"PropertyValues\":[{\"PropertyDef\":100,\"TypedValue\":{\"DataType\":9,\"Lookup\":{\"Item\":0}}},"
                + "{\"PropertyDef\":0,\"TypedValue\":{\"DataType\":1,\"Value\":\"Permissions\"}}]}";
            // The new object's ID is read from ObjVer.ID in the reply and used to build its path.
            string obj = "/objects/0/" + (int)JObject.Parse(Call("alice", "POST", "/objects/0", body).Body)["ObjVer"]["ID"];
            Assert.Equal("Full control for all internal users", (string)Get("alice", obj + "/latest/nacl")["Name"]);
            Assert.True((bool)Get("alice", obj + "/latest/effectivePermissions")["Edit"]);

            // Alice keeps reading and changing permissions, and is denied editing.
            string acl = "{\"Name\":\"Custom\",\"AccessControlList\":{\"CustomComponent\":{\"AccessControlEntries\":[{\"UserOrGroupID\":2,"
                + "\"ReadPermission\":1,\"EditPermission\":2,\"ChangePermissionsPermission\":1}]}}}";
            // The ACL has one entry, for UserOrGroupID 2, with the permission values shown. After
            // it is set, Read stays true and Edit disappears from the effective permissions.
            Assert.Equal(200, Call("alice", "PUT", obj + "/1/false/nacl", acl).Status);
            var permissions = Get("alice", obj + "/latest/effectivePermissions");
            Assert.True((bool)permissions["Read"]);
            // A denied edit shows up as a missing Edit key, not as false.
            Assert.Null(permissions["Edit"]);
        }

        [Fact]
        public void HierarchicalListHasEachItemUnderItsParentInNameOrder()
        {
            // Reads a second vault, chosen by its own X-Vault GUID, with the same credentials.
            var archive = new Dictionary<string, string> { { "X-Username", "alice" }, { "X-Password", "alice" }, { "X-Vault", "{8A169B37-BF13-4E36-B2E5-8FEC4560F07D}" } };
            var tree = new[] { "Europe", "Western Europe", "Benelux", "Netherlands", "France" };

            // Both routes return the items flattened, each parent followed by its children, with
            // siblings in name order (Benelux before France), and the two must match.
            Assert.Equal(tree, Names(JToken.Parse(Rest.Call("GET", "/valuelists/105/items", null, null, archive).Body)["Items"]));
            Assert.Equal(tree, Names(JToken.Parse(Rest.Call("GET", "/structure/properties/1007/valuelist/items", null, null, archive).Body)));
        }

        [Fact]
        public void AddedItemIsRenamedAndDeleted()
        {
            // The ID in the reply gives the item's path. PUT .../title takes a bare JSON string as
            // its body.
            var added = Call("alice", "POST", "/valuelists/102/items", "{\"Name\":\"Sweden\"}");
            string item = "/valuelists/102/items/" + (int)JObject.Parse(added.Body)["ID"];
            Assert.Equal(200, Call("alice", "PUT", item + "/title", "\"Sverige\"").Status);
            Assert.Equal("Sverige", (string)Get("alice", item + "/title")["Value"]);
            Assert.Equal(200, Call("alice", "DELETE", item).Status);
            // After the delete, the renamed item no longer appears in the list.
            Assert.DoesNotContain("Sverige", Names(Get("alice", "/valuelists/102/items")["Items"]));
        }

        [Fact]
        public void SiteConfigurationHasAutoFillOnByDefault()
        {
            // Configurations are read with PUT, with the key in the body; "_root" selects the
            // site's configuration.
            var root = JToken.Parse(Call("alice", "PUT", "/structure/getconfigurations", "{\"Value\":\"_root\"}").Body);
            // The int? cast gives null when AutoFill.Enabled is absent, which fails the check
            // instead of throwing.
            Assert.Equal(1, (int?)root.SelectToken("AutoFill.Enabled"));
        }

        [Fact]
        public void AdministratorSavesTheConfigurationAndAPlainUserIsRefused()
        {
            // A save writes the session, so the administrator logs in to a web session of their own.
            var admin = new Rest.Session();
            Assert.Equal(200, Rest.Call("PUT", "/session", "{\"Username\":\"admin\",\"Password\":\"admin\"}", admin).Status);
            Assert.Equal(200, Rest.Call("PUT", "/session/vault", "{\"GUID\":\"" + SampleVault + "\"}", admin).Status);
            // The current Navigation block is read first, so the save changes only ShowBreadCrumb.
            var settings = new JObject { { "Guid", SampleVault }, { "SaveValue", "navigation" }, { "Navigation", Get("admin", "/structure/configuration")["Navigation"] } };
            settings["Navigation"]["ShowBreadCrumb"] = false;
            // A user logged in by headers who is not the administrator gets 403 for the same body.
            Assert.Equal(403, Call("alice", "PUT", "/structure/setconfigurations", settings.ToString()).Status);
            Assert.Equal(200, Rest.Call("PUT", "/structure/setconfigurations", settings.ToString(), admin).Status);
            // A saved false reads back as a missing key. The second save puts true back, so the
            // configuration ends as it started.
            Assert.Null(Get("admin", "/structure/configuration")["Navigation"]["ShowBreadCrumb"]);

            settings["Navigation"]["ShowBreadCrumb"] = true;
            Assert.Equal(200, Rest.Call("PUT", "/structure/setconfigurations", settings.ToString(), admin).Status);
            Assert.True((bool)Get("admin", "/structure/configuration")["Navigation"]["ShowBreadCrumb"]);
        }
    }
}
