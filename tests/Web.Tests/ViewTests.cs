/*
 * Tests browsing views and the per-user state kept around them, using sessions from
 * SessionTests.LogIn. Get and Titles are shared with SearchTests: Get fails on any reply other
 * than 200 and parses the body, and Titles reads each item's title whether or not it is wrapped in
 * ObjectVersion. Several tests write registry values under DataKey inside Rest.Keep blocks before
 * calling the service that reads them. Listing paths are built from segments: V with a view ID, or
 * L or M with a property folder's serialized value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// Browsing views, saved views, UI state, favorites and recently accessed (ViewHandler and
    /// SearchHandler's view routes) on the stand-in's Sample Vault.
    /// </summary>
    public class ViewTests
    {
        private const string SampleVault = "{476D03A0-E2A0-4441-AE3B-18D992AE4BE4}";
        /// <summary>
        /// Registry key of the sample vault's data; view settings, go-to items, templates and
        /// applications are written below it.
        /// </summary>
        private const string DataKey = @"SOFTWARE\Motive\CyviRel\10.2.3920.101\Server\GARTANO\Data\" + SampleVault;

        internal static JToken Get(string path, Rest.Session session)
        {
            var r = Rest.Call("GET", path, null, session);
            // The body is the failure message, so a wrong status shows the server's error text.
            Assert.True(200 == r.Status, r.Body);
            return JToken.Parse(r.Body);
        }

        internal static string[] Titles(JToken listing)
        {
            // Items of an object listing hold the title under ObjectVersion, while other items
            // hold it directly, so the ?? falls back to the item itself.
            return listing["Items"].Select(i => (string)(i["ObjectVersion"] ?? i)["Title"]).ToArray();
        }

        private static int Count(string path, Rest.Session session)
        {
            return (int)Get(path, session)["Value"];
        }

        [Fact]
        public void ViewsListTheirLevelsAndObjects()
        {
            var session = SessionTests.LogIn("alice");
            var root = Get("/views/items", session);
            // The root lists views 5, 14, 15 and 101 in this order, and its count route agrees.
            Assert.Equal(new[] { 5, 14, 15, 101 }, root["Items"].Select(i => (int)i["View"]["ID"]));
            Assert.Equal(4, Count("/views/items/count", session));

            var byClass = Get("/views/V101/items", session);
            // The listing reports its view settings ID and a level grouped by Class; the
            // levelDefinition route returns the same value.
            Assert.Equal("V101D", (string)byClass["ViewSettingsID"]);
            Assert.Equal("Class", (string)byClass["LevelDefinition"]);
            Assert.Equal("Class", (string)Get("/views/V101/levelDefinition", session)["Value"]);
            Assert.Contains("Contracts by customer", byClass["Items"].Where(i => i["View"] != null).Select(i => (string)i["View"]["Name"]));
            // Items mix subviews, which have View, with property folders. The Contract folder is
            // found by its display value, and ?. skips items without a PropertyFolder.
            var contract = byClass["Items"].Single(i => (string)i["PropertyFolder"]?["DisplayValue"] == "Contract");
            Assert.Equal(byClass["Items"].Count(), Count("/views/V101/items/count", session));
            // The count is the folder's total, whatever limit the listing takes.
            Assert.Equal(byClass["Items"].Count(), Count("/views/V101/items/count?limit=1", session));

            // L plus the folder's serialized value opens that folder. The count at L1 below must
            // equal this listing's size.
            var contracts = Get("/views/V101/L" + (string)contract["PropertyFolder"]["SerializedValue"] + "/items", session);
            Assert.Contains("Service agreement", Titles(contracts));
            Assert.DoesNotContain("Welcome", Titles(contracts));
            Assert.Equal(contracts["Items"].Count(), Count("/views/V101/L1/items/count", session));
            // viewPathInfos lists the levels of the path, and the last one is named after the
            // folder just opened.
            Assert.Equal("Contract", (string)contracts["viewPathInfos"].Last()["ViewName"]);
        }

        [Fact]
        public void APropertyFolderValueWithASlashRoundTrips()
        {
            var session = SessionTests.LogIn("alice");
            var folders = Get("/views/V101/V103/items", session);
            // The serialized value holds a '/', so it has to come back through the path without
            // splitting it.
            string value = (string)folders["Items"].Single(i => (string)i["PropertyFolder"]?["DisplayValue"] == "Support 24/7")["PropertyFolder"]["SerializedValue"];
            // M with the serialized value opens the listing of that folder under V103.
            var listing = Get("/views/V101/V103/M" + value + "/items", session);
            Assert.Equal(new[] { "Service agreement" }, Titles(listing));
            // The listing's path is escaped once more for a URL; the server decodes it once.
            Assert.Equal(new[] { "Service agreement" }, Titles(Get("/views" + Uri.UnescapeDataString((string)listing["Path"]) + "/items", session)));
            // A path may also escape the "/" in a value as "//".
            Assert.Equal(new[] { "Service agreement" }, Titles(Get("/views/V101/V103/MSupport 24//7/items", session)));
        }

        [Fact]
        public void AMissingViewIs404AndAnUnreadablePath400()
        {
            var session = SessionTests.LogIn("alice");
            Assert.Equal(404, Rest.Call("GET", "/views/V999/items", null, session).Status);
            // Q is not a segment letter the path knows, so the path cannot be read and gives 400
            // instead of 404.
            Assert.Equal(400, Rest.Call("GET", "/views/Q5/items", null, session).Status);
        }

        [Fact]
        public void AViewIsSavedUpdatedAndDeleted()
        {
            var session = SessionTests.LogIn("bob");
            // Saving a view takes its search from the query string, and the ID in the reply builds
            // the view's listing path.
            var added = Rest.Call("PUT", "/views?q=agreement", "{\"Name\":\"Agreements of bob\",\"SearchIn\":\"\"}", session);
            Assert.Equal(200, added.Status);
            string path = "/views/V" + (int)JObject.Parse(added.Body)["ID"] + "/items";
            Assert.Contains("Service agreement", Titles(Get(path, session)));

            // The update carries no ID: it names the view in the body by the same Name and gives
            // it the new query.
            Assert.Equal(200, Rest.Call("PUT", "/views/updateview?q=welcome", "{\"Name\":\"Agreements of bob\",\"SearchIn\":\"\"}", session).Status);
            Assert.Equal(new[] { "Welcome" }, Titles(Get(path, session)));

            Assert.Equal(200, Rest.Call("DELETE", "/views/" + (int)JObject.Parse(added.Body)["ID"], null, session).Status);
            // Once deleted, the view's listing gives 404.
            Assert.Equal(404, Rest.Call("GET", path, null, session).Status);
        }

        [Fact]
        public void FolderUIStateIsSavedReadAndReset()
        {
            var session = SessionTests.LogIn("bob");
            const string folder = "{\"Path\":\"V101\"}";
            // UI state is saved for the folder path V101. programuistate then returns the saved
            // width, and the V101 listing carries it as FolderUIState.
            Assert.Equal(200, Rest.Call("PUT", "/views/saveuistate", "{\"FolderInfo\":" + folder + ",\"UIState\":{\"RelativeRightPaneWidth\":40,\"ShowRightPaneBar\":true}}", session).Status);
            var state = JObject.Parse(Rest.Call("PUT", "/views/programuistate", folder, session).Body);
            Assert.Equal(40, (int)state["RelativeRightPaneWidth"]);
            Assert.Equal(40, (int)Get("/views/V101/items", session)["FolderUIState"]["RelativeRightPaneWidth"]);
            // Saved for bob only: the common state is untouched.
            Assert.Null(JObject.Parse(Rest.Call("PUT", "/views/commonuistate", folder, session).Body)["RelativeRightPaneWidth"]);

            // After the reset the saved width is gone, and it stays gone when the state is read
            // again.
            Assert.Null(JObject.Parse(Rest.Call("PUT", "/views/resettoprogramuistate", folder, session).Body)["RelativeRightPaneWidth"]);
            Assert.Null(JObject.Parse(Rest.Call("PUT", "/views/programuistate", folder, session).Body)["RelativeRightPaneWidth"]);

            // The view mode of a view settings ID comes back with the listing (bob is user 3).
            using (Rest.Keep(DataKey + @"\ViewSettings\3\V101D", "ViewMode"))
            {
                // The view mode is sent as a bare number, and the listing's ViewModeInfo returns
                // it.
                Assert.Equal(200, Rest.Call("PUT", "/viewsettings/V101D/viewmode", "2", session).Status);
                Assert.Equal(2, (int)Get("/views/V101/items", session)["ViewModeInfo"]["ViewMode"]);
            }
        }

        [Fact]
        public void FavoritesAreAddedListedAndRemovedAndAccessIsRecent()
        {
            var session = SessionTests.LogIn("bob");
            // A favorite takes an object type and ID, and is then reachable at
            // /favorites/{type}/{id}.
            Assert.Equal(200, Rest.Call("POST", "/favorites", "{\"Type\":0,\"ID\":2}", session).Status);
            Assert.Equal(new[] { "Service agreement" }, Get("/favorites", session).Select(o => (string)o["Title"]));
            Assert.Equal("Service agreement", (string)Get("/favorites/0/2", session)["Title"]);
            Assert.Equal(200, Rest.Call("DELETE", "/favorites/0/2", null, session).Status);
            // Removing the only favorite leaves an empty list.
            Assert.Empty(Get("/favorites", session));

            Assert.Equal(200, Rest.Call("POST", "/recentlyaccessedbyme", "{\"Type\":0,\"ID\":1}", session).Status);
            Assert.Contains("Welcome", Get("/recentlyaccessedbyme", session).Select(o => (string)o["Title"]));

            // The recent view comes a page at a time, also to a read-only session (credentials in the headers).
            Assert.Equal(200, Rest.Call("POST", "/recentlyaccessedbyme", "{\"Type\":0,\"ID\":2}", session).Status);
            var headers = new Dictionary<string, string> { { "X-Username", "bob" }, { "X-Password", "bob" }, { "X-Vault", SampleVault } };
            // Each page is read in a fresh session with header credentials and one row per page.
            // Objects 1 and 2 were both marked as accessed, so the two pages must show different
            // objects.
            var pages = new[] { 1, 2 }.Select(n => Rest.Call("GET", "/views/V14/items?currentPageNumber=" + n + "&maximumRows=1", null, new Rest.Session(), headers))
                .Select(r => Titles(JToken.Parse(r.Body))).ToArray();
            // The failure message lists each page's titles.
            Assert.True(pages.All(p => p.Length == 1), string.Join(" | ", pages.Select(p => string.Join(", ", p))));
            Assert.NotEqual(pages[0][0], pages[1][0]);
        }

        [Fact]
        public void AnEnabledGoToItemOfTheRegistryIsShown()
        {
            // Alice's (user 2) go-to items: one entry for a view that is not built in.
            string item = DataKey + @"\TaskPaneGoToItems\2\Documents by class";
            using (Rest.Keep(item, "TargetPath", "Title", "Enabled"))
            {
                // The go-to item points at /V101, with a title and Enabled set to 1, before the
                // service reads it.
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(item))
                {
                    key.SetValue("TargetPath", "/V101");
                    key.SetValue("Title", "Documents by class");
                    key.SetValue("Enabled", 1);
                }
                // The login happens after the registry write. The item is picked by its TargetPath
                // and must come back Visible.
                var goTo = Get("/views/taskpanegotoitems", SessionTests.LogIn("alice")).Single(i => (string)i["TargetPath"] == "/V101");
                Assert.True((bool?)goTo["Visible"] == true, goTo.ToString());
            }
        }

        [Fact]
        public void TemplatesOfAClassAreListedAndTheRecentOneRemembered()
        {
            var session = SessionTests.LogIn("alice");
            // The full structure of class 1 includes its templates.
            Assert.Equal(new[] { "Contract template" }, Get("/structure/classes/1/full", session)["Templates"].Select(t => (string)t["Title"]));
            // Alice's (user 2) templates start with none used.
            string templates = DataKey + @"\Users\2\TemplateDialog\OT0";
            using (Rest.Keep(templates + @"\RecentTemplates", "Templates"))
            using (Rest.Keep(templates + @"\DefaultTemplates", "OT0"))
            {
                // Deletes the user's template subtree so the test starts with no recent or default
                // template; passing false avoids an error when the subtree is missing.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(templates, false);
                // Using template 4 of class 1 adds it to the recent list and also makes it the
                // default for class 1, keyed by the class ID "1".
                Assert.Equal(200, Rest.Call("POST", "/session/recenttemplates/0", "{\"Type\":0,\"ObjectID\":4,\"ClassID\":1}", session).Status);
                Assert.Equal(4, (int)Get("/session/templates/0/recent", session).Single()["ObjectID"]);
                Assert.Equal(4, (int)Get("/session/templates/0/default", session)["1"]);
            }
        }

        [Fact]
        public void ApplicationsAreListedAndRead()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until it finds a folder that contains
            // web/applications.
            while (!Directory.Exists(Path.Combine(root, "web", "applications")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Registers the sample application's folder under Applications\Sample and enables it.
            using (Rest.Keep(DataKey + @"\Applications\Sample", "ApplicationPath", "Enabled"))
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(DataKey + @"\Applications\Sample"))
                {
                    key.SetValue("ApplicationPath", Path.Combine(root, "web", "applications", "sample"));
                    key.SetValue("Enabled", 1);
                }
                var session = SessionTests.LogIn("alice");
                var apps = Get("/applications", session);
                // Exactly one application must be listed; its Guid is then used for the detail and
                // script routes.
                Assert.True(apps.Count() == 1, apps.ToString());
                var app = apps.Single();
                string guid = (string)app["Guid"];
                Assert.Equal("Sample application", (string)Get("/applications/" + guid, session)["Name"]);
                var script = Rest.Call("GET", "/applications/" + guid + "/scripts/webclient", null, session);
                Assert.Contains("functions.OnNewShellUI = OnNewShellUI", script.Body);
                // An unknown application ID gives 404.
                Assert.Equal(404, Rest.Call("GET", "/applications/none", null, session).Status);
            }
        }
    }
}
