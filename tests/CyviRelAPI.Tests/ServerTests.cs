// Tests of the stand-in for the document server and its client API, through the API as the project calls it.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CyviRelAPI;
using Xunit;

namespace CyviRelAPI.Tests
{
    public class ServerTests
    {
        const string SampleVault = "{476D03A0-E2A0-4441-AE3B-18D992AE4BE4}";

        static CyviRelServerApplication Connect(string user, string password)
        {
            var app = new CyviRelServerApplication();
            Assert.Equal(MFServerConnection.MFServerConnectionAuthenticated,
                app.Connect(MFAuthType.MFAuthTypeSpecificCyviRelUser, user, password, null, "ncacn_ip_tcp", "localhost", "2266", "CYVIREL WWW", true));
            return app;
        }

        static Vault LogIn(string user = "alice") => Connect(user, user).LogInToVault(SampleVault);

        static ObjVer Ver(int type, int id, int version = -1)
        {
            var ov = new ObjVer();
            ov.SetIDs(type, id, version);
            return ov;
        }

        [Fact]
        public void LogsInAndListsTheVaultsOfTheAccount()
        {
            var app = Connect("admin", "admin");
            var vaults = app.GetOnlineVaults().Cast<VaultOnServer>().ToList();
            Assert.Equal(new[] { "Sample Vault", "Archive" }, vaults.Select(v => v.Name));
            Assert.All(vaults, v => Assert.Matches(@"^\{[0-9A-F-]{36}\}$", v.GUID));
            var vault = vaults[1].LogIn();
            Assert.True(vault.LoggedIn);
            Assert.Equal("admin", vault.SessionInfo.AccountName);
            vault.LogOutSilent();
            Assert.False(vault.LoggedIn);
            Assert.Single(Connect("bob", "bob").GetVaults().Cast<VaultOnServer>());

            // Plug-ins: all of them for the login page, only those of the user's domain for a user.
            Assert.Equal("ADFS", app.GetAuthenticationPluginInformation("", "", "", "host", MFLoginAccountType.MFLoginAccountTypeCyviRel, "", "", "", "")[1].Name);
            Assert.Equal(0, app.GetAuthenticationPluginInformation("alice", "", "", "", MFLoginAccountType.MFLoginAccountTypeCyviRel, "", "", "", "").Count);
            Assert.Equal(1, app.GetAuthenticationPluginInformation("carol", "EXT", "", "", MFLoginAccountType.MFLoginAccountTypeWindows, "", "", "", "").Count);
        }

