// Part of the stand-in for the document server and its client API (CyviRelAPI): reading and setting an
// object's properties, its workflow state, version comments and assignments.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRelAPI
{
    internal sealed partial class VaultImpl : VaultObjectPropertyOperations
    {
        /// <summary>Automatic permissions come from no property value in this vault: the ACL has no automatic component.</summary>
        public AccessControlList GenerateAutomaticPermissionsFromPropertyValues(PropertyValues values) => new AccessControlListClass();

        /// <summary>
        /// This stub ignores the signing vault and applies the state change as SetWorkflowState
        /// does, so it never asks for or records a signature.
        /// </summary>
        public ObjectVersionAndProperties SetWorkflowStateEx(ObjVer objVer, ObjectVersionWorkflowState state, Vault signingVaultOrNull) =>
            SetWorkflowState(objVer, state);

        /// <summary>Sets workflow and state (-102 is the workflow's first state) along an allowed transition, and the comment.</summary>
        public ObjectVersionAndProperties SetWorkflowState(ObjVer objVer, ObjectVersionWorkflowState state)
        {
            return Modify(objVer, v =>
            {
                var wfValue = (TypedValueClass)state.Workflow.TypedValue;
                int wfId = !wfValue.IsNULL() ? wfValue.GetLookupID() : v.Props.Find(38)?.TV.Lookups.FirstOrDefault()?.Item ?? 0;
                if (wfId == 0) throw Err.E(Err.Invalid, "The object has no workflow.");
                var wf = V.Workflow(wfId);
                var current = v.Props.Find(39)?.TV.Lookups.FirstOrDefault()?.Item;
                var stateValue = (TypedValueClass)state.State.TypedValue;
                int to = stateValue.IsNULL() || stateValue.GetLookupID() == -102 ? wf.States[0].ID : stateValue.GetLookupID();
                if (!wf.States.Any(s => s.ID == to)) throw Err.Missing("State", to);
                bool sameWorkflow = v.Props.Find(38)?.TV.Lookups.FirstOrDefault()?.Item == wfId;
                if (sameWorkflow && current.HasValue && current != to && !wf.Transitions.Any(t => t.From == current && t.To == to))
                    throw Err.E(Err.AccessDenied, "No state transition leads from state " + current + " to state " + to + ".");
                v.Props.Put(PropertyValueClass.Of(38, MFDataType.MFDatatypeLookup, wfId));
                v.Props.Put(PropertyValueClass.Of(39, MFDataType.MFDatatypeLookup, to));
                if (state.VersionComment?.TypedValue != null && !state.VersionComment.TypedValue.IsNULL())
                    v.Props.Put(PropertyValueClass.Of(33, MFDataType.MFDatatypeMultiLineText, state.VersionComment.TypedValue.DisplayValue));
            });
        }

        public ObjectVersionWorkflowState GetWorkflowState(ObjVer objVer)
        {
            lock (Server.Gate)
            {
                var props = Props(Ver(objVer));
                Func<int, MFDataType, PropertyValue> pick = (id, t) => props.Find(id) ?? PropertyValueClass.Of(id, t, null);
                return new ObjectVersionWorkflowStateClass
                {
                    Workflow = pick(38, MFDataType.MFDatatypeLookup), State = pick(39, MFDataType.MFDatatypeLookup), VersionComment = pick(33, MFDataType.MFDatatypeMultiLineText),
                };
            }
        }

        public PropertyValues GetProperties(ObjVer objVer, bool optionalFlagFalse = false)
        {
            lock (Server.Gate) return Props(Ver(objVer));
        }

        public PropertyValuesForDisplay GetPropertiesForDisplay(ObjVer objVer, bool optionalFlagFalse = false)
        {
            lock (Server.Gate) return new ForDisplay_(Props(Ver(objVer)).L.Select(p => new ForDisplay { PropertyValue = p }));
        }

        public PropertyValue GetProperty(ObjVer objVer, int propertyDefId)
        {
            lock (Server.Gate) return Props(Ver(objVer)).SearchForProperty(propertyDefId);
        }

        public PropertyValuesOfMultipleObjects GetPropertiesOfMultipleObjects(ObjVers objVers)
        {
            lock (Server.Gate) return new OfMultiple(((ObjVersClass)objVers).L.Select(ov => Props(Ver(ov))));
        }

        public ObjectVersionAndProperties SetAllProperties(ObjVer objVer, bool flagAlwaysTrue, PropertyValues values) => Replace(objVer, values, null);

        /// <summary>Sets each object's values; its other properties stay only if the request lists them as kept.</summary>
        public ObjectVersionAndPropertiesOfMultipleObjects SetPropertiesOfMultipleObjects(SetPropertiesParamsOfMultipleObjects paramsList) =>
            new OVPs(((SetPropertiesParamsOfMultipleObjectsClass)paramsList).L.Cast<SetPropertiesParamsClass>().Select(p => Replace(p.ObjVer, p.Values, p.Keep)).ToList());

        ObjectVersionAndProperties Replace(ObjVer objVer, PropertyValues values, IDs keep)
        {
            var given = ((PropertyValuesClass)values).L;
            var kept = keep == null ? new List<int>() : ((IDsClass)keep).L;
            return Modify(objVer, v =>
            {
                v.Props.L.RemoveAll(p => !ServerProps.Contains(p.PropertyDef) && p.PropertyDef != 100 && !kept.Contains(p.PropertyDef) && !given.Any(g => g.PropertyDef == p.PropertyDef));
                foreach (PropertyValueClass pv in given) Put(v, pv);
            });
        }

        public ObjectVersionAndProperties SetProperty(ObjVer objVer, PropertyValue value) => Modify(objVer, v => Put(v, (PropertyValueClass)value));

        public ObjectVersionAndProperties SetProperties(ObjVer objVer, PropertyValues values) =>
            Modify(objVer, v => { foreach (PropertyValueClass pv in ((PropertyValuesClass)values).L) Put(v, pv); });

        public ObjectVersionAndProperties RemoveProperty(ObjVer objVer, int propertyDefId) =>
            Modify(objVer, v =>
            {
                if (propertyDefId == 100 || ServerProps.Contains(propertyDefId)) throw Err.E(Err.Invalid, "The property " + propertyDefId + " cannot be removed.");
                v.Props.L.RemoveAll(p => p.PropertyDef == propertyDefId);
            });

        /// <summary>Moves this user (or the user they substitute) from "assigned to" (44) to "completed by" (45).</summary>
        public ObjectVersionAndProperties MarkAssignmentComplete(ObjVer objVer)
        {
            return Modify(objVer, v =>
            {
                var assigned = v.Props.Find(44)?.TV.Lookups ?? new List<Lookup>();
                var mine = assigned.FirstOrDefault(l => l.Item == User.ID || IsLoggedOnUserSubstituteOfUser(l.Item))
                    ?? throw Err.E(Err.AccessDenied, "The assignment is not assigned to this user.");
                v.Props.Put(PropertyValueClass.Of(44, MFDataType.MFDatatypeMultiSelectLookup, assigned.Where(l => l != mine).Select(l => l.Item).ToArray()));
                var done = (v.Props.Find(45)?.TV.Lookups ?? new List<Lookup>()).Select(l => l.Item).Concat(new[] { mine.Item }).ToArray();
                v.Props.Put(PropertyValueClass.Of(45, MFDataType.MFDatatypeMultiSelectLookup, done));
            });
        }

        public ObjectVersionAndProperties SetVersionComment(ObjVer objVer, PropertyValue commentPV33) =>
            Modify(objVer, v => v.Props.Put(PropertyValueClass.Of(33, MFDataType.MFDatatypeMultiLineText, commentPV33.TypedValue.DisplayValue)));

        public VersionComments GetVersionCommentHistory(ObjVer objVer)
        {
            lock (Server.Gate)
            {
                var o = Find(objVer);
                var last = LatestFor(o);
                return new Comments(o.Versions.Where(v => v.Version <= last.Version && v.Props.Find(33) != null && !v.Props.Find(33).TV.IsEmpty()).Reverse().Select(v =>
                {
                    var p = Props(v);
                    return new Comment { ObjVer = ObjVerClass.Of(o.Type, o.ID, v.Version), LastModifiedBy = p.Find(23), StatusChanged = p.Find(21), VersionComment = p.Find(33) };
                }));
            }
        }

        sealed class ForDisplay : PropertyValueForDisplay
        {
            public int PropertyDef => PropertyValue.PropertyDef;
            public PropertyValue PropertyValue { get; set; }
            public MFContentType ContentType => MFContentType.MFContentTypeUnspecified;
        }

        sealed class Comment : VersionComment
        {
            public PropertyValue LastModifiedBy { get; set; }
            public PropertyValue StatusChanged { get; set; }
            public PropertyValue VersionComment { get; set; }
            public ObjVer ObjVer { get; set; }
        }

        sealed class ForDisplay_ : Coll<PropertyValueForDisplay>, PropertyValuesForDisplay { internal ForDisplay_(IEnumerable<PropertyValueForDisplay> p) : base(p) { } }
        sealed class OfMultiple : Coll<PropertyValues>, PropertyValuesOfMultipleObjects { internal OfMultiple(IEnumerable<PropertyValues> p) : base(p) { } }
        sealed class OVPs : Coll<ObjectVersionAndProperties>, ObjectVersionAndPropertiesOfMultipleObjects { internal OVPs(IEnumerable<ObjectVersionAndProperties> p) : base(p) { } }
        sealed class Comments : Coll<VersionComment>, VersionComments { internal Comments(IEnumerable<VersionComment> c) : base(c) { } }
    }
}
