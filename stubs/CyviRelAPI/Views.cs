// Part of the stand-in for the document server and its client API (CyviRelAPI): views, folder
// definitions, folder listings (views, property folders, searches, favorites, recently accessed) and UI state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CyviRelAPI
{
    public class ViewClass : View
    {
        public int ID { get; set; }
        public string Name { get; set; } = "";
        public bool Common { get; set; }
        public bool HasParent { get; set; }
        public int Parent { get; set; }
        public ViewLocation ViewLocation { get; set; } = new Location();
        public MFViewType ViewType { get; set; }
        public ExpressionExs Levels { get; set; } = new ExpressionExsImpl();
        public bool Visible { get; set; } = true;
        public SearchConditions SearchConditions { get; set; } = new SearchConditionsClass();

        internal ViewClass Clone()
        {
            var copy = (ViewClass)MemberwiseClone();
            copy.SearchConditions = new SearchConditionsClass();
            foreach (SearchCondition c in SearchConditions) copy.SearchConditions.Add(-1, c);
            return copy;
        }

        internal sealed class Location : ViewLocation { public bool Overlapping => false; public TypedValue OverlappedFolder => new TypedValueClass(); }
    }

    internal sealed class ExpressionExImpl : ExpressionEx
    {
        public Expression Expression { get; set; }
        public string NULLFolderName { get; set; }
        public bool ShowNULLFolderContentsOnThisLevel { get; set; }
        public bool ShowMatchingObjectsOnThisLevel { get; set; }
    }

    internal sealed class ExpressionExsImpl : Coll<ExpressionEx>, ExpressionExs { }

    public class FolderDefClass : FolderDef
    {
        internal SearchDef Search;
        public MFFolderDefType FolderDefType { get; private set; }
        public int View { get; private set; }
        public int TraditionalFolder { get; private set; }
        public TypedValue PropertyFolder { get; private set; }
        public void SetView(int viewId) { FolderDefType = MFFolderDefType.MFFolderDefTypeViewFolder; View = viewId; }
        public void SetTraditionalFolder(int folderId) { FolderDefType = MFFolderDefType.MFFolderDefTypeTraditionalFolder; TraditionalFolder = folderId; }
        public void SetPropertyFolder(TypedValue value) { FolderDefType = MFFolderDefType.MFFolderDefTypePropertyFolder; PropertyFolder = ((TypedValueClass)value).Clone(); }
        public void SetSearchDef(SearchDef searchDef) { FolderDefType = MFFolderDefType.MFFolderDefTypeSearchFolder; Search = searchDef; }
        internal FolderDefClass Clone() => (FolderDefClass)MemberwiseClone();
    }

    public class FolderDefsClass : FolderDefs
    {
        internal readonly List<FolderDef> L = new List<FolderDef>();
        public int Count { get => L.Count; }
        public void Add(int index, FolderDef item) { C.Add(L, index, ((FolderDefClass)item).Clone()); }
        public FolderDef this[int Index] { get => C.At(L, Index); }
        public IEnumerator GetEnumerator() => L.GetEnumerator();
        internal string Key => string.Join("/", L.Cast<FolderDefClass>().Select(d => d.FolderDefType + ":" + d.View + ":" + d.TraditionalFolder + ":" + d.PropertyFolder?.DisplayValue));
    }

    internal sealed partial class VaultImpl : VaultViewOperations
    {
        const int RecentlyAccessed = 14, Favorites = 15;

        IEnumerable<ViewClass> MyViews => D.Views.Where(v => v.Common || !V.ViewOwner.ContainsKey(v.ID) || V.ViewOwner[v.ID] == User.ID);
        ViewClass ViewData(int id) => MyViews.FirstOrDefault(v => v.ID == id) ?? throw Err.Missing("View", id);

        public View GetView(int viewId) { lock (Server.Gate) return ViewData(viewId).Clone(); }
        public Views GetViews(MFViewCategory category, bool flagAlwaysTrue) { lock (Server.Gate) return new Views_(MyViews.Select(v => v.Clone())); }
        public View GetBuiltInView(MFBuiltInView builtInView) => GetView((int)builtInView);

        public View AddView(View view)
        {
            lock (Server.Gate)
            {
                if (view.Common && !CanManageCommonViews) throw Err.E(Err.AccessDenied, "Only an administrator can add common views.");
                var added = ((ViewClass)view).Clone();
                added.ID = ++V.NextViewID;
                V.Views.Add(added);
                if (!added.Common) V.ViewOwner[added.ID] = User.ID;
                return added.Clone();
            }
        }

        public void RemoveView(int viewId)
        {
            lock (Server.Gate) V.Views.Remove(Changeable(viewId));
        }

        public View UpdateView(View view)
        {
            lock (Server.Gate)
            {
                var old = Changeable(view.ID);
                var updated = ((ViewClass)view).Clone();
                V.Views[V.Views.IndexOf(old)] = updated;
                return updated.Clone();
            }
        }

        ViewClass Changeable(int viewId)
        {
            var view = ViewData(viewId);
            if (view.Common && !CanManageCommonViews) throw Err.E(Err.AccessDenied, "Only an administrator can change common views.");
            return view;
        }

        public void SaveFolderUIStateForSpecialLocation(bool saveAsCommonSettings, bool resetSettingsOfAllUsers, MFFolderUIStateLocationType locationType, FolderUIState state) =>
            SaveUIState(saveAsCommonSettings, resetSettingsOfAllUsers, "L" + locationType, state);

        public void SaveFolderUIStateForFolder(bool saveAsCommonSettings, bool resetSettingsOfAllUsers, FolderDefs folderDefs, bool isObjectFolder, FolderUIState state) =>
            SaveUIState(saveAsCommonSettings, resetSettingsOfAllUsers, FolderPlace(folderDefs, isObjectFolder), state);

        public FolderUIState GetFolderUIStateForSpecialLocation(bool commonSettings, MFFolderUIStateLocationType locationType) =>
            GetUIState(commonSettings, "L" + locationType);

        public FolderUIState GetFolderUIStateForFolder(bool commonSettings, FolderDefs folderDefs, bool isObjectFolder) =>
            GetUIState(commonSettings, FolderPlace(folderDefs, isObjectFolder));

        static string FolderPlace(FolderDefs folderDefs, bool isObjectFolder) => "F" + ((FolderDefsClass)folderDefs).Key + (isObjectFolder ? "/o" : "");

        /// <summary>A copy of the common state of the place, or of this user's own (else the common one); the program default when none is kept.</summary>
        FolderUIState GetUIState(bool common, string place)
        {
            lock (Server.Gate)
            {
                FolderUIState state;
                if ((common || !V.UIStates.TryGetValue(User.ID + "|" + place, out state)) && !V.UIStates.TryGetValue("common|" + place, out state))
                    return new FolderUIStateClass();
                return ((FolderUIStateClass)state).Clone();
            }
        }

        /// <summary>Keeps the state for this user, or as the common one (which can drop every user's own state of that place).</summary>
        void SaveUIState(bool common, bool reset, string place, FolderUIState state)
        {
            lock (Server.Gate)
            {
                if (common && !CanManageCommonUISettings) throw Err.E(Err.AccessDenied, "Only an administrator can save common settings.");
                if (common && reset) foreach (var key in V.UIStates.Keys.Where(k => k.EndsWith("|" + place)).ToList()) V.UIStates.Remove(key);
                V.UIStates[(common ? "common" : User.ID.ToString()) + "|" + place] = state;
            }
        }

        /// <summary>
        /// Lists a folder: the vault's top views for no definitions; else walks the path (views, property folders,
        /// searches) and lists the next level's property folders, or the matching objects (deleted ones only when a
        /// condition names them) and sub-views.
        /// </summary>
        public FolderContentItems GetFolderContents(FolderDefs folderDefs)
        {
            lock (Server.Gate)
            {
                var defs = ((FolderDefsClass)folderDefs).L.Cast<FolderDefClass>().ToList();
                var items = new List<FolderContentItem>();
                if (defs.Count == 0)
                {
                    items.AddRange(MyViews.Where(v => !v.HasParent).Select(v => new Item { FolderContentItemType = MFFolderContentItemType.MFFolderContentItemTypeViewFolder, View = v.Clone() }));
                    return new Items(items);
                }
                ViewClass view = null;
                int level = 0;
                var conds = new List<SearchCondition>();
                var flags = MFSearchFlags.MFSearchFlagNone;
                foreach (var def in defs)
                {
                    switch (def.FolderDefType)
                    {
                        case MFFolderDefType.MFFolderDefTypeViewFolder:
                            view = ViewData(def.View); level = 0;
                            conds.AddRange(view.SearchConditions.Cast<SearchCondition>());
                            break;
                        case MFFolderDefType.MFFolderDefTypePropertyFolder:
                            if (view == null || level >= view.Levels.Count) throw Err.E(Err.NotFound, "The path has no such property folder.");
                            conds.Add(new SearchConditionClass { Expression = view.Levels[++level].Expression, TypedValue = def.PropertyFolder });
                            break;
                        case MFFolderDefType.MFFolderDefTypeSearchFolder:
                            conds.AddRange(def.Search.Conditions.Cast<SearchCondition>());
                            if (def.Search.LookInAllVersions) flags |= MFSearchFlags.MFSearchFlagLookInAllVersions;
                            view = null;
                            break;
                        default:
                            throw Err.Missing("Traditional folder", def.TraditionalFolder);
                    }
                }
                var last = defs[defs.Count - 1];
                if (last.FolderDefType == MFFolderDefType.MFFolderDefTypeViewFolder)
                    items.AddRange(MyViews.Where(v => v.HasParent && v.Parent == view.ID).Select(v => new Item { FolderContentItemType = MFFolderContentItemType.MFFolderContentItemTypeViewFolder, View = v.Clone() }));
                var found = Find(conds, flags, int.MaxValue).Found.L.Where(ov => (!ov.Deleted || Search.AsksForDeleted(conds)) && Listed(view, ov)).ToList();
                if (view != null && level < view.Levels.Count)
                    items.AddRange(Folders((ExpressionClass)view.Levels[level + 1].Expression, found));
                else
                    items.AddRange(found.Select(ov => new Item { FolderContentItemType = MFFolderContentItemType.MFFolderContentItemTypeObjectVersion, ObjectVersion = ov }));
                return new Items(items);
            }
        }

        /// <summary>The special views list this user's favorites and the objects they accessed.</summary>
        bool Listed(ViewClass view, ObjectVersion ov)
        {
            if (view == null || view.ID != Favorites && view.ID != RecentlyAccessed) return true;
            var o = V.Object(ov.ObjVer.Type, ov.ObjVer.ID);
            List<ObjData> favorites;
            return view.ID == Favorites ? V.Favorites.TryGetValue(User.ID, out favorites) && favorites.Contains(o) : V.Accessed.ContainsKey(AccessKey(o));
        }

        /// <summary>One property folder per distinct value (each lookup on its own) of the level's expression.</summary>
        IEnumerable<FolderContentItem> Folders(ExpressionClass level, List<ObjectVersion> found)
        {
            var values = new List<TypedValueClass>();
            foreach (var ov in found)
            {
                var o = V.Object(ov.ObjVer.Type, ov.ObjVer.ID);
                var tv = Search.Eval(this, o, o.Ver(ov.ObjVer.Version), level);
                var pv = PropertyValueClass.Of(level.PropertyDef, tv.T, null);
                if (tv.IsLookup && !tv.IsNULL())
                    foreach (var l in tv.Lookups) { pv.TV.SetValue(MFDataType.MFDatatypeLookup, l.Item); V.Resolve(pv); values.Add(pv.TV.Clone()); }
                else values.Add(tv);
            }
            return values.GroupBy(v => v.DisplayValue).OrderBy(g => g.Key).Select(g =>
                (FolderContentItem)new Item { FolderContentItemType = MFFolderContentItemType.MFFolderContentItemTypePropertyFolder, PropertyFolder = g.First() });
        }

        sealed class Item : FolderContentItem
        {
            public MFFolderContentItemType FolderContentItemType { get; set; }
            public ObjectVersion ObjectVersion { get; set; }
            public TypedValue PropertyFolder { get; set; }
            public Lookup TraditionalFolder => null;
            public View View { get; set; }
        }

        sealed class Items : Coll<FolderContentItem>, FolderContentItems { internal Items(IEnumerable<FolderContentItem> i) : base(i) { } public bool MoreResults => false; }
        sealed class Views_ : Coll<View>, Views { internal Views_(IEnumerable<View> v) : base(v) { } }
    }

    /// <summary>The UI state of a folder: pane layout and the listing's columns (none by default).</summary>
    public class FolderUIStateClass : FolderUIState
    {
        public bool BottomPaneBarMinimized { get; set; }
        public bool HitHighlightingEnabled { get; set; }
        public FolderListingUIState ListingUIState { get; } = new ListingState();
        public bool MetadataEditorInRightPane { get; set; }
        public int RelativeBottomPaneHeight { get; set; }
        public int RelativeRightPaneWidth { get; set; }
        public bool RightPaneBarMinimized { get; set; }
        public bool ShowBottomPaneBar { get; set; }
        public bool ShowRightPaneBar { get; set; }
        internal FolderUIStateClass Clone() => (FolderUIStateClass)MemberwiseClone();

        sealed class ListingState : FolderListingUIState
        {
            public FolderListingColumns Columns { get; } = new Columns_();
            public FolderListingColumnSortings ColumnSortings { get; } = new Sortings();
        }
        sealed class Columns_ : Coll<FolderListingColumn>, FolderListingColumns { }
        sealed class Sortings : Coll<FolderListingColumnSorting>, FolderListingColumnSortings { }
    }
}
