// Part of the stand-in for the document server and its client API (CyviRelAPI): one vault's data
// (users, structure, views, objects with versions and files), read from the data file and kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace CyviRelAPI
{
    internal sealed class UserData { internal int ID; internal string Account, Name; internal bool FullControl; internal List<int> Substitutes; }
    internal sealed class GroupData { internal int ID; internal List<int> Members; }

    internal sealed class FileData
    {
        internal int ID, Version;
        internal string Title, Ext, Guid;
        internal byte[] Data = new byte[0];
        internal DateTime Changed;
        internal FileData Copy(int version) => new FileData { ID = ID, Version = version, Title = Title, Ext = Ext, Guid = Guid, Data = Data, Changed = Changed };
    }

    internal sealed class VerData
    {
        internal int Version;
        internal PropertyValuesClass Props = new PropertyValuesClass();
        internal List<FileData> Files = new List<FileData>();
        internal bool SingleFile;
        internal DateTime Modified;
        internal AccessControlListClass Acl;
    }

    internal sealed class ObjData
    {
        internal int Type, ID;
        internal string Guid;
        internal DateTime Created;
        internal bool Deleted;
        internal List<VerData> Versions = new List<VerData>();
        /// <summary>The user who has the object checked out (its latest version), or 0.</summary>
        internal int CheckedOutTo;
        internal string CheckedOutHost;
        internal DateTime CheckedOutAt;
        internal VerData Latest => Versions[Versions.Count - 1];
        internal VerData Ver(int version) => version < 0 ? Latest
            : Versions.FirstOrDefault(v => v.Version == version) ?? throw Err.Missing("Object version", Type + "-" + ID + "-" + version);
    }

    internal sealed class VaultData
    {
        internal string Guid, Name;
        internal readonly List<UserData> Users = new List<UserData>();
        internal readonly List<GroupData> Groups = new List<GroupData>();
        internal readonly List<ObjTypeData> Types = new List<ObjTypeData>();
        internal readonly List<ClassData> Classes = new List<ClassData>();
        internal readonly List<ClassGroupData> ClassGroups = new List<ClassGroupData>();
        internal readonly List<PropDefData> PropDefs = new List<PropDefData>();
        internal readonly List<WorkflowData> Workflows = new List<WorkflowData>();
        internal readonly List<NamedAclData> Acls = new List<NamedAclData>();
        internal readonly List<ViewClass> Views = new List<ViewClass>();
        internal readonly Dictionary<int, int> ViewOwner = new Dictionary<int, int>();
        internal readonly List<ObjData> Objects = new List<ObjData>();
        internal readonly Dictionary<int, List<ObjData>> Favorites = new Dictionary<int, List<ObjData>>();
        internal readonly Dictionary<string, DateTime> Accessed = new Dictionary<string, DateTime>();
        internal readonly Dictionary<string, FolderUIState> UIStates = new Dictionary<string, FolderUIState>();
        internal int NextFileID = 1, NextViewID = 1000, NextSession;
        internal readonly Dictionary<int, byte[]> Downloads = new Dictionary<int, byte[]>();
        internal readonly Dictionary<int, System.IO.MemoryStream> Uploads = new Dictionary<int, System.IO.MemoryStream>();
        internal ReportCredentials Report = new ReportCredentials();

        internal readonly Dictionary<string, byte[]> Icons;

        internal VaultData(XElement x, Dictionary<string, byte[]> icons)
        {
            Icons = icons;
            Guid = Server.Str(x, "guid"); Name = Server.Str(x, "name");
            foreach (var e in x.Elements("user"))
                Users.Add(new UserData
                {
                    ID = Server.Int(e, "id"), Account = Server.Str(e, "account"), Name = Server.Str(e, "name"), FullControl = Server.Bool(e, "fullcontrol"),
                    Substitutes = Ids(Server.Str(e, "substitutes", "")),
                });
            foreach (var e in x.Elements("reportcredentials"))
                Report = new ReportCredentials { ExtAccount = Server.Bool(e, "external"), UserName = Server.Str(e, "user", ""), Password = Server.Str(e, "password", ""), Domain = Server.Str(e, "domain", "") };
            foreach (var e in x.Elements("group"))
                Groups.Add(new GroupData { ID = Server.Int(e, "id"), Members = Ids(Server.Str(e, "members", "")) });
            foreach (var e in x.Elements("acl")) Acls.Add(new NamedAclData(e));
            foreach (var e in x.Elements("objtype").Concat(x.Elements("valuelist"))) Types.Add(new ObjTypeData(this, e));
            foreach (var e in x.Elements("propertydef")) PropDefs.Add(new PropDefData(this, e));
            foreach (var e in x.Elements("workflow")) Workflows.Add(new WorkflowData(e));
            foreach (var e in x.Elements("class")) Classes.Add(new ClassData(this, e));
            foreach (var e in x.Elements("classgroup")) ClassGroups.Add(new ClassGroupData(e));
            foreach (var e in x.Elements("view")) Views.Add(ReadView(e));
            foreach (var e in x.Elements("object")) Objects.Add(ReadObject(e));
        }

        internal static List<int> Ids(string text) =>
            text.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToList();

        internal UserData User(int id) => Users.FirstOrDefault(u => u.ID == id) ?? throw Err.Missing("User", id);
        internal ObjTypeData Type(int id) => Types.FirstOrDefault(t => t.ID == id) ?? throw Err.Missing("Object type or value list", id);
        internal ClassData Class(int id) => Classes.FirstOrDefault(c => c.ID == id) ?? throw Err.Missing("Class", id);
        internal PropDefData PropDef(int id) => PropDefs.FirstOrDefault(p => p.ID == id) ?? throw Err.Missing("Property definition", id);
        internal WorkflowData Workflow(int id) => Workflows.FirstOrDefault(w => w.ID == id) ?? throw Err.Missing("Workflow", id);
        internal NamedAclData Acl(int id) => Acls.FirstOrDefault(a => a.ID == id) ?? throw Err.Missing("Named access control list", id);

        internal ObjData Object(int type, int id) =>
            Objects.FirstOrDefault(o => o.Type == type && o.ID == id) ?? throw Err.Missing("Object", type + "-" + id);

        internal bool InGroup(int userId, int groupId) => Groups.Any(g => g.ID == groupId && g.Members.Contains(userId));

        /// <summary>A typed value for the property definition from the text of the data file.</summary>
        internal PropertyValueClass Parse(int propertyDef, string text)
        {
            var t = PropDef(propertyDef).DataType;
            return PropertyValueClass.Of(propertyDef, t, string.IsNullOrEmpty(text) && t != MFDataType.MFDatatypeText ? null : text);
        }

        ViewClass ReadView(XElement e)
        {
            var view = new ViewClass
            {
                ID = Server.Int(e, "id"), Name = Server.Str(e, "name"), Common = Server.Bool(e, "common", true), Visible = Server.Bool(e, "visible", true),
                ViewType = MFViewType.MFViewTypeFilter,
            };
            if (e.Attribute("parent") != null) { view.HasParent = true; view.Parent = Server.Int(e, "parent"); }
            foreach (var c in e.Elements("condition")) view.SearchConditions.Add(-1, ReadCondition(c));
            foreach (var l in e.Elements("level"))
            {
                var expr = new ExpressionClass();
                expr.SetPropertyValueExpression(Server.Int(l, "property"), MFParentChildBehavior.MFParentChildBehaviorNone);
                ((ExpressionExsImpl)view.Levels).L.Add(new ExpressionExImpl { Expression = expr, NULLFolderName = Server.Str(l, "nullname", "(empty)"), ShowNULLFolderContentsOnThisLevel = true });
            }
            return view;
        }

        SearchCondition ReadCondition(XElement c)
        {
            var sc = new SearchConditionClass();
            sc.ConditionType = (MFConditionType)Enum.Parse(typeof(MFConditionType), "MFConditionType" + Server.Str(c, "op", "Equal"));
            var value = Server.Str(c, "value");
            if (c.Attribute("status") != null)
            {
                var status = (MFStatusType)Enum.Parse(typeof(MFStatusType), "MFStatusType" + Server.Str(c, "status"));
                sc.Expression.SetStatusValueExpression(status);
                sc.TypedValue.SetValue(status == MFStatusType.MFStatusTypeDeleted ? MFDataType.MFDatatypeBoolean
                    : status == MFStatusType.MFStatusTypeObjectID ? MFDataType.MFDatatypeInteger : MFDataType.MFDatatypeLookup, value);
            }
            else
            {
                int pd = Server.Int(c, "property");
                sc.Expression.SetPropertyValueExpression(pd, MFParentChildBehavior.MFParentChildBehaviorNone);
                sc.TypedValue = Parse(pd, value).TypedValue;
            }
            return sc;
        }

        ObjData ReadObject(XElement e)
        {
            var o = new ObjData
            {
                Type = Server.Int(e, "type"), ID = Server.Int(e, "id"), Guid = Server.Str(e, "guid") ?? System.Guid.NewGuid().ToString("B").ToUpperInvariant(),
                Created = DateTime.Parse(Server.Str(e, "created", "2026-01-01T00:00:00Z"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
            };
            var v = new VerData { Version = 1, Modified = o.Created };
            int user = Server.Int(e, "createdby", Users[0].ID);
            v.Props.Put(Parse(100, Server.Str(e, "class", "0")));
            foreach (var p in e.Elements("prop")) v.Props.Put(Parse(Server.Int(p, "id"), p.Value));
            foreach (var f in e.Elements("file"))
                v.Files.Add(new FileData
                {
                    ID = NextFileID++, Version = 1, Title = Server.Str(f, "name"), Ext = Server.Str(f, "ext", ""), Changed = o.Created,
                    Data = Encoding.UTF8.GetBytes(f.Value), Guid = System.Guid.NewGuid().ToString("B").ToUpperInvariant(),
                });
            v.SingleFile = Server.Bool(e, "singlefile", v.Files.Count == 1);
            var cls = Class(v.Props.Find(100).TV.GetLookupID());
            v.Acl = Acl(Server.Int(e, "acl", cls.DefaultAcl)).Copy(true);
            if (cls.WorkflowID != 0 && v.Props.Find(38) == null)
            {
                v.Props.Put(PropertyValueClass.Of(38, MFDataType.MFDatatypeLookup, cls.WorkflowID));
                v.Props.Put(PropertyValueClass.Of(39, MFDataType.MFDatatypeLookup, Workflow(cls.WorkflowID).States[0].ID));
            }
            Stamp(v, user, o.Created, true);
            o.Versions.Add(v);
            return o;
        }

        /// <summary>The server-maintained properties of a version: created, last modified (by), single file.</summary>
        internal void Stamp(VerData v, int user, DateTime when, bool created)
        {
            v.Modified = when;
            if (created)
            {
                v.Props.Put(PropertyValueClass.Of(20, MFDataType.MFDatatypeTimestamp, when));
                v.Props.Put(PropertyValueClass.Of(25, MFDataType.MFDatatypeLookup, user));
            }
            v.Props.Put(PropertyValueClass.Of(21, MFDataType.MFDatatypeTimestamp, when));
            v.Props.Put(PropertyValueClass.Of(23, MFDataType.MFDatatypeLookup, user));
            v.Props.Put(PropertyValueClass.Of(22, MFDataType.MFDatatypeBoolean, v.SingleFile));
        }

        internal string Title(VerData v)
        {
            var cls = Classes.FirstOrDefault(c => c.ID == (v.Props.Find(100)?.TV.Lookups.FirstOrDefault()?.Item ?? 0));
            return v.Props.Find(cls?.NamePropertyDef ?? 0)?.TypedValue.DisplayValue ?? v.Props.Find(0)?.TypedValue.DisplayValue ?? "";
        }

        /// <summary>The items of a value list: its own, or those the structure or the objects give.</summary>
        internal List<ValueListItemClass> Items(int listId)
        {
            var type = Type(listId);
            switch (type.Builtin)
            {
                case "classes": return Classes.Select(c => Item(listId, c.ID, c.Name)).ToList();
                case "users": return Users.Select(u => Item(listId, u.ID, u.Name)).ToList();
                case "workflows": return Workflows.Select(w => Item(listId, w.ID, w.Name)).ToList();
                case "states": return Workflows.SelectMany(w => w.States).Select(s => Item(listId, s.ID, s.Name)).ToList();
            }
            if (type.RealObjectType)
                return Objects.Where(o => o.Type == listId).Select(o => { var i = Item(listId, o.ID, Title(o.Latest)); i.Deleted = o.Deleted; return i; }).ToList();
            return type.Items;
        }

        static ValueListItemClass Item(int list, int id, string name) =>
            new ValueListItemClass { ValueListID = list, ID = id, Name = name, DisplayID = id.ToString(CultureInfo.InvariantCulture) };

        /// <summary>Fills in the names of the lookups of a value, as the server shows them.</summary>
        internal void Resolve(PropertyValueClass pv)
        {
            var pd = PropDefs.FirstOrDefault(p => p.ID == pv.PropertyDef);
            if (pd == null || !pv.TV.IsLookup) return;
            var items = Items(pd.ValueList);
            foreach (var l in pv.TV.Lookups)
            {
                var item = items.FirstOrDefault(i => i.ID == l.Item);
                l.DisplayValue = item?.Name ?? "(deleted or hidden: " + l.Item + ")";
                l.Deleted = item == null || item.Deleted;
            }
        }
    }
}
