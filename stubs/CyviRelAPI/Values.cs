// Part of the stand-in for the document server and its client API (CyviRelAPI): the value types that
// callers create (typed values, lookups, property values, object and file identifiers) and their collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyviRelAPI
{
    public class TypedValueClass : TypedValue
    {
        internal MFDataType T = MFDataType.MFDatatypeUninitialized;
        /// <summary>null is NULL; lookups are kept as a list of LookupClass for both lookup data types.</summary>
        internal object V;

        internal bool IsLookup => T == MFDataType.MFDatatypeLookup || T == MFDataType.MFDatatypeMultiSelectLookup;
        internal List<Lookup> Lookups => V as List<Lookup> ?? new List<Lookup>();

        public MFDataType DataType { get => T; }

        public string DisplayValue
        {
            get
            {
                if (V == null) return "";
                switch (T)
                {
                    case MFDataType.MFDatatypeLookup:
                    case MFDataType.MFDatatypeMultiSelectLookup:
                        return string.Join("; ", Lookups.Select(l => l.DisplayValue ?? ""));
                    case MFDataType.MFDatatypeBoolean: return (bool)V ? "Yes" : "No";
                    case MFDataType.MFDatatypeDate: return ((DateTime)V).ToShortDateString();
                    case MFDataType.MFDatatypeTime: return ((DateTime)V).ToLongTimeString();
                    case MFDataType.MFDatatypeTimestamp:
                    case MFDataType.MFDatatypeFILETIME:
                        return ((DateTime)V).ToShortDateString() + " " + ((DateTime)V).ToShortTimeString();
                    case MFDataType.MFDatatypeFloating: return ((double)V).ToString(CultureInfo.CurrentCulture);
                    default: return Convert.ToString(V, CultureInfo.CurrentCulture);
                }
            }
        }

        public object Value
        {
            get
            {
                if (!IsLookup || V == null) return V;
                var ids = Lookups.Select(l => l.Item).ToArray();
                return T == MFDataType.MFDatatypeLookup ? (object)ids.FirstOrDefault() : ids;
            }
        }

        public bool IsNULL() => V == null || (IsLookup && Lookups.Count == 0);
        public bool IsEmpty() => V == null || (V is string s && s.Length == 0) || (IsLookup && Lookups.Count == 0);
        public bool IsUninitialized() => T == MFDataType.MFDatatypeUninitialized;
        public Lookup GetValueAsLookup() => IsLookup && Lookups.Count > 0 ? ((LookupClass)Lookups[0]).Clone() : null;
        public Lookups GetValueAsLookups()
        {
            var result = new LookupsClass();
            foreach (var l in Lookups) result.Add(-1, l);
            return result;
        }

        public int GetLookupID()
        {
            if (!IsLookup || Lookups.Count == 0) throw Err.E(Err.Invalid, "The value is not a lookup.");
            return Lookups[0].Item;
        }

        public void SetValue(MFDataType dataType, object value)
        {
            T = dataType;
            V = Coerce(dataType, value);
        }

        public void SetValueToNULL(MFDataType dataType) { T = dataType; V = null; }
        public void SetValueToLookup(Lookup lookup) => SetValue(MFDataType.MFDatatypeLookup, lookup);
        public void SetValueToMultiSelectLookup(Lookups lookups) => SetValue(MFDataType.MFDatatypeMultiSelectLookup, lookups);

        internal TypedValueClass Clone() => new TypedValueClass { T = T, V = IsLookup && V != null ? (object)Copy(Lookups) : V };

        static List<Lookup> Copy(IEnumerable lookups) => lookups.Cast<Lookup>().Select(l => (Lookup)((LookupClass)l).Clone()).ToList();

        internal static object Coerce(MFDataType t, object v)
        {
            if (v == null || v is DBNull) return null;
            var ci = CultureInfo.InvariantCulture;
            switch (t)
            {
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeMultiLineText:
                    return System.Convert.ToString(v, ci);
                case MFDataType.MFDatatypeInteger: return System.Convert.ToInt32(v, ci);
                case MFDataType.MFDatatypeInteger64: return System.Convert.ToInt64(v, ci);
                case MFDataType.MFDatatypeFloating: return System.Convert.ToDouble(v, ci);
                case MFDataType.MFDatatypeBoolean: return System.Convert.ToBoolean(v, ci);
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeTimestamp:
                case MFDataType.MFDatatypeFILETIME:
                    var d = v is DateTime dt ? dt : DateTime.Parse(System.Convert.ToString(v, ci), ci, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    return t == MFDataType.MFDatatypeDate ? d.Date : d;
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    if (v is Lookup one) return Copy(new[] { one });
                    if (v is Lookups many) return Copy(many);
                    var items = v is string text ? text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        : v is IEnumerable seq ? seq.Cast<object>().ToArray() : new[] { v };
                    return items.Select(i => (Lookup)new LookupClass { Item = System.Convert.ToInt32(i, ci) }).ToList();
                default:
                    return v;
            }
        }
    }

    public class LookupClass : Lookup
    {
        public int Item { get; set; }
        public int Version { get; set; } = -1;
        public bool Deleted { get; set; }
        public bool Hidden { get; set; }
        public string DisplayValue { get; set; } = "";
        public string GetFormattedDisplayValue(bool t1, bool t2, bool t3) => DisplayValue;
        internal LookupClass Clone() => (LookupClass)MemberwiseClone();
    }

    public class LookupsClass : Lookups
    {
        internal readonly List<Lookup> L = new List<Lookup>();
        public int Count { get => L.Count; }
        public void Add(int index, Lookup item) { C.Add(L, index, ((LookupClass)item).Clone()); }
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public class PropertyValueClass : PropertyValue
    {
        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; } = new TypedValueClass();
        public TypedValue Value { get => TypedValue; set => TypedValue = value; }
        public string GetValueAsUnlocalizedText() => TypedValue.DisplayValue;
        internal TypedValueClass TV => (TypedValueClass)(TypedValue ?? (TypedValue = new TypedValueClass()));
        internal PropertyValueClass Clone() => new PropertyValueClass { PropertyDef = PropertyDef, TypedValue = TV.Clone() };
        internal static PropertyValueClass Of(int propertyDef, MFDataType type, object value)
        {
            var pv = new PropertyValueClass { PropertyDef = propertyDef };
            pv.TV.SetValue(type, value);
            return pv;
        }
    }

    public class PropertyValuesClass : PropertyValues
    {
        internal readonly List<PropertyValue> L = new List<PropertyValue>();
        public int Count { get => L.Count; }
        public void Add(int index, PropertyValue item) { C.Add(L, index, ((PropertyValueClass)item).Clone()); }
        public void Remove(int index1Based) { C.At(L, index1Based); L.RemoveAt(index1Based - 1); }
        public PropertyValue SearchForProperty(int propertyDefId) => Find(propertyDefId) ?? throw Err.Missing("Property", propertyDefId);
        public PropertyValue this[int Index] { get => C.At(L, Index); }
        public IEnumerator GetEnumerator() => L.GetEnumerator();
        internal PropertyValueClass Find(int id) => (PropertyValueClass)L.FirstOrDefault(p => p.PropertyDef == id);

        /// <summary>Sets or replaces one value, keeping the order.</summary>
        internal void Put(PropertyValueClass pv)
        {
            int i = L.FindIndex(p => p.PropertyDef == pv.PropertyDef);
            if (i < 0) L.Add(pv.Clone()); else L[i] = pv.Clone();
        }

        internal PropertyValuesClass Clone()
        {
            var copy = new PropertyValuesClass();
            foreach (var pv in L) copy.Add(-1, pv);
            return copy;
        }
    }

    public class ObjIDClass : ObjID
    {
        public int ID { get; set; }
        public int Type { get; set; }
        public void SetIDs(int objType, int id) { Type = objType; ID = id; }
    }

    public class ObjVerClass : ObjVer
    {
        public int ID { get; set; }
        public int Type { get; set; }
        public int Version { get; set; } = -1;
        public ObjID ObjID { get => new ObjIDClass { Type = Type, ID = ID }; set { Type = value.Type; ID = value.ID; } }
        public void SetObjIDAndVersion(ObjID objID, int version) { ObjID = objID; Version = version; }
        public void SetIDs(int objType, int id, int version) { Type = objType; ID = id; Version = version; }
        internal static ObjVerClass Of(int type, int id, int version) => new ObjVerClass { Type = type, ID = id, Version = version };
    }

    public class ObjVersClass : ObjVers
    {
        internal readonly List<ObjVer> L = new List<ObjVer>();
        public void Add(int index, ObjVer item) { C.Add(L, index, ObjVerClass.Of(item.Type, item.ID, item.Version)); }
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public class FileVerClass : FileVer
    {
        public int ID { get; set; }
        public int Version { get; set; } = -1;
    }

    public class IDsClass : IDs
    {
        internal readonly List<int> L = new List<int>();
        public int Count { get => L.Count; }
        public void Add(int index, int id) { C.Add(L, index, id); }
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public class SourceObjectFilesClass : SourceObjectFiles
    {
        internal readonly List<string[]> L = new List<string[]>();
        public int Count { get => L.Count; }
        public void AddEmptyFile(string title, string extension) { L.Add(new[] { title, extension }); }
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public class SetPropertiesParamsClass : SetPropertiesParams
    {
        internal ObjVer ObjVer;
        internal PropertyValues Values;
        internal IDs Keep;

        /// <summary>
        /// The flags, the ACL mode and the ACL are ignored in this stub, so nothing here applies or
        /// enforces permissions, which the library does as part of this call.
        /// </summary>
        public void SetWithPermissions(ObjVer objVer, bool flagTrue2, bool flagTrue3, PropertyValues values, bool flagFalse5, IDs propertyIdsNotInRequest, MFObjectOperationFlags flags, MFACLEnforcingMode aclMode, AccessControlList aclAlwaysNull)
        {
            // Every value is set; the server's properties that the request lacks are kept when listed.
            ObjVer = objVer; Values = values; Keep = propertyIdsNotInRequest;
        }
    }

    public class SetPropertiesParamsOfMultipleObjectsClass : SetPropertiesParamsOfMultipleObjects
    {
        internal readonly List<SetPropertiesParams> L = new List<SetPropertiesParams>();
        public void Add(int index, SetPropertiesParams item) { C.Add(L, index, item); }
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public class ObjectVersionWorkflowStateClass : ObjectVersionWorkflowState
    {
        public PropertyValue Workflow { get; set; } = new PropertyValueClass { PropertyDef = 38 };
        public PropertyValue State { get; set; } = new PropertyValueClass { PropertyDef = 39 };
        public PropertyValue VersionComment { get; set; } = new PropertyValueClass { PropertyDef = 33 };
    }

    public class ObjTypesClass : ObjTypes
    {
        internal readonly List<ObjType> L = new List<ObjType>();
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public class ObjectTypeTargetForBrowsingClass : ObjectTypeTargetForBrowsing
    {
        public int TargetObjectType { get; set; }
        public int ViewCollection { get; set; }
    }

    public class ValueListItemClass : ValueListItem
    {
        public string Name { get; set; } = "";
        public int ID { get; set; }
        public int ParentID { get; set; }
        public int OwnerID { get; set; }
        public bool HasParent { get; set; }
        public bool HasOwner { get; set; }
        public int ValueListID { get; set; }
        public string DisplayID { get; set; }
        public Array Icon { get; set; }
        public AccessControlList ACLForObjects { get; set; }
        internal bool Deleted;
        internal ValueListItemClass Clone() => (ValueListItemClass)MemberwiseClone();
    }

    public class MFResourceManagerClass : MFResourceManager
    {
        /// <summary>
        /// This stub knows only two string IDs and ignores the language. Any other ID gives an
        /// empty string, whereas the library loads the string for the requested resource and
        /// language.
        /// </summary>
        public string LoadResourceString(int language, int stringId)
        {
            switch (stringId)
            {
                case 30000: return "Document server";
                case 26388: return "Changing the password is not allowed.";
                default: return "";
            }
        }

        public string GetLocaleSpecificDateFormat() => CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
    }
}