        [Fact]
        public void WrongPasswordFailsWithACodedCOMException()
        {
            var app = new CyviRelServerApplicationClass();
            var e = Assert.Throws<COMException>(() => app.Connect(MFAuthType.MFAuthTypeSpecificCyviRelUser, "alice", "wrong", Type.Missing, "", "", "", "", true));
            Assert.Matches(@"\(\d+\)$", e.Message);
            Assert.Throws<COMException>(() => app.GetOnlineVaults());
            Assert.Throws<COMException>(() => app.Connect(MFAuthType.MFAuthTypeSpecificWindowsUser, "alice", "alice", null, "", "", "", "", true));
            app.Connect(MFAuthType.MFAuthTypeSpecificWindowsUser, "CORP\\winuser", "winuser", null, "", "", "", "", true);
            app.Connect(MFAuthType.MFAuthTypeLoggedOnWindowsUser, "winuser", null, "CORP", "", "", "", "", true);
            Assert.Equal("Windows User", app.LogInToVault(SampleVault).ValueListItemOperations.GetValueListItemByID(6, 4).Name);
            // A reset request "mails" a link whose token sets the new password once.
            app.LoginAccountOperations.CreatePasswordResetRequest("", "bob@localhost", "http://localhost/ResetPassword.aspx", true);
            var mail = System.IO.Directory.GetFiles(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CyviRelMail"), "*-bob.txt").OrderBy(f => f).Last();
            var link = System.Text.RegularExpressions.Regex.Match(System.IO.File.ReadAllText(mail), @"NewPassword\.aspx\?username=bob&expiration=(\d+)&hash=(\w+)");
            app.LoginAccountOperations.ResetPassword("bob", link.Groups[1].Value, link.Groups[2].Value, "bob2");
            Assert.Throws<COMException>(() => app.LoginAccountOperations.ResetPassword("bob", link.Groups[1].Value, link.Groups[2].Value, "bob3"));
            Connect("bob", "bob2").LogInToVault(SampleVault).ChangePassword("bob2", "bob");
            // An account without a password signs in only through single sign-on or a plug-in.
            Assert.Throws<COMException>(() => app.Connect(MFAuthType.MFAuthTypeSpecificWindowsUser, "EXT\\carol", "", null, "", "", "", "", true));
        }

        [Fact]
        public void ReadsPropertiesOfAnObjectFromTheDataFile()
        {
            var vault = LogIn();
            var ovp = vault.ObjectOperations.GetObjectVersionAndProperties(Ver(0, 2), false);
            Assert.Equal("Service agreement", ovp.VersionData.Title);
            Assert.Equal("Contract", ovp.Properties.SearchForProperty(100).TypedValue.DisplayValue);
            Assert.Equal("Example Corp", ovp.Properties.SearchForProperty(1001).TypedValue.DisplayValue);
            Assert.Equal(1250.5, ovp.Properties.SearchForProperty(1003).TypedValue.Value);
            Assert.Equal("Draft", vault.ObjectPropertyOperations.GetWorkflowState(Ver(0, 2)).State.GetValueAsUnlocalizedText());
            Assert.Equal(0, ((byte[])vault.ObjectTypeOperations.GetObjectType(0).Icon)[0]);
            var e = Assert.Throws<COMException>(() => ovp.Properties.SearchForProperty(44));
            Assert.Contains("(0x8004000B)", e.Message);
            // Object 0-3 is for Alice only.
            Assert.Throws<COMException>(() => LogIn("bob").ObjectOperations.GetObjectInfo(Ver(0, 3)));
        }

        [Fact]
        public void CreatedObjectStaysCheckedOutUntilCheckIn()
        {
            var vault = LogIn();
            var props = new PropertyValues();
            var pv = new PropertyValue { PropertyDef = 100 };
            pv.TypedValue.SetValue(MFDataType.MFDatatypeLookup, 0);
            props.Add(-1, pv);
            pv.PropertyDef = 0;
            pv.TypedValue.SetValue(MFDataType.MFDatatypeText, "Draft plan");
            props.Add(-1, pv);
            var files = new SourceObjectFilesClass();
            files.AddEmptyFile("Plan", "txt");
            var created = vault.ObjectOperations.CreateNewObjectEx(0, props, files, true, false);
            var objVer = created.VersionData.ObjVer;
            Assert.True(created.VersionData.ObjectCheckedOutToThisUser);
            Assert.Equal("Draft plan", created.VersionData.Title);
            Assert.Throws<COMException>(() => LogIn("bob").ObjectOperations.GetObjectInfo(Ver(0, objVer.ID)));

            var checkedIn = vault.ObjectOperations.CheckIn(objVer);
            Assert.False(checkedIn.ObjectCheckedOut);
            var next = vault.ObjectOperations.CheckOut(objVer.ObjID);
            Assert.Equal(2, next.ObjVer.Version);
            var title = new PropertyValue { PropertyDef = 0 };
            title.TypedValue.SetValue(MFDataType.MFDatatypeText, "Final plan");
            vault.ObjectPropertyOperations.SetProperty(next.ObjVer, title);
            Assert.Equal("Draft plan", LogIn("bob").ObjectOperations.GetObjectInfo(Ver(0, objVer.ID)).Title);
            Assert.Equal("Draft plan", vault.ObjectOperations.UndoCheckout(next.ObjVer).Title);
            Assert.Single(vault.ObjectOperations.GetHistory(objVer.ObjID).Cast<ObjectVersion>());
        }

        [Fact]
        public void SearchesEvaluateConditionsOverTheObjects()
        {
            var vault = LogIn("bob");
            var conditions = new SearchConditions();
            var condition = new SearchCondition();
            condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID);
            condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, 101);
            conditions.Add(-1, condition);
            Assert.Equal(2, vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagNone, false).Count);

