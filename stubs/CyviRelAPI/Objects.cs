// Part of the stand-in for the document server and its client API (CyviRelAPI): objects with versions,
// check-out and check-in, deletion, history, relationships, permissions, favorites and recent items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyviRelAPI
{
    internal sealed partial class VaultImpl : VaultObjectOperations
    {
        static readonly int[] ServerProps = { 20, 21, 23, 25 };

        /// <summary>The latest version this user sees: another user's check-out stays hidden; null if nothing is visible.</summary>
        internal VerData LatestFor(ObjData o)
        {
            if (o.CheckedOutTo == 0 || o.CheckedOutTo == User.ID) return o.Latest;
            return o.Versions.Count > 1 ? o.Versions[o.Versions.Count - 2] : null;
        }

        internal bool Visible(ObjData o) => LatestFor(o) != null && LatestFor(o).Acl.Allows(V, User, MFObjectAccess.MFObjectAccessRead);

        internal ObjData Obj(int type, int id)
        {
            var o = D.Object(type, id);
            return Visible(o) ? o : throw Err.Missing("Object", type + "-" + id);
        }

        internal ObjData Find(ObjVer ov) => Obj(ov.Type, ov.ID);
        internal VerData Ver(ObjVer ov) { var o = Find(ov); return ov.Version < 0 ? LatestFor(o) : o.Ver(ov.Version); }

        internal ObjectVersion OV(ObjData o, VerData v) => v == null ? null : new ObjectVersionImpl(this, o, v);

        internal ObjectVersionAndProperties OVP(ObjData o, VerData v) => new OVAndProps { VersionData = OV(o, v), Properties = Props(v) };

        internal PropertyValuesClass Props(VerData v)
        {
            var props = v.Props.Clone();
            foreach (PropertyValueClass pv in props.L) V.Resolve(pv);
            return props;
        }

        void Require(ObjData o, MFObjectAccess access)
        {
            if (!LatestFor(o).Acl.Allows(V, User, access)) throw Err.E(Err.AccessDenied, "Access denied to object " + o.Type + "-" + o.ID + ".");
            if (o.CheckedOutTo != 0 && o.CheckedOutTo != User.ID) throw Err.E(Err.CheckedOut, "The object is checked out to another user.");
        }

        /// <summary>A copy of the latest version: the next version (step 1), which starts without a version comment, or the same one (step 0).</summary>
        VerData NewVersion(ObjData o, int step = 1)
        {
            var last = o.Latest;
            var v = new VerData
            {
                Version = last.Version + step, Props = last.Props.Clone(), SingleFile = last.SingleFile, Acl = last.Acl.Copy(),
                Files = last.Files.Select(f => f.Copy(f.Version + step)).ToList(), Modified = DateTime.UtcNow,
            };
            if (step > 0) v.Props.L.RemoveAll(p => p.PropertyDef == 33);
            return v;
        }

        /// <summary>
        /// Changes the object's latest version: in place when it is checked out to this user, else in a new version
        /// that is checked in at once. The version asked for must be the latest one. A refused change leaves the object as it was.
        /// </summary>
        internal ObjectVersionAndProperties Modify(ObjVer ov, Action<VerData> change, MFObjectAccess access = MFObjectAccess.MFObjectAccessEdit)
        {
            lock (Server.Gate)
            {
                var o = Find(ov);
                Require(o, access);
                // The version the check-out started from still names the checked-out version.
                if (ov.Version >= 0 && ov.Version != o.Latest.Version && !(o.CheckedOutTo == User.ID && ov.Version == o.Latest.Version - 1)) throw Err.E(Err.Invalid, "Version " + ov.Version + " is not the latest version of the object.");
                bool mine = o.CheckedOutTo == User.ID;
                var v = NewVersion(o, mine ? 0 : 1);
                change(v);
                V.Stamp(v, User.ID, DateTime.UtcNow, false);
                if (mine) o.Versions.RemoveAt(o.Versions.Count - 1);
                o.Versions.Add(v);
                return OVP(o, v);
            }
        }

        public ObjectVersionAndProperties GetLatestObjectVersionAndProperties(ObjID objID, bool flagAlwaysTrue, bool flagAlwaysFalse)
        {
            lock (Server.Gate) { var o = Obj(objID.Type, objID.ID); return OVP(o, LatestFor(o)); }
        }

        public ObjectVersionAndProperties GetObjectVersionAndProperties(ObjVer objVer, bool flag)
        {
            lock (Server.Gate) return OVP(Find(objVer), Ver(objVer));
        }

        public ObjectVersion GetObjectInfo(ObjVer objVer, bool latestVersion = false, bool includeSmallIcon = false)
        {
            lock (Server.Gate)
            {
                var o = Find(objVer);
                return OV(o, latestVersion ? LatestFor(o) : Ver(objVer));
            }
        }

        public ObjectVersions GetHistory(ObjID objID)
        {
            lock (Server.Gate)
            {
                var o = Obj(objID.Type, objID.ID);
                var last = LatestFor(o);
                return Versions(o.Versions.Where(v => v.Version <= last.Version).Reverse().Select(v => OV(o, v)));
            }
        }

        /// <summary>A document collection's members are the objects it refers to.</summary>
        public ObjectVersions GetCollectionMembers(ObjVer objVer) =>
            objVer.Type == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection ? GetRelationships(objVer, MFRelationshipsMode.MFRelationshipsModeFromThisObject) : Versions(null);

        public ObjectVersions GetRelationships(ObjVer objVer, MFRelationshipsMode mode)
        {
            lock (Server.Gate)
            {
                var o = Find(objVer);
                var v = Ver(objVer);
                var result = new List<ObjData>();
                if (mode != MFRelationshipsMode.MFRelationshipsModeToThisObject) result.AddRange(RefsFrom(v).Where(Visible));
                if (mode != MFRelationshipsMode.MFRelationshipsModeFromThisObject)
                    result.AddRange(V.Objects.Where(x => Visible(x) && RefsFrom(LatestFor(x)).Contains(o)));
                return Versions(result.Distinct().Select(x => OV(x, LatestFor(x))));
            }
        }

        /// <summary>The objects that the version's lookups to real object types refer to.</summary>
        internal IEnumerable<ObjData> RefsFrom(VerData v)
        {
            foreach (PropertyValueClass pv in v.Props.L)
            {
                var pd = V.PropDefs.FirstOrDefault(p => p.ID == pv.PropertyDef);
                if (pd == null || !pv.TV.IsLookup || pv.PropertyDef == 100 || !V.Types.Any(t => t.ID == pd.ValueList && t.RealObjectType)) continue;
                foreach (var l in pv.TV.Lookups)
                {
                    var target = V.Objects.FirstOrDefault(x => x.Type == pd.ValueList && x.ID == l.Item);
                    if (target != null) yield return target;
                }
            }
        }

        public ObjectVersionPermissions GetObjectPermissions(ObjVer objVer)
        {
            lock (Server.Gate)
            {
                var v = Ver(objVer);
                var acl = v.Acl.Copy();
                return new Permissions
                {
                    AccessControlList = acl, CustomACL = acl.Link == 0, NamedACL = acl.Link == 0 ? NamedAclData.None : V.Acl(acl.Link),
                    ObjVer = ObjVerClass.Of(objVer.Type, objVer.ID, v.Version),
                };
            }
        }

        /// <summary>Sets the flag on the version asked for (the latest) itself, as the callers read that version back.</summary>
        public void SetSingleFileObject(ObjVer objVer, bool singleFile)
        {
            lock (Server.Gate)
            {
                var o = Find(objVer);
                Require(o, MFObjectAccess.MFObjectAccessEdit);
                if (objVer.Version >= 0 && objVer.Version != o.Latest.Version) throw Err.E(Err.Invalid, "Version " + objVer.Version + " is not the latest version of the object.");
                if (singleFile && o.Latest.Files.Count != 1) throw Err.E(Err.Invalid, "Only an object with exactly one file can be a single-file object.");
                o.Latest.SingleFile = singleFile;
            }
        }

        public ObjectVersion CheckOut(ObjID objID)
        {
            lock (Server.Gate)
            {
                var o = Obj(objID.Type, objID.ID);
                Require(o, MFObjectAccess.MFObjectAccessEdit);
                if (o.Deleted) throw Err.E(Err.Invalid, "A deleted object cannot be checked out.");
                if (o.CheckedOutTo == 0)
                {
                    o.Versions.Add(NewVersion(o));
                    o.CheckedOutTo = User.ID; o.CheckedOutAt = DateTime.UtcNow; o.CheckedOutHost = computerName;
                }
                return OV(o, o.Latest);
            }
        }

        public ObjectVersion CheckIn(ObjVer objVer)
        {
            lock (Server.Gate)
            {
                var o = CheckedOutObject(objVer, false);
                o.CheckedOutTo = 0;
                V.Stamp(o.Latest, User.ID, DateTime.UtcNow, false);
                return OV(o, o.Latest);
            }
        }

        public ObjectVersion ForceUndoCheckout(ObjVer objVer) => Undo(objVer, true);
        public ObjectVersion UndoCheckout(ObjVer objVer) => Undo(objVer, false);

        /// <summary>Drops the checked-out version; a new object that was never checked in goes away with it.</summary>
        ObjectVersion Undo(ObjVer objVer, bool force)
        {
            lock (Server.Gate)
            {
                var o = CheckedOutObject(objVer, force);
                o.Versions.RemoveAt(o.Versions.Count - 1);
                o.CheckedOutTo = 0;
                if (o.Versions.Count > 0) return OV(o, o.Latest);
                V.Objects.Remove(o);
                return null;
            }
        }

        ObjData CheckedOutObject(ObjVer objVer, bool force)
        {
            var o = D.Object(objVer.Type, objVer.ID);
            if (o.CheckedOutTo == 0) throw Err.E(Err.NotCheckedOut, "The object is not checked out.");
            if (o.CheckedOutTo != User.ID && !(force && CanForceUndoCheckout)) throw Err.E(Err.CheckedOut, "The object is checked out to another user.");
            return o;
        }

        public ObjectVersion RemoveObject(ObjID objID) => SetDeleted(objID, true);
        public ObjectVersion UndeleteObject(ObjID objID) => SetDeleted(objID, false);

        ObjectVersion SetDeleted(ObjID objID, bool deleted)
        {
            lock (Server.Gate)
            {
                var o = Obj(objID.Type, objID.ID);
                Require(o, MFObjectAccess.MFObjectAccessDelete);
                if (o.Deleted == deleted) throw Err.E(Err.Invalid, deleted ? "The object is already deleted." : "The object is not deleted.");
                o.Deleted = deleted;
                return OV(o, o.Latest);
            }
        }

        public void DestroyObject(ObjID objID, bool undoCheckOut, int versionMinus1ForAll)
        {
            lock (Server.Gate)
            {
                var o = Obj(objID.Type, objID.ID);
                if (o.CheckedOutTo != 0 && !undoCheckOut) throw Err.E(Err.CheckedOut, "The object is checked out.");
                o.CheckedOutTo = 0;
                Require(o, MFObjectAccess.MFObjectAccessDelete);
                if (versionMinus1ForAll >= 0) o.Versions.Remove(o.Ver(versionMinus1ForAll));
                if (versionMinus1ForAll < 0 || o.Versions.Count == 0) V.Objects.Remove(o);
            }
        }

        public ObjectVersionAndProperties CreateNewObjectEx(int objectType, PropertyValues properties, SourceObjectFiles sourceFiles, bool singleFile, bool checkOutVarAlwaysFalse, AccessControlList acl = null)
        {
            lock (Server.Gate)
            {
                var type = D.Type(objectType);
                if (!type.RealObjectType) throw Err.Missing("Object type", objectType);
                var given = (PropertyValuesClass)properties;
                var cls = D.Class(given.Find(100)?.TV.Lookups.FirstOrDefault()?.Item ?? throw Err.E(Err.Invalid, "The class of the new object is missing."));
                if (cls.ObjectType != objectType) throw Err.E(Err.Invalid, "The class " + cls.Name + " is not for this object type.");
                var files = sourceFiles == null ? new List<string[]>() : ((SourceObjectFilesClass)sourceFiles).L;
                if (files.Count > 0 && !type.CanHaveFiles) throw Err.E(Err.Invalid, type.NamePlural + " cannot have files.");
                var o = new ObjData
                {
                    Type = objectType, ID = V.Objects.Where(x => x.Type == objectType).Select(x => x.ID).DefaultIfEmpty(0).Max() + 1,
                    Guid = Guid.NewGuid().ToString("B").ToUpperInvariant(), Created = DateTime.UtcNow,
                    CheckedOutTo = User.ID, CheckedOutAt = DateTime.UtcNow, CheckedOutHost = computerName,
                };
                var v = new VerData { Version = 1, SingleFile = singleFile, Acl = acl == null ? V.Acl(cls.DefaultAcl).Copy(true) : ((AccessControlListClass)acl).Copy() };
                foreach (PropertyValueClass pv in given.L) Put(v, pv);
                if (cls.WorkflowID != 0 && (cls.ForceWorkflow || v.Props.Find(38) == null)) v.Props.Put(PropertyValueClass.Of(38, MFDataType.MFDatatypeLookup, cls.WorkflowID));
                var workflow = v.Props.Find(38)?.TV.Lookups.FirstOrDefault()?.Item;
                if (workflow.HasValue && v.Props.Find(39) == null) v.Props.Put(PropertyValueClass.Of(39, MFDataType.MFDatatypeLookup, V.Workflow(workflow.Value).States[0].ID));
                foreach (var f in files) v.Files.Add(NewFile(f[0], f[1]));
                v.SingleFile &= v.Files.Count == 1;
                V.Stamp(v, User.ID, o.Created, true);
                o.Versions.Add(v);
                V.Objects.Add(o);
                return OVP(o, v);
            }
        }

        internal FileData NewFile(string title, string ext) =>
            new FileData { ID = V.NextFileID++, Version = 1, Title = title ?? "", Ext = (ext ?? "").TrimStart('.'), Changed = DateTime.UtcNow, Guid = Guid.NewGuid().ToString("B").ToUpperInvariant() };

        /// <summary>Sets one property value after checking its definition; the server keeps its own properties.</summary>
        internal void Put(VerData v, PropertyValueClass pv)
        {
            var pd = V.PropDef(pv.PropertyDef);
            if (ServerProps.Contains(pv.PropertyDef) || pv.TypedValue == null) return;
            if (!pv.TV.IsNULL() && pv.TV.T != pd.DataType && !(pv.TV.IsLookup && pd.BasedOnValueList))
                throw Err.E(Err.Invalid, "The value of " + pd.Name + " is not of its data type.");
            var copy = pv.Clone();
            copy.TV.T = pd.DataType;
            if (pv.PropertyDef == 22) v.SingleFile = (bool?)copy.TV.V ?? false;
            v.Props.Put(copy);
        }

        public ObjectVersionAndProperties AddFavorite(ObjID objID) => Favorite(objID, true);
        public ObjectVersionAndProperties RemoveFavorite(ObjID objID) => Favorite(objID, false);

        ObjectVersionAndProperties Favorite(ObjID objID, bool add)
        {
            lock (Server.Gate)
            {
                var o = Obj(objID.Type, objID.ID);
                List<ObjData> list;
                if (!V.Favorites.TryGetValue(User.ID, out list)) V.Favorites[User.ID] = list = new List<ObjData>();
                list.Remove(o);
                if (add) list.Add(o);
                return OVP(o, LatestFor(o));
            }
        }

        public ObjectVersionAndProperties NotifyObjectAccess(ObjID objID)
        {
            lock (Server.Gate)
            {
                var o = Obj(objID.Type, objID.ID);
                V.Accessed[AccessKey(o)] = DateTime.UtcNow;
                return OVP(o, LatestFor(o));
            }
        }

        internal string AccessKey(ObjData o) => User.ID + ":" + o.Type + "-" + o.ID;

        public ObjectVersion ChangePermissionsToNamedACL(ObjVer objVer, int namedACLId, bool changeAllVersions) =>
            ChangeAcl(objVer, V.Acl(namedACLId).Copy(true), changeAllVersions);

        public ObjectVersion ChangePermissionsToACL(ObjVer objVer, AccessControlList acl, bool changeAllVersions) =>
            ChangeAcl(objVer, ((AccessControlListClass)acl).Copy(), changeAllVersions);

        ObjectVersion ChangeAcl(ObjVer objVer, AccessControlListClass acl, bool all)
        {
            lock (Server.Gate)
            {
                var o = Find(objVer);
                Require(o, MFObjectAccess.MFObjectAccessChangePermissions);
                foreach (var v in all ? o.Versions : new List<VerData> { LatestFor(o) }) v.Acl = acl.Copy();
                return OV(o, LatestFor(o));
            }
        }

        /// <summary>A PNG file is its own thumbnail; other files have none.</summary>
        public object GetThumbnailAsBytes(ObjVer objVer, FileVer fileVer, int width, int height, bool allowIcon)
        {
            lock (Server.Gate)
            {
                var f = FileOf(Ver(objVer), fileVer);
                // Width, height and allowIcon are ignored in this stub. A PNG comes back at its
                // stored size whatever size is asked for, and any other file gives null rather
                // than an icon.
                return Server.Same(f.Ext, "png") ? f.Data : null;
            }
        }

        public ObjVer GetLatestObjVer(ObjID objID, bool flag2, bool flagAlwaysFalse)
        {
            lock (Server.Gate) { var o = Obj(objID.Type, objID.ID); return ObjVerClass.Of(o.Type, o.ID, LatestFor(o).Version); }
        }

        public ObjID GetObjIDByGUID(string guidUpperWithBraces)
        {
            lock (Server.Gate)
            {
                var g = (guidUpperWithBraces ?? "").Trim('{', '}');
                var o = V.Objects.FirstOrDefault(x => Visible(x) && Server.Same(x.Guid.Trim('{', '}'), g)) ?? throw Err.Missing("Object", guidUpperWithBraces);
                return new ObjIDClass { Type = o.Type, ID = o.ID };
            }
        }

        internal static ObjectVersions Versions(IEnumerable<ObjectVersion> versions) => new ObjectVersions_(versions);

        sealed class OVAndProps : ObjectVersionAndProperties { public ObjectVersion VersionData { get; set; } public PropertyValues Properties { get; set; } }

        sealed class Permissions : ObjectVersionPermissions
        {
            public AccessControlList AccessControlList { get; set; }
            public bool CustomACL { get; set; }
            public NamedACL NamedACL { get; set; }
            public ObjVer ObjVer { get; set; }
        }
    }

    internal sealed class ObjectVersions_ : Coll<ObjectVersion>, ObjectVersions
    {
        internal ObjectVersions_(IEnumerable<ObjectVersion> v) : base(v) { }
        public void Add(int index, ObjectVersion item) { C.Add(L, index, item); }

        /// <summary>Sorts with the caller's comparer when it compares object versions, else by title.</summary>
        public void Sort(IObjectComparer comparer)
        {
            var cmp = comparer as IComparer<ObjectVersion> ?? Comparer<ObjectVersion>.Create((a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase));
            L.Sort(cmp);
        }
    }

    /// <summary>An object version as one user sees it at the time it was read.</summary>
    internal sealed class ObjectVersionImpl : ObjectVersion
    {
        internal ObjectVersionImpl(VaultImpl s, ObjData o, VerData v)
        {
            var vault = s.V;
            Title = vault.Title(v);
            LastModifiedUtc = v.Modified; CheckedOutAtUtc = o.CheckedOutTo != 0 ? o.CheckedOutAt : NoTime; CreatedUtc = o.Created;
            DateTime accessed;
            AccessedByMeUtc = vault.Accessed.TryGetValue(s.AccessKey(o), out accessed) ? accessed : NoTime;
            Class = v.Props.Find(100)?.TV.Lookups.FirstOrDefault()?.Item ?? 0;
            Deleted = o.Deleted; DisplayID = o.ID.ToString(); ObjVer = ObjVerClass.Of(o.Type, o.ID, v.Version);
            ObjectCheckedOut = o.CheckedOutTo != 0; ObjectCheckedOutToThisUser = o.CheckedOutTo == s.User.ID;
            ThisVersionCheckedOut = ObjectCheckedOut && v == o.Latest;
            CheckedOutTo = o.CheckedOutTo;
            CheckedOutToUserName = vault.Users.FirstOrDefault(u => u.ID == o.CheckedOutTo)?.Name ?? "";
            CheckedOutToHostName = ObjectCheckedOut ? o.CheckedOutHost ?? "" : "";
            SingleFile = v.SingleFile;
            HasRelationshipsFromThis = s.RefsFrom(v).Any();
            HasRelationshipsToThis = vault.Objects.Any(x => s.Visible(x) && s.RefsFrom(s.LatestFor(x)).Contains(o));
            HasAssignments = vault.Objects.Any(x => x.Type == (int)MFBuiltInObjectType.MFBuiltInObjectTypeAssignment && !x.Deleted && s.RefsFrom(x.Latest).Contains(o));
            ThisVersionLatestToThisUser = v == s.LatestFor(o);
            VisibleAfterOperation = !o.Deleted || s.CanSeeDeletedObjects;
            ObjectVersionFlags = HasAssignments ? MFObjectVersionFlag.MFObjectVersionFlagHasAssignments : MFObjectVersionFlag.MFObjectVersionFlagNone;
            ObjectGUID = o.Guid;
            Files = new ObjectFiles_(v.Files.Select(f => new ObjectFileImpl(f)));
            Ext = v.SingleFile && v.Files.Count == 1 ? v.Files[0].Ext : "";
        }

        /// <summary>The time that is not set: the start of the file-time scale, which callers can still shift by a time-zone offset.</summary>
        static readonly DateTime NoTime = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        readonly string Ext;
        public string Title { get; }

        /// <summary>A name for the file system, with the object's ID when asked ("Title (ID 0-12).ext").</summary>
        public string GetNameForFileSystem(bool flag) =>
            ObjectFileImpl.Safe(Title) + (flag ? " (ID " + ObjVer.Type + "-" + ObjVer.ID + ")" : "") + (Ext.Length > 0 ? "." + Ext : "");
        public DateTime LastModifiedUtc { get; }
        public DateTime CheckedOutAtUtc { get; }
        public DateTime CreatedUtc { get; }
        public DateTime AccessedByMeUtc { get; }
        public int Class { get; }
        public bool Deleted { get; }
        public string DisplayID { get; }
        public ObjVer ObjVer { get; }
        public bool ObjectCheckedOut { get; }
        public bool ObjectCheckedOutToThisUser { get; }
        public bool ThisVersionCheckedOut { get; }
        public int CheckedOutTo { get; }
        public string CheckedOutToUserName { get; }
        public string CheckedOutToHostName { get; }
        public bool SingleFile { get; }
        public bool HasRelationshipsFromThis { get; }
        public bool HasRelationshipsToThis { get; }
        public bool HasAssignments { get; }
        public bool ThisVersionLatestToThisUser { get; }
        public bool VisibleAfterOperation { get; }
        public MFObjectVersionFlag ObjectVersionFlags { get; }
        public bool IsStub => false;
        public string ObjectGUID { get; }
        public ObjectFiles Files { get; }
    }

    internal sealed class ObjectFileImpl : ObjectFile
    {
        internal ObjectFileImpl(FileData f)
        {
            ID = f.ID; Version = f.Version; Title = f.Title; Extension = f.Ext; FileGUID = f.Guid; LogicalSize = f.Data.Length;
            ChangeTimeUtc = LastWriteTimeUtc = f.Changed;
        }

        public DateTime ChangeTimeUtc { get; }
        public string FileGUID { get; }
        public FileVer FileVer => new FileVerClass { ID = ID, Version = Version };
        public int ID { get; }
        public long LogicalSize { get; }
        public string Title { get; }
        public int Version { get; }
        public string Extension { get; }
        public string GetNameForFileSystem() => Safe(Title) + (Extension.Length > 0 ? "." + Extension : "");
        public DateTime LastWriteTimeUtc { get; }

        internal static string Safe(string name) => new string((name ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' || c == '/' ? '_' : c).ToArray());
    }

    internal sealed class ObjectFiles_ : Coll<ObjectFile>, ObjectFiles { internal ObjectFiles_(IEnumerable<ObjectFile> f) : base(f) { } }
}
