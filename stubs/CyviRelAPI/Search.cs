// Part of the stand-in for the document server and its client API (CyviRelAPI): search conditions and
// expressions, and object and value-list item searches evaluated over the vault's data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyviRelAPI
{
    public class ExpressionClass : Expression
    {
        internal int PropertyDef, ValueList;
        internal MFValueListItemPropertyDef ItemProperty;
        internal MFFullTextSearchFlags FullText;

        public MFExpressionType Type { get; private set; }
        public MFDataFunction DataPropertyValueDataFunction { get; set; }
        public MFDataFunction DataStatusValueDataFunction { get; private set; }
        public MFStatusType DataStatusValueType { get; private set; }

        public string GetExpressionAsText(PropertyDefs propertyDefs, ObjTypes valueListsOrObjectTypes)
        {
            switch (Type)
            {
                case MFExpressionType.MFExpressionTypePropertyValue:
                    return propertyDefs.Cast<PropertyDef>().FirstOrDefault(p => p.ID == PropertyDef)?.Name ?? "Property " + PropertyDef;
                case MFExpressionType.MFExpressionTypeTypedValue:
                    return valueListsOrObjectTypes.Cast<ObjType>().FirstOrDefault(t => t.ID == ValueList)?.NameSingular ?? "Value list " + ValueList;
                case MFExpressionType.MFExpressionTypeStatusValue: return DataStatusValueType.ToString().Substring("MFStatusType".Length);
                case MFExpressionType.MFExpressionTypeValueListItem: return ItemProperty.ToString().Substring("MFValueListItemPropertyDef".Length);
                case MFExpressionType.MFExpressionTypeAnyField: return "Any field";
                default: return "";
            }
        }

        public void SetTypedValueExpression(MFDataType dataType, int valueListOrObjType, MFParentChildBehavior behavior, DataFunctionCall dataFunctionCallAlwaysNull = null)
        {
            Type = MFExpressionType.MFExpressionTypeTypedValue; ValueList = valueListOrObjType;
        }

        public void SetPropertyValueExpression(int propertyDefId, MFParentChildBehavior behavior, DataFunctionCall dataFunctionCallAlwaysNull = null)
        {
            Type = MFExpressionType.MFExpressionTypePropertyValue; PropertyDef = propertyDefId; DataPropertyValueDataFunction = MFDataFunction.MFDataFunctionNoOp;
        }

        public void SetStatusValueExpression(MFStatusType statusType, DataFunctionCall dataFunctionCallAlwaysNull = null)
        {
            Type = MFExpressionType.MFExpressionTypeStatusValue; DataStatusValueType = statusType; DataStatusValueDataFunction = MFDataFunction.MFDataFunctionNoOp;
        }

        public void SetValueListItemExpression(MFValueListItemPropertyDef itemProperty, MFParentChildBehavior behavior = 0, DataFunctionCall dataFunctionCallAlwaysNull = null)
        {
            Type = MFExpressionType.MFExpressionTypeValueListItem; ItemProperty = itemProperty;
        }

        public void SetAnyFieldExpression(MFFullTextSearchFlags flags) { Type = MFExpressionType.MFExpressionTypeAnyField; FullText = flags; }

        internal ExpressionClass Clone() => (ExpressionClass)MemberwiseClone();
    }

    public class SearchConditionClass : SearchCondition
    {
        public MFConditionType ConditionType { get; set; } = MFConditionType.MFConditionTypeEqual;
        public Expression Expression { get; set; } = new ExpressionClass();
        public TypedValue TypedValue { get; set; } = new TypedValueClass();
        public void Set(Expression expression, MFConditionType conditionType, TypedValue value) { Expression = expression; ConditionType = conditionType; TypedValue = value; }
        internal ExpressionClass E => (ExpressionClass)Expression;
        internal TypedValueClass TV => (TypedValueClass)TypedValue;
        internal SearchConditionClass Clone() => new SearchConditionClass { ConditionType = ConditionType, Expression = E.Clone(), TypedValue = TV.Clone() };
    }

    public class SearchConditionsClass : SearchConditions
    {
        internal readonly List<SearchCondition> L = new List<SearchCondition>();
        public int Count { get => L.Count; }
        public void Add(int index, SearchCondition item) { C.Add(L, index, ((SearchConditionClass)item).Clone()); }

        /// <summary>
        /// The stand-in's exported form: conditions separated by ';', each "p&lt;property id&gt;", "s&lt;status name&gt;" or
        /// "t&lt;object type&gt;" (any lookup to it), then ':' and the condition name without prefix, ':' and the value.
        /// </summary>
        public void AppendFromExportedSearchString(string exportedSearch)
        {
            foreach (var part in (exportedSearch ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(new[] { ':' }, 3);
                if (f.Length != 3 || f[0].Length < 2) throw Err.E(Err.Invalid, "The exported search condition " + part + " is not valid.");
                var sc = new SearchConditionClass { ConditionType = (MFConditionType)Enum.Parse(typeof(MFConditionType), "MFConditionType" + f[1], true) };
                var key = f[0].Substring(1);
                switch (f[0][0])
                {
                    case 'p': sc.E.SetPropertyValueExpression(int.Parse(key, CultureInfo.InvariantCulture), 0); sc.TV.SetValue(MFDataType.MFDatatypeText, f[2]); break;
                    case 's': sc.E.SetStatusValueExpression((MFStatusType)Enum.Parse(typeof(MFStatusType), "MFStatusType" + key, true)); sc.TV.SetValue(MFDataType.MFDatatypeText, f[2]); break;
                    case 't': sc.E.SetTypedValueExpression(MFDataType.MFDatatypeMultiSelectLookup, int.Parse(key, CultureInfo.InvariantCulture), 0); sc.TV.SetValue(MFDataType.MFDatatypeMultiSelectLookup, f[2]); break;
                    default: throw Err.E(Err.Invalid, "The exported search condition " + part + " is not valid.");
                }
                L.Add(sc);
            }
        }

        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public class SearchDefClass : SearchDef
    {
        public SearchConditions Conditions { get; set; } = new SearchConditionsClass();
        public bool LookInAllVersions { get; set; }
        public bool ReturnLatestVisibleVersion { get; set; } = true;
    }

    public class SearchCriteriaClass : SearchCriteria
    {
        public MFPredefinedSearchFilterType PredefinedSearchFilter { get; set; }

        /// <summary>The conditions of the predefined filter; -100 stands for the user who searches.</summary>
        public SearchConditions GetAsSearchConditions(bool f1, bool f2, bool f3)
        {
            var conds = new SearchConditionsClass();
            var sc = new SearchConditionClass();
            switch (PredefinedSearchFilter)
            {
                case MFPredefinedSearchFilterType.MFPredefinedSearchFilterTypeCheckedOutToMe:
                    sc.E.SetStatusValueExpression(MFStatusType.MFStatusTypeCheckedOutTo); sc.TV.SetValue(MFDataType.MFDatatypeLookup, -100); break;
                case MFPredefinedSearchFilterType.MFPredefinedSearchFilterTypeAssignedToMe:
                    sc.E.SetPropertyValueExpression(44, 0); sc.TV.SetValue(MFDataType.MFDatatypeMultiSelectLookup, -100); break;
                case MFPredefinedSearchFilterType.MFPredefinedSearchFilterTypeCreatedByMe:
                    sc.E.SetPropertyValueExpression(25, 0); sc.TV.SetValue(MFDataType.MFDatatypeLookup, -100); break;
                case MFPredefinedSearchFilterType.MFPredefinedSearchFilterTypeDeleted:
                    sc.E.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted); sc.TV.SetValue(MFDataType.MFDatatypeBoolean, true); break;
                default: return conds;
            }
            conds.Add(-1, sc);
            return conds;
        }
    }

    /// <summary>Evaluates search conditions over objects and value-list items.</summary>
    internal static class Search
    {
        /// <summary>In a wanted lookup: -100 is the user who searches; -102 is documents and document collections (object types 0 and 9).</summary>
        internal const int Me = -100, DocumentsAndCollections = -102;

        internal static bool MatchesItem(ValueListItemClass item, SearchConditionClass c)
        {
            if (c.E.Type != MFExpressionType.MFExpressionTypeValueListItem) return true;
            var actual = new TypedValueClass();
            switch (c.E.ItemProperty)
            {
                case MFValueListItemPropertyDef.MFValueListItemPropertyDefID: actual.SetValue(MFDataType.MFDatatypeInteger, item.ID); break;
                case MFValueListItemPropertyDef.MFValueListItemPropertyDefOwner: actual.SetValue(MFDataType.MFDatatypeLookup, item.HasOwner ? (object)item.OwnerID : null); break;
                case MFValueListItemPropertyDef.MFValueListItemPropertyDefDeleted: actual.SetValue(MFDataType.MFDatatypeBoolean, item.Deleted); break;
                case MFValueListItemPropertyDef.MFValueListItemPropertyDefExternalID: actual.SetValue(MFDataType.MFDatatypeText, item.DisplayID); break;
                default: actual.SetValue(MFDataType.MFDatatypeText, item.Name); break;
            }
            return Compare(actual, c.ConditionType, c.TV, 0);
        }

        /// <summary>The value an expression gives for one object version (data functions applied).</summary>
        internal static TypedValueClass Eval(VaultImpl s, ObjData o, VerData v, ExpressionClass e)
        {
            var tv = new TypedValueClass();
            switch (e.Type)
            {
                case MFExpressionType.MFExpressionTypePropertyValue:
                    var pv = v.Props.Find(e.PropertyDef);
                    if (pv != null) tv = pv.TV.Clone(); else tv.SetValueToNULL(s.V.PropDefs.FirstOrDefault(p => p.ID == e.PropertyDef)?.DataType ?? MFDataType.MFDatatypeText);
                    return Apply(tv, e.DataPropertyValueDataFunction);
                case MFExpressionType.MFExpressionTypeStatusValue:
                    switch (e.DataStatusValueType)
                    {
                        case MFStatusType.MFStatusTypeObjectTypeID: tv.SetValue(MFDataType.MFDatatypeLookup, o.Type); break;
                        case MFStatusType.MFStatusTypeObjectID: tv.SetValue(MFDataType.MFDatatypeInteger, o.ID); break;
                        case MFStatusType.MFStatusTypeDeleted: tv.SetValue(MFDataType.MFDatatypeBoolean, o.Deleted); break;
                        case MFStatusType.MFStatusTypeCheckedOutTo: tv.SetValue(MFDataType.MFDatatypeLookup, o.CheckedOutTo == 0 ? null : (object)o.CheckedOutTo); break;
                        default: tv.SetValue(MFDataType.MFDatatypeText, o.ID.ToString(CultureInfo.InvariantCulture)); break;
                    }
                    return tv;
                case MFExpressionType.MFExpressionTypeTypedValue:
                    var ids = v.Props.L.Cast<PropertyValueClass>()
                        .Where(p => p.TV.IsLookup && p.PropertyDef != 100 && s.V.PropDefs.Any(d => d.ID == p.PropertyDef && d.ValueList == e.ValueList))
                        .SelectMany(p => p.TV.Lookups.Select(l => l.Item)).ToArray();
                    tv.SetValue(MFDataType.MFDatatypeMultiSelectLookup, ids);
                    return tv;
                default:
                    return tv;
            }
        }

        /// <summary>Folder values of the data functions: year, month, "yyyy-mm", first letter, letter range, as text.</summary>
        internal static TypedValueClass Apply(TypedValueClass tv, MFDataFunction f)
        {
            if (tv.V == null || f == MFDataFunction.MFDataFunctionNoOp || f == MFDataFunction.MFDataFunctionNoFunction) return tv;
            var d = tv.V as DateTime? ?? DateTime.MinValue;
            var text = tv.DisplayValue.Trim().ToUpperInvariant();
            string r;
            switch (f)
            {
                case MFDataFunction.MFDataFunctionYear: r = d.Year.ToString(CultureInfo.InvariantCulture); break;
                case MFDataFunction.MFDataFunctionMonthAbbr:
                case MFDataFunction.MFDataFunctionMonthOfDate: r = d.Month.ToString(CultureInfo.InvariantCulture); break;
                case MFDataFunction.MFDataFunctionYearMonth: r = d.ToString("yyyy-MM", CultureInfo.InvariantCulture); break;
                case MFDataFunction.MFDataFunctionDayOfDate: r = d.Day.ToString(CultureInfo.InvariantCulture); break;
                case MFDataFunction.MFDataFunctionFirstLetter: r = text.Length > 0 ? text.Substring(0, 1) : ""; break;
                case MFDataFunction.MFDataFunctionLetterRange:
                    char ch = text.Length > 0 ? text[0] : ' ';
                    r = char.IsDigit(ch) ? "0 - 9" : new[] { "A - D", "E - H", "I - L", "M - P", "Q - T", "U - Z" }.FirstOrDefault(g => ch >= g[0] && ch <= g[4]) ?? "OTHER";
                    break;
                default: return tv;
            }
            var result = new TypedValueClass();
            result.SetValue(MFDataType.MFDatatypeText, r);
            return result;
        }

        /// <summary>Whether the actual value meets the condition (see Me for the pseudo lookups).</summary>
        internal static bool Compare(TypedValueClass actual, MFConditionType ct, TypedValueClass wanted, int me)
        {
            bool negate = ct == MFConditionType.MFConditionTypeNotEqual || ct == MFConditionType.MFConditionTypeDoesNotContain
                || ct == MFConditionType.MFConditionTypeDoesNotStartWith || ct == MFConditionType.MFConditionTypeDoesNotMatchWildcardPattern;
            return negate != Holds(actual, ct, wanted, me);
        }

        static bool Holds(TypedValueClass actual, MFConditionType ct, TypedValueClass wanted, int me)
        {
            if (wanted.IsNULL()) return actual.IsNULL();
            if (actual.IsNULL()) return false;
            if (actual.IsLookup || wanted.IsLookup)
            {
                var want = wanted.IsLookup ? wanted.Lookups.SelectMany(l => l.Item == Me ? new[] { me } : l.Item == DocumentsAndCollections ? new[] { 0, 9 } : new[] { l.Item }).ToList()
                    : new List<int> { Convert.ToInt32(wanted.V, CultureInfo.InvariantCulture) };
                return actual.IsLookup ? actual.Lookups.Any(l => want.Contains(l.Item)) : want.Contains(Convert.ToInt32(actual.V, CultureInfo.InvariantCulture));
            }
            if (actual.V is string || wanted.V is string && !(actual.V is IComparable))
                return Text(actual.DisplayValue, ct, Convert.ToString(wanted.V, CultureInfo.InvariantCulture));
            object w;
            try { w = TypedValueClass.Coerce(actual.T, wanted.V); } catch (FormatException) { return false; }
            int cmp = ((IComparable)actual.V).CompareTo(w);
            switch (ct)
            {
                case MFConditionType.MFConditionTypeGreaterThan: return cmp > 0;
                case MFConditionType.MFConditionTypeGreaterThanOrEqual: return cmp >= 0;
                case MFConditionType.MFConditionTypeLessThan: return cmp < 0;
                case MFConditionType.MFConditionTypeLessThanOrEqual: return cmp <= 0;
                case MFConditionType.MFConditionTypeEqual:
                case MFConditionType.MFConditionTypeNotEqual: return cmp == 0;
                default: return Text(actual.DisplayValue, ct, Convert.ToString(wanted.V, CultureInfo.InvariantCulture));
            }
        }

        static bool Text(string a, MFConditionType ct, string w)
        {
            var cmp = string.Compare(a, w, StringComparison.CurrentCultureIgnoreCase);
            switch ((int)ct)
            {
                case (int)MFConditionType.MFConditionTypeContains:
                case (int)MFConditionType.MFConditionTypeDoesNotContain: return a.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0;
                case (int)MFConditionType.MFConditionTypeStartsWith:
                case (int)MFConditionType.MFConditionTypeDoesNotStartWith: return a.StartsWith(w, StringComparison.CurrentCultureIgnoreCase);
                case (int)MFConditionType.MFConditionTypeMatchesWildcardPattern:
                case (int)MFConditionType.MFConditionTypeDoesNotMatchWildcardPattern:
                    return Regex.IsMatch(a, "^" + Regex.Escape(w).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                case 15: return Regex.Matches(a, @"\b\w").Cast<Match>().Any(m => a.Substring(m.Index).StartsWith(w, StringComparison.CurrentCultureIgnoreCase));
                case (int)MFConditionType.MFConditionTypeGreaterThan: return cmp > 0;
                case (int)MFConditionType.MFConditionTypeGreaterThanOrEqual: return cmp >= 0;
                case (int)MFConditionType.MFConditionTypeLessThan: return cmp < 0;
                case (int)MFConditionType.MFConditionTypeLessThanOrEqual: return cmp <= 0;
                default: return cmp == 0;
            }
        }

        /// <summary>Full-text hits of the words in the metadata (title and property texts) and the text of the files.</summary>
        internal static int FullText(ObjData o, VerData v, MFFullTextSearchFlags flags, string words)
        {
            var haystack = new StringBuilder();
            if ((flags & MFFullTextSearchFlags.MFFullTextSearchFlagsLookInMetaData) != 0 || (flags & (MFFullTextSearchFlags)6) == 0)
                foreach (PropertyValueClass p in v.Props.L) haystack.Append(' ').Append(p.TV.DisplayValue);
            if ((flags & MFFullTextSearchFlags.MFFullTextSearchFlagsLookInFileData) != 0)
                foreach (var f in v.Files) haystack.Append(' ').Append(f.Title).Append('.').Append(f.Ext).Append(' ').Append(Encoding.UTF8.GetString(f.Data));
            var text = haystack.ToString();
            Func<string, int> hits = w => Regex.Matches(text, Regex.Escape(w), RegexOptions.IgnoreCase).Count;
            var list = (words ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim('"', '*')).Where(w => w.Length > 0).ToList();
            if (list.Count == 0) return 1;
            if ((flags & MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAnyWords) != 0) return list.Sum(hits);
            if ((flags & MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAllWords) != 0) return list.All(w => hits(w) > 0) ? list.Sum(hits) : 0;
            return hits(string.Join(" ", list));
        }

        /// <summary>The score of an object version under the conditions: 0 when one fails, else 1 plus the full-text hits.</summary>
        internal static int Score(VaultImpl s, ObjData o, VerData v, IEnumerable<SearchCondition> conditions)
        {
            int score = 1;
            foreach (SearchConditionClass c in conditions)
            {
                if (c.E.Type == MFExpressionType.MFExpressionTypeAnyField)
                {
                    int hits = FullText(o, v, c.E.FullText, c.TV.DisplayValue);
                    if (hits == 0) return 0;
                    score += hits;
                }
                else if (c.E.Type == MFExpressionType.MFExpressionTypeValueListItem) continue;
                else if (!Compare(Eval(s, o, v, c.E), c.ConditionType, c.TV, s.User.ID)) return 0;
            }
            return score;
        }

        internal static bool AsksForDeleted(IEnumerable<SearchCondition> conditions) =>
            conditions.Cast<SearchConditionClass>().Any(c => c.E.Type == MFExpressionType.MFExpressionTypeStatusValue && c.E.DataStatusValueType == MFStatusType.MFStatusTypeDeleted);
    }

    internal sealed class ObjectSearchResultsImpl : ObjectSearchResults
    {
        internal readonly ObjectVersions_ Found;
        readonly Dictionary<string, int> scores;

        internal ObjectSearchResultsImpl(List<KeyValuePair<ObjectVersion, int>> found, bool more)
        {
            Found = new ObjectVersions_(found.Select(f => f.Key));
            scores = found.GroupBy(f => Key(f.Key.ObjVer)).ToDictionary(g => g.Key, g => g.First().Value);
            MoreResults = more;
        }

        static string Key(ObjVer ov) => ov.Type + "-" + ov.ID + "-" + ov.Version;
        public int Count => Found.Count;
        public bool MoreResults { get; }
        public ObjectVersions ObjectVersions => Found;
        public int GetScoreOfObject(ObjVer objVer) { int s; return scores.TryGetValue(Key(objVer), out s) ? s : 0; }
        public void SortByScore(bool flagAlwaysFalse) { Found.L.Sort((a, b) => GetScoreOfObject(b.ObjVer).CompareTo(GetScoreOfObject(a.ObjVer))); }
        public ObjectVersion this[int Index] => Found[Index];
        public IEnumerator GetEnumerator() => Found.GetEnumerator();
    }

    internal sealed partial class VaultImpl : VaultObjectSearchOperations
    {
        public ObjectSearchResults SearchForObjectsByConditions(SearchConditions conditions, MFSearchFlags flags, bool flagAlwaysFalse) =>
            Find(((SearchConditionsClass)conditions).L, flags, int.MaxValue);

        /// <summary>
        /// The stub never reads timeoutSeconds, so a search always runs to the end over every
        /// visible object; only limit cuts the result list.
        /// </summary>
        public ObjectSearchResults SearchForObjectsByConditionsEx(SearchConditions conditions, MFSearchFlags flags, bool flagAlwaysFalse, int limit, int timeoutSeconds) =>
            Find(((SearchConditionsClass)conditions).L, flags, limit <= 0 ? int.MaxValue : limit);

        public ObjectSearchResults SearchForObjectsByCondition(SearchCondition condition, bool flagAlwaysFalse) =>
            Find(new List<SearchCondition> { condition }, MFSearchFlags.MFSearchFlagNone, int.MaxValue);

        /// <summary>The visible objects (latest version, or every version) that meet all conditions: deleted and live ones alike, unless a condition names the deleted state.</summary>
        internal ObjectSearchResultsImpl Find(List<SearchCondition> conditions, MFSearchFlags flags, int limit)
        {
            lock (Server.Gate)
            {
                bool all = (flags & MFSearchFlags.MFSearchFlagLookInAllVersions) != 0;
                var found = new List<KeyValuePair<ObjectVersion, int>>();
                foreach (var o in D.Objects.Where(Visible))
                {
                    var last = LatestFor(o);
                    foreach (var v in all ? o.Versions.Where(x => x.Version <= last.Version) : new[] { last })
                    {
                        int score = Search.Score(this, o, v, conditions);
                        if (score > 0) found.Add(new KeyValuePair<ObjectVersion, int>(OV(o, v), score));
                    }
                }
                return new ObjectSearchResultsImpl(found.Take(limit).ToList(), found.Count > limit);
            }
        }
    }
}