            // The collection keeps a copy: changing the condition afterwards leaves the first search as it was.
            condition.Expression.SetAnyFieldExpression(MFFullTextSearchFlags.MFFullTextSearchFlagsLookInFileData | MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAllWords);
            condition.TypedValue.SetValue(MFDataType.MFDatatypeText, "support services");
            var found = vault.ObjectSearchOperations.SearchForObjectsByCondition(condition, false);
            Assert.Equal("Service agreement", found[1].Title);
            Assert.Single(found.Cast<ObjectVersion>());
            Assert.Equal(2, vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(conditions, 0, false, 10, 60).Count);

            var items = vault.ValueListItemOperations.SearchForValueListItems(102, new SearchConditions(), false, MFExternalDBRefreshType.MFExtDBRefreshTypeNone);
            Assert.Equal(3, items.Count);
        }

        [Fact]
        public void FilesUploadAndDownloadInBlocks()
        {
            var vault = LogIn();
            var objVer = vault.ObjectOperations.CheckOut(Ver(0, 1).ObjID).ObjVer;
            var file = vault.ObjectFileOperations.GetFiles(objVer)[1];
            var files = vault.ObjectFileOperations;
            int upload = files.UploadFileBlockBegin();
            files.UploadFileBlock(upload, 5, 6, Encoding.UTF8.GetBytes("world"));
            files.UploadFileBlock(upload, 6, 0, Encoding.UTF8.GetBytes("hello "));
            files.UploadFileCommit(upload, file.ID, file.Version, 11);
            vault.ObjectOperations.CheckIn(objVer);

            var latest = vault.ObjectOperations.GetObjectInfo(Ver(0, 1), true).Files[1];
            var session = files.DownloadFileInBlocks_Begin(latest.ID, latest.Version);
            Assert.Equal(11, session.FileSize);
            var first = (byte[])files.DownloadFileInBlocks_ReadBlock(session.DownloadID, 8, 0);
            var rest = (byte[])files.DownloadFileInBlocks_ReadBlock(session.DownloadID, 8, 8);
            Assert.Equal("hello world", Encoding.UTF8.GetString(first.Concat(rest).ToArray()));
            Assert.Empty((byte[])files.DownloadFileInBlocks_ReadBlock(session.DownloadID, 1, 11));
            Assert.Throws<COMException>(() => files.DownloadFileInBlocks_ReadBlock(session.DownloadID, 1, 0));
            var e = Assert.Throws<COMException>(() => files.AddFile(Ver(0, 1), "Welcome", "txt", ""));
            Assert.EndsWith("(38)", e.Message);
        }

        [Fact]
        public void FolderListingsFollowViewsAndTheirLevels()
        {
            var views = LogIn().ViewOperations;
            var top = views.GetFolderContents(new FolderDefs()).Cast<FolderContentItem>().Select(i => i.View.Name).ToList();
            Assert.Contains("Documents by class", top);
            Assert.DoesNotContain("Contracts by customer", top);

            var defs = new FolderDefs();
            var def = new FolderDef();
            def.SetView(101);
            defs.Add(-1, def);
            var level = views.GetFolderContents(defs).Cast<FolderContentItem>().ToList();
            Assert.Equal("Contracts by customer", level[0].View.Name);
            var folders = level.Where(i => i.FolderContentItemType == MFFolderContentItemType.MFFolderContentItemTypePropertyFolder).ToList();
            Assert.Equal(new[] { "Contract", "Document" }, folders.Select(f => f.PropertyFolder.DisplayValue));

            def.SetPropertyFolder(folders[0].PropertyFolder);
            defs.Add(-1, def);
            var objects = views.GetFolderContents(defs).Cast<FolderContentItem>().Select(i => i.ObjectVersion.Title).OrderBy(t => t);
            Assert.Equal(new[] { "Contract template", "Service agreement" }, objects);
            Assert.Equal(101, defs[1].View);

            def.SetTraditionalFolder(5);
            defs.Add(-1, def);
            Assert.Throws<COMException>(() => views.GetFolderContents(defs));
        }
    }
}
