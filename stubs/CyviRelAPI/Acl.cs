// Part of the stand-in for the document server and its client API (CyviRelAPI): access control lists,
// named ACLs and the permission checks made over them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CyviRelAPI
{
    public class AccessControlEntryClass : AccessControlEntry
    {
        public MFPermission ChangePermissionsPermission { get; set; }
        public MFPermission EditPermission { get; set; }
        public MFPermission ReadPermission { get; set; }
        public bool IsGroup { get; set; }
        public int UserOrGroupID { get; set; }
        internal MFPermission DeletePermission;
        internal AccessControlEntryClass Clone() => (AccessControlEntryClass)MemberwiseClone();
        internal string Key => (IsGroup ? "g" : "u") + UserOrGroupID + ":" + ReadPermission + EditPermission + DeletePermission + ChangePermissionsPermission;
    }

    public class AccessControlListClass : AccessControlList
    {
        internal List<AccessControlEntryClass> Entries = new List<AccessControlEntryClass>();
        internal int Link;
        internal int CheckedOutTo;

        public AccessControlListComponentContainer AutomaticComponents { get => new Components(); }
        public AccessControlListComponent CustomComponent { get => new Component(this); }
        public int CheckedOutToUserID { get => CheckedOutTo; }
        public bool HasCheckedOutToUserID { get => CheckedOutTo != 0; }
        public bool IsFullyAuthoritative { get => true; }
        public void Add(int index, AccessControlEntry entry) { C.Add(Entries, index, ((AccessControlEntryClass)entry).Clone()); }
        public bool EqualTo(AccessControlList other) =>
            other is AccessControlListClass o && o.Link == Link && o.Entries.Select(e => e.Key).SequenceEqual(Entries.Select(e => e.Key));

        internal AccessControlListClass Copy() => new AccessControlListClass { Entries = Entries.Select(e => e.Clone()).ToList(), Link = Link, CheckedOutTo = CheckedOutTo };

        /// <summary>Whether the user gets the permission: an allowing entry for the user or a group of theirs, and no denying one.</summary>
        internal bool Allows(VaultData vault, UserData user, Func<AccessControlEntryClass, MFPermission> permission)
        {
            if (user.FullControl || Entries.Count == 0) return true;
            var mine = Entries.Where(e => e.IsGroup ? vault.InGroup(user.ID, e.UserOrGroupID) : e.UserOrGroupID == user.ID).Select(permission).ToList();
            return mine.Contains(MFPermission.MFPermissionAllow) && !mine.Contains(MFPermission.MFPermissionDeny);
        }

        internal bool Allows(VaultData vault, UserData user, MFObjectAccess access)
        {
            switch (access)
            {
                case MFObjectAccess.MFObjectAccessEdit: return Allows(vault, user, e => e.EditPermission);
                case MFObjectAccess.MFObjectAccessDelete:
                    return Allows(vault, user, e => e.DeletePermission == MFPermission.MFPermissionNotSet ? e.EditPermission : e.DeletePermission);
                case MFObjectAccess.MFObjectAccessChangePermissions: return Allows(vault, user, e => e.ChangePermissionsPermission);
                default: return Allows(vault, user, e => e.ReadPermission);
            }
        }

        sealed class Components : AccessControlListComponentContainer
        {
            public int Count => 0;
            public AccessControlListComponentKeys GetKeys() => new Keys();
            public AccessControlListComponent At(AccessControlListComponentKey key) => throw Err.Missing("ACL component", key);
            sealed class Keys : Coll<AccessControlListComponentKey>, AccessControlListComponentKeys { }
        }

        sealed class Component : AccessControlListComponent
        {
            readonly AccessControlListClass acl;
            internal Component(AccessControlListClass acl) { this.acl = acl; }
            public AccessControlEntryContainer AccessControlEntries => new EntryContainer(acl);
            public bool CanDeactivate => false;
            public int CurrentUserBinding => 0;
            public bool HasCurrentUser => false;
            public bool HasCurrentUserBinding => false;
            public bool HasNamedACLLink => acl.Link != 0;
            public bool HasPseudoUsers => false;
            public bool IsActive => true;
            public int NamedACLLink => acl.Link;
        }

        /// <summary>The entries of the custom component (a separate object, so that a serialized ACL has no loop).</summary>
        sealed class EntryContainer : AccessControlEntryContainer
        {
            readonly AccessControlListClass acl;
            internal EntryContainer(AccessControlListClass acl) { this.acl = acl; }
            public AccessControlEntryKeys GetKeys() => new EntryKeys(acl.Entries.Select(e => new Entry(e)));
            public AccessControlEntryData At(AccessControlEntryKey key) => (Entry)key;
        }

        sealed class EntryKeys : Coll<AccessControlEntryKey>, AccessControlEntryKeys { internal EntryKeys(IEnumerable<Entry> e) : base(e) { } }
        sealed class NoIDs : Coll<UserOrUserGroupID>, UserOrUserGroupIDs { }

        sealed class Entry : AccessControlEntryKey, AccessControlEntryData
        {
            readonly AccessControlEntryClass e;
            internal Entry(AccessControlEntryClass e) { this.e = e; }
            public bool IsGroup => e.IsGroup;
            public int UserOrGroupID => e.UserOrGroupID;
            public bool HasConcreteUserOrGroupID => true;
            public bool IsPseudoUser => false;
            public UserOrUserGroupIDs GetResolvedPseudoUserOrGroupIDs() => new NoIDs();
            public MFPermission ChangePermissionsPermission => e.ChangePermissionsPermission;
            public MFPermission EditPermission => e.EditPermission;
            public MFPermission ReadPermission => e.ReadPermission;
            public MFPermission DeletePermission => e.DeletePermission;
        }
    }

    internal sealed class NamedAclData : NamedACL
    {
        /// <summary>The empty named ACL (ID 0, no name and no entries) that comes with a custom ACL.</summary>
        internal static readonly NamedAclData None = new NamedAclData(new XElement("acl", new XAttribute("name", "")));
        readonly AccessControlListClass acl = new AccessControlListClass();

        internal NamedAclData(XElement x)
        {
            ID = Server.Int(x, "id"); Name = Server.Str(x, "name");
            foreach (var e in x.Elements("entry"))
            {
                Func<string, MFPermission> p = n => (MFPermission)Enum.Parse(typeof(MFPermission), "MFPermission" + Server.Str(e, n, "NotSet"), true);
                acl.Entries.Add(new AccessControlEntryClass
                {
                    IsGroup = e.Attribute("group") != null, UserOrGroupID = Server.Int(e, "group", Server.Int(e, "user")),
                    ReadPermission = p("read"), EditPermission = p("edit"), DeletePermission = p("delete"), ChangePermissionsPermission = p("perms"),
                });
            }
        }

        public int ID { get; }
        public string Name { get; }
        public AccessControlList AccessControlList => Copy(false);

        /// <summary>A copy of the entries, linked to this named ACL when asked.</summary>
        internal AccessControlListClass Copy(bool linked)
        {
            var copy = acl.Copy();
            copy.Link = linked ? ID : 0;
            return copy;
        }
    }

    internal sealed class NamedACLs_ : Coll<NamedACL>, NamedACLs { internal NamedACLs_(IEnumerable<NamedACL> a) : base(a) { } }
}
