// Part of the stand-in for the document server and its client API (CyviRelAPI): the vault structure
// (object types and value lists, classes, property definitions, workflows) as read from the data file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CyviRelAPI
{
    internal sealed class ObjTypeData : ObjType
    {
        readonly VaultData vault;
        internal readonly List<ValueListItemClass> Items = new List<ValueListItemClass>();
        internal string Builtin, IconName;
        internal int Acl;
        /// <summary>The property through which the objects of this type, when it has an owner, refer to their owner (-1: none).</summary>
        internal int OwnerProp;

        internal ObjTypeData(VaultData v, XElement e)
        {
            vault = v;
            ID = Server.Int(e, "id"); NameSingular = Server.Str(e, "name"); NamePlural = Server.Str(e, "plural", NameSingular);
            RealObjectType = e.Name == "objtype"; CanHaveFiles = Server.Bool(e, "files"); Builtin = Server.Str(e, "items"); IconName = Server.Str(e, "icon");
            OwnerType = Server.Int(e, "owner"); Hierarchical = Server.Bool(e, "hierarchical"); Acl = Server.Int(e, "acl", 1);
            OwnerProp = Server.Int(e, "ownerprop", -1); External = Server.Bool(e, "external");
            foreach (var i in e.Elements("item"))
            {
                var item = new ValueListItemClass { ValueListID = ID, ID = Server.Int(i, "id"), Name = Server.Str(i, "name") };
                item.DisplayID = item.ID.ToString();
                if (i.Attribute("owner") != null) { item.HasOwner = true; item.OwnerID = Server.Int(i, "owner"); }
                if (i.Attribute("parent") != null) { item.HasParent = true; item.ParentID = Server.Int(i, "parent"); }
                byte[] icon;
                if (v.Icons.TryGetValue(Server.Str(i, "icon", ""), out icon)) item.Icon = icon;
                Items.Add(item);
            }
        }

        public string NameSingular { get; }
        public string NamePlural { get; }
        public int ID { get; }
        public bool CanHaveFiles { get; }
        public bool HasOwnerType => OwnerType != 0;
        public bool Hierarchical { get; }
        public int OwnerType { get; }
        public bool RealObjectType { get; }
        public bool ShowCreationCommandInTaskPane => RealObjectType;
        public bool AllowAdding => Builtin == null;
        public int DefaultPropertyDef => vault.PropDefs.FirstOrDefault(p => p.ValueList == ID && p.DataType == MFDataType.MFDatatypeLookup)?.ID ?? 0;
        /// <summary>The property through which the objects of the type this type owns refer to their owner: what sub-objects are found by (-1: none).</summary>
        public int OwnerPropertyDef => vault.Types.FirstOrDefault(t => t.HasOwnerType && t.OwnerType == ID)?.OwnerProp ?? -1;
        public bool External { get; }
        public IDs ReadOnlyPropertiesDuringUpdate => new IDsClass();
        public IDs ReadOnlyPropertiesDuringInsert => new IDsClass();
        public ObjectTypeTargetsForBrowsing ObjectTypeTargetsForBrowsing => new Targets();
        public Array Icon { get { byte[] icon; return vault.Icons.TryGetValue(IconName ?? "", out icon) ? icon : vault.Icons.Values.FirstOrDefault(); } }
        public AccessControlList AccessControlList => vault.Acl(Acl).Copy(false);
        public AccessControlList DefaultAccessControlList => vault.Acl(Acl).Copy(true);
        sealed class Targets : Coll<ObjectTypeTargetForBrowsing>, ObjectTypeTargetsForBrowsing { }
    }

    internal sealed class ClassData : ObjectClass
    {
        readonly VaultData vault;
        internal int WorkflowID, DefaultAcl;
        readonly List<Assoc> props = new List<Assoc>();

        internal ClassData(VaultData v, XElement e)
        {
            vault = v;
            ID = Server.Int(e, "id"); Name = Server.Str(e, "name"); ObjectType = Server.Int(e, "type");
            WorkflowID = Server.Int(e, "workflow"); ForceWorkflow = Server.Bool(e, "forceworkflow");
            NamePropertyDef = Server.Int(e, "nameprop"); DefaultAcl = Server.Int(e, "acl", 1);
            props.Add(new Assoc { PropertyDef = NamePropertyDef, Required = true });
            foreach (var p in e.Elements("prop")) props.Add(new Assoc { PropertyDef = Server.Int(p, "id"), Required = Server.Bool(p, "required") });
        }

        public string Name { get; }
        public int ID { get; }
        public int ObjectType { get; }
        public int Workflow => WorkflowID;
        public int NamePropertyDef { get; }
        public bool ForceWorkflow { get; }
        public AccessControlList AccessControlList => vault.Acl(1).Copy(false);
        public AccessControlList ACLForObjects => vault.Acl(DefaultAcl).Copy(true);
        public AssociatedPropertyDefs AssociatedPropertyDefs => new Assocs(props);
        public AutomaticPermissions AutomaticPermissionsForObjects => new AutoPerms { NamedACL = vault.Acl(DefaultAcl) };

        sealed class Assoc : AssociatedPropertyDef { public int PropertyDef { get; set; } public bool Required { get; set; } }
        sealed class Assocs : Coll<AssociatedPropertyDef>, AssociatedPropertyDefs { internal Assocs(IEnumerable<Assoc> a) : base(a) { } }

        sealed class AutoPerms : AutomaticPermissions
        {
            public bool CanDeactivate => true;
            public bool IsBasedOnObjectACL => false;
            public bool IsDefault => true;
            public NamedACL NamedACL { get; set; }
        }
    }

    internal sealed class ClassGroupData : ClassGroup
    {
        internal readonly int ObjectType;
        readonly List<int> members;
        internal ClassGroupData(XElement e) { ObjectType = Server.Int(e, "type"); Name = Server.Str(e, "name"); members = VaultData.Ids(Server.Str(e, "members", "")); }
        public string Name { get; }
        public IDs Members { get { var ids = new IDsClass(); ids.L.AddRange(members); return ids; } }
    }

    internal sealed class PropDefData : PropertyDef
    {
        readonly VaultData vault;

        internal PropDefData(VaultData v, XElement e)
        {
            vault = v;
            ID = Server.Int(e, "id"); Name = Server.Str(e, "name");
            DataType = (MFDataType)Enum.Parse(typeof(MFDataType), "MFDatatype" + Server.Str(e, "type", "Text"));
            ValueList = Server.Int(e, "list"); ObjectType = Server.Int(e, "objtype");
            Predefined = Server.Bool(e, "builtin", ID < 1000);
            AutomaticValueType = e.Attribute("auto") != null ? MFAutomaticValueType.MFAutomaticValueTypeAutoNumberSimple : MFAutomaticValueType.MFAutomaticValueTypeNone;
            AutomaticValue = Server.Str(e, "auto", "");
        }

        public AccessControlList AccessControlList => vault.Acl(1).Copy(false);
        /// <summary>
        /// Fixed to true in this stub; the client API reads it from the settings of the property
        /// definition.
        /// </summary>
        public bool AllObjectTypes => true;
        public string AutomaticValue { get; }
        public MFAutomaticValueType AutomaticValueType { get; }
        public bool BasedOnValueList => DataType == MFDataType.MFDatatypeLookup || DataType == MFDataType.MFDatatypeMultiSelectLookup;
        public MFContentType ContentType => MFContentType.MFContentTypeUnspecified;
        public MFDataType DataType { get; }
        public int DependencyPD => 0;
        public MFDependencyRelation DependencyRelation => MFDependencyRelation.MFDependencyRelationNone;
        public string GUID => "{" + new Guid(ID, 0, 0, new byte[8]).ToString().ToUpperInvariant() + "}";
        public int ID { get; }
        public string Name { get; }
        public int ObjectType { get; }
        public OwnerPropertyDef OwnerPropertyDef => new Owner();
        public bool Predefined { get; }
        public bool SortAscending => true;
        /// <summary>
        /// Always empty in this stub; the client API returns the filter defined for the property.
        /// </summary>
        public SearchConditions StaticFilter => new SearchConditionsClass();
        public bool ThisIsConflictPD => false;
        public bool ThisIsDefaultPD => BasedOnValueList && vault.Types.Any(t => t.ID == ValueList && t.DefaultPropertyDef == ID);
        public bool ThisIsOwnerPD => vault.Types.Any(t => t.HasOwnerType && t.OwnerProp == ID);
        public MFUpdateType UpdateType => MFUpdateType.MFUpdateTypeNormal;
        public int ValueList { get; }
        public MFValueListSortingType ValueListSortingType => MFValueListSortingType.MFValueListSortingTypeByName;

        sealed class Owner : OwnerPropertyDef
        {
            public int ID => 0;
            public MFDependencyRelation DependencyRelation => MFDependencyRelation.MFDependencyRelationNone;
            public bool IsRelationFiltering => false;
        }
    }

    internal sealed class StateData : State { public int ID { get; set; } public string Name { get; set; } }

    internal sealed class Transition : StateTransitionSignatureSettings
    {
        internal int From, To;
        public string Meaning { get; set; }
        public string Reason { get; set; }
    }

    internal sealed class WorkflowData : Workflow
    {
        public int ID { get; }
        public string Name { get; }
        internal readonly List<StateData> States;
        internal readonly List<Transition> Transitions;

        internal WorkflowData(XElement e)
        {
            ID = Server.Int(e, "id"); Name = Server.Str(e, "name"); ObjectClass = Server.Int(e, "class", -3);
            States = e.Elements("state").Select(s => new StateData { ID = Server.Int(s, "id"), Name = Server.Str(s, "name") }).ToList();
            Transitions = e.Elements("transition").Select(t => new Transition
            {
                From = Server.Int(t, "from"), To = Server.Int(t, "to"), Meaning = Server.Str(t, "meaning", ""), Reason = Server.Str(t, "reason", ""),
            }).ToList();
        }

        /// <summary>-3 when the workflow is for any class.</summary>
        public int ObjectClass { get; }

        /// <summary>All states (current null), the first state (current NULL), or the current one and those a transition reaches.</summary>
        internal IEnumerable<StateData> Reachable(TypedValue current)
        {
            if (current == null) return States;
            if (current.IsNULL()) return States.Take(1);
            int from = current.GetLookupID();
            return States.Where(s => s.ID == from || Transitions.Any(t => t.From == from && t.To == s.ID));
        }
    }

    internal sealed class States_ : Coll<State>, States { internal States_(IEnumerable<State> s) : base(s) { } }
    internal sealed class Workflows_ : Coll<Workflow>, Workflows { internal Workflows_(IEnumerable<Workflow> w) : base(w) { } }
    internal sealed class ValueListItems_ : Coll<ValueListItem>, ValueListItems, ValueListItemSearchResults
    {
        internal ValueListItems_(IEnumerable<ValueListItem> items, bool more = false) : base(items) { MoreResults = more; }
        public bool MoreResults { get; }
    }
}
