using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel;
using CyviRelAPI;
using MivaLia;
using PRIVITOR;
using PRIVITOR.Utils;

namespace CyviRel.Web.Service.Structs
{
  /// <summary>
  /// Represents a Folder or a document
  /// </summary>
  [Serializable]
  public class FolderContentItem
  {
    public MFFolderContentItemType FolderContentItemType;
    public ObjectVersion ObjectVersion;
    public TypedValue PropertyFolder;
    public View View;
    public Lookup TraditionalFolder;

    [DefaultValueAttribute(false)]
    public bool IsNumberSorting = false;

    /// <summary>
    /// Initializes a new instance of the <see cref="FolderContentItem"/> class.
    /// </summary>
    /// <param name="item">Contents of the Traditional folder/ property folder/ view</param>
    /// <param name="viewLevelExpression">Expression</param>
    public FolderContentItem(CyviRelAPI.FolderContentItem item, ExpressionEx viewLevelExpression)
    {
      this.FolderContentItemType = item.FolderContentItemType;
      switch (this.FolderContentItemType)
      {
        case MFFolderContentItemType.MFFolderContentItemTypeObjectVersion:
          this.ObjectVersion = new ObjectVersion(item.ObjectVersion);
          break;
        case MFFolderContentItemType.MFFolderContentItemTypePropertyFolder:

          if (null != viewLevelExpression)
          {

            var dataFunction = MFDataFunction.MFDataFunctionNoOp;
            switch (viewLevelExpression.Expression.Type)
            {
              case MFExpressionType.MFExpressionTypePropertyValue:
                dataFunction = viewLevelExpression.Expression.DataPropertyValueDataFunction;
                break;
              case MFExpressionType.MFExpressionTypeStatusValue:
                dataFunction = viewLevelExpression.Expression.DataStatusValueDataFunction;
                break;
            }

            this.PropertyFolder = new TypedValue(item.PropertyFolder, dataFunction);
          }
          else
          {
            this.PropertyFolder = new TypedValue(item.PropertyFolder);
          }


          // An empty display value together with no value and no lookup marks a property folder
          // that has no value.
          if (this.PropertyFolder.DisplayValue == "" &&
            this.PropertyFolder.Value == null &&
            this.PropertyFolder.Lookup == null &&
            this.PropertyFolder.Lookup == null)
          {
            //Might be special property folder with no value
            if ((null != viewLevelExpression) &&
            (null != viewLevelExpression.NULLFolderName))
            {
              this.PropertyFolder.DisplayValue = viewLevelExpression.NULLFolderName.ToUpper();
              // An empty NULLFolderName yields '\0', which fails every range test and so falls
              // through to the name itself as sort key.
              char ch = this.PropertyFolder.DisplayValue.Length > 0 ? this.PropertyFolder.DisplayValue[0] : '\0';
              //numbers(48 - 57), alphabets(97 - 122, 65 - 90)
              if ((ch > 31 && ch < 48) || (ch > 90 && ch < 97) || ch > 122)
              {
                this.PropertyFolder.SortingKey = "/";
              }
              else
              {
                this.PropertyFolder.SortingKey = viewLevelExpression.NULLFolderName.ToUpper();
              }
            }
            // This also catches a NULLFolderName that is itself empty, so a blank folder always
            // shows and sorts as "-".
            if (this.PropertyFolder.DisplayValue == "")
            {
              this.PropertyFolder.DisplayValue = "-";
              this.PropertyFolder.SortingKey = "-";
            }
          }

          break;
        case MFFolderContentItemType.MFFolderContentItemTypeTraditionalFolder:
          {
            this.TraditionalFolder = new Lookup(item.TraditionalFolder);
          }
          break;
        case MFFolderContentItemType.MFFolderContentItemTypeViewFolder:
          this.View = new View(item.View);
          break;
        default:
          // Any other item type is rejected, so a new folder item kind fails the whole listing
          // instead of being dropped silently.
          throw new NotImplementedException();
      }
    }

    public FolderContentItem(ObjectVersion item)
    {
      this.FolderContentItemType = MFFolderContentItemType.MFFolderContentItemTypeObjectVersion;
      this.ObjectVersion = item;
    }

    public FolderContentItem() { }

    /// <summary>
    /// Parse Collection
    /// </summary>
    /// <param name="collection">Traditional folder / Property Folder / View Contents</param>
    /// <param name="viewLevelExpression">Expression</param>
    /// <returns>FolderContentItem array</returns>
    public static FolderContentItem[] ParseCollection(CyviRelAPI.FolderContentItems collection, ExpressionEx viewLevelExpression)
    {
      var items = new List<FolderContentItem>();
      foreach (CyviRelAPI.FolderContentItem item in collection)
        items.Add(new FolderContentItem(item, viewLevelExpression));
      return items.ToArray();
    }

    /// <summary>
    /// Parses a collection based on the pagination parameters. Also, populates the logicContext with the result in case the session is stateful
    /// </summary>
    /// <param name="collection">Traditional folder / Property Folder / View Contents</param>
    /// <param name="viewLevelExpression">Expression</param>
    /// <param name="startIndex">Index at which the items are to be fetched</param>
    /// <param name="maximumRows">Maximum Rows to be fetched after index</param>
    /// <param name="logicContext">Current Logic Context</param>
    /// <param name="path">Path associated with the collection</param>
    /// <returns></returns>
    public static FolderContentItem[] ParseCollection(LogicContext logicContext, CyviRelAPI.FolderContentItems collection, ExpressionEx viewLevelExpression, int startIndex, int maximumRows, string path, bool fromCache)
    {
      var items = new List<FolderContentItem>();      
      var itemsSorted = new List<FolderContentItem>();
      int count = 0;
      // Only stateful (non read-only) sessions keep listings in the session cache; read-only
      // sessions always rebuild from the collection.
      bool isStateful = !logicContext.ReadOnlySession;
      // "/v14" is matched case-insensitively. Its listing is cached as a sorted
      // List<FolderContentItem>, while every other path caches the raw COM collection, so the cast
      // on read must match the kind written.
      bool isMFD = string.Compare(path, "/v14", true) == 0;
      if (fromCache && isStateful)
      {
        //Cache contents from memory
        if (isMFD)
        {
          // Reading from the cache ignores the collection argument and needs this path cached
          // earlier in the session; a missing entry gives a null here and the loop then fails.
          items = (List<FolderContentItem>)logicContext.SessionMaintainer[path];
          foreach (var item in items)
          {
            count++;
            // startIndex is 1-based. With startIndex 11 and maximumRows 10, items 11 to 20 are
            // returned. A startIndex of 0 or less behaves like 1.
            if (count >= startIndex)
            {
              itemsSorted.Add(item);
              if (itemsSorted.Count == maximumRows)
                break;
            }
          }
        }
        else
        {
          collection = (CyviRelAPI.FolderContentItems)logicContext.SessionMaintainer[path];
          foreach (CyviRelAPI.FolderContentItem item in collection)
          {
            count++;
            if (count >= startIndex)
            {
              // Hidden views still count toward the position, so a page can contain fewer than
              // maximumRows entries.
              if (item.FolderContentItemType == MFFolderContentItemType.MFFolderContentItemTypeViewFolder &&
                !item.View.Visible)
                continue;
              itemsSorted.Add(new FolderContentItem(item, viewLevelExpression));
              if (itemsSorted.Count == maximumRows)
                break;
            }
          }
        }
      }
      else if (isMFD)
      {
        //Re sort the collection based on LastAccesedByMe date
        foreach (CyviRelAPI.FolderContentItem item in collection)
        {
          if (item.FolderContentItemType != MFFolderContentItemType.MFFolderContentItemTypeViewFolder ||
            item.View.Visible)
          {
            var fci = new FolderContentItem(item, viewLevelExpression);
            if (item.FolderContentItemType == MFFolderContentItemType.MFFolderContentItemTypeObjectVersion)
            {
              // The last-accessed time is copied over here because the sort below uses it.
              fci.ObjectVersion.LastAccessedByMe = item.ObjectVersion.AccessedByMeUtc;
            }
            items.Add(fci);
          }
        }

        //Sort across all items
        items.Sort(delegate(FolderContentItem first, FolderContentItem second)
        {
          var a = first.ObjectVersion;
          var b = second.ObjectVersion;
          // Items without an object version compare as greater, so they drift toward the end; two
          // such items compare as equal.
          if (a == null || b == null)
            return a == b ? 0 : (a == null ? 1 : -1);
          try
          {
            // Swapping the operands sorts newest first.
            return b.LastAccessedByMe.CompareTo(a.LastAccessedByMe);
          }
          catch { }
          return 0;
        });
        // Only a stateful session caches the sorted list; every session gets its page.
        if (isStateful)
          logicContext.SessionMaintainer[path] = items;
        foreach (var item in items)
        {
          count++;
          if (count >= startIndex)
          {
            itemsSorted.Add(item);
            if (itemsSorted.Count == maximumRows)
              break;
          }
        }
      }
      else //Handles View, Traditional folder and property folder contents
      {
        // The collection is cached before it is filtered, so a later cached page sees the same raw
        // set and applies the same filtering.
        if (isStateful)
          logicContext.SessionMaintainer[path] = collection;
        foreach (CyviRelAPI.FolderContentItem item in collection)
        {
          count++;
          if (count >= startIndex)
          {
            if (item.FolderContentItemType == MFFolderContentItemType.MFFolderContentItemTypeViewFolder &&
              !item.View.Visible)
              continue;
            itemsSorted.Add(new FolderContentItem(item, viewLevelExpression));
            if (itemsSorted.Count == maximumRows)
              break;
          }
        }
      }

      //For some cases if all revelant items are filtered out in the above sorting logic
      // Return the revelant items from the original item set.
      if (itemsSorted.Count == 0 && items.Count > 0)
      {
        // When the page is empty but a sorted list exists (for example a start index past the
        // end), the whole list is returned instead of an empty page.
        return items.ToArray();
      }
      else
      {
        return itemsSorted.ToArray();
      }
    }

    /// <summary>
    /// Parses a collection support limit parameter but does not subclass obejcts by type.
    /// </summary>
    /// <param name="collection">Traditional folder / Property Folder / View Contents</param>
    /// <param name="viewLevelExpression">Expression</param>
    /// <param name="limit">The maximum number of results to return</param>
    /// <returns></returns>
    public static FolderContentItem[] ParseCollection(CyviRelAPI.FolderContentItems collection, ExpressionEx viewLevelExpression, int limit)
    {
      var items = new List<FolderContentItem>();
      foreach (CyviRelAPI.FolderContentItem item in collection)
      {
        // Hidden views are skipped and do not count toward the limit.
        if (item.FolderContentItemType != MFFolderContentItemType.MFFolderContentItemTypeViewFolder ||
          item.View.Visible)
        {
          items.Add(new FolderContentItem(item, viewLevelExpression));
          // A limit of 0 or less still returns one item, because the check runs only after an add.
          if (items.Count >= limit)
            break;
        }
      }
      return items.ToArray();
    }

    public static FolderContentItem[] ParseCollection(List<ObjectVersion> collection)
    {
      var items = new List<FolderContentItem>();
      foreach (ObjectVersion item in collection)
        items.Add(new FolderContentItem(item));
      return items.ToArray();
    }

    public static FolderContentItem[] ParseCollection(CyviRelAPI.ObjectSearchResults collection)
    {
      var items = new List<FolderContentItem>();
      foreach (CyviRelAPI.ObjectVersion item in collection.ObjectVersions)
      {
        ObjectVersion ov = new ObjectVersion(item);
        // Each result carries its relevance score from the search.
        ov.Score = collection.GetScoreOfObject(item.ObjVer);
        items.Add(new FolderContentItem(ov));
      }
      return items.ToArray();
    }
  }

  [Serializable]
  public class FolderContentItems
  {
    public string Path;
    [DefaultValueAttribute(false)]
    public bool MoreResults;
    public FolderContentItem[] Items;
    public string ViewSettingsID;
    [DefaultValueAttribute(false)]
    public bool IsMFDContents;
    [DefaultValueAttribute(false)]
    public bool IsGroupingEnabled = false;
    public string LevelDefinition;
    public int TotalCount;

    public ViewModeInfo ViewModeInfo;

    public List<ViewPathInfo> viewPathInfos;

    public FolderUIState FolderUIState;

    /// <summary>
    /// Initializes a new instance of the <see cref="FolderContentItems"/> class.
    /// </summary>
    /// <param name="logicContext">Active logic context</param>
    /// <param name="items">Traditional Folder / Property Folder / View contents</param>
    /// <param name="viewLevelExpression">Expression</param>
    /// <param name="path">The path related to the contents</param>
    /// <param name="viewSettingsID">View settings id of the path</param>
    /// <param name="levelDefinition">Level definition for the contents</param>
    /// <param name="pageNumber">The page Number</param>
    /// <param name="maximumRows">Maximum number of rows for the current page</param>
    /// <param name="fromCache">Flag indicating if paginated results are to be fetched from the session (Stateful session only)</param>
    /// <param name="viewModeInfo">View mode Information</param>
    /// <param name="folderUIState">The UI state for the folder(list) contents</param>
    public FolderContentItems(LogicContext logicContext, CyviRelAPI.FolderContentItems items,
      ExpressionEx viewLevelExpression, string path, string viewSettingsID,
      string levelDefinition, int pageNumber, int maximumRows,
      ViewModeInfo viewModeInfo, bool fromCache, FolderUIState folderUIState)
    {
      // This converts a 1-based page number into a 1-based start index. Page 3 with 10 rows gives
      // 30 - 9 = 21.
      int startIndex = (pageNumber * maximumRows) - (maximumRows - 1);
      this.Items = FolderContentItem.ParseCollection(logicContext, items, viewLevelExpression, startIndex, maximumRows, path, fromCache);

      this.MoreResults = false;

      this.Path = path;

      this.ViewSettingsID = viewSettingsID;

      this.IsMFDContents = false;

      this.IsGroupingEnabled = (levelDefinition != null && levelDefinition.Length > 0) ? true : false;
      this.LevelDefinition = (IsGroupingEnabled) ? levelDefinition : string.Empty;

      // With no fresh collection, the total comes from the session cache, and its cast must match
      // the type cached for that path by ParseCollection.
      if (null != items)
        this.TotalCount = items.Count;
      else if (string.Compare(path, "/v14", true) == 0)
        this.TotalCount = ((List<FolderContentItem>)logicContext.SessionMaintainer[path]).Count;
      else
        this.TotalCount = ((CyviRelAPI.FolderContentItems)logicContext.SessionMaintainer[path]).Count;

      SetViewPathInfo(path, logicContext);

      this.ViewModeInfo = viewModeInfo;
      this.FolderUIState = folderUIState;
    }

    public FolderContentItems(LogicContext logicContext,
      CyviRelAPI.FolderContentItems items, ExpressionEx viewLevelExpression,
      string path, string viewSettingsID,
      ViewModeInfo viewModeInfo, int limit, string levelDefinition, FolderUIState folderUIState)
    {
      this.Items = FolderContentItem.ParseCollection(items, viewLevelExpression, limit);
      // MoreResults is set when the limit was reached with items left, or when the server reports
      // truncation.
      if ((this.Items.Length == limit && items.Count > this.Items.Length) ||
        items.MoreResults)
      { this.MoreResults = true; }

      this.ViewModeInfo = viewModeInfo;
      this.Path = path;

      // In this mode a literal percent sign is escaped, so the path survives a later URL decode.
      if (!Helper.GARTANOCompatibility)
        this.Path = this.Path.Replace("%", "%25");

      this.ViewSettingsID = viewSettingsID;

      SetViewPathInfo(path, logicContext);

      this.ViewModeInfo = viewModeInfo;

      this.IsMFDContents = false;

      this.IsGroupingEnabled = (levelDefinition != null && levelDefinition.Length > 0) ? true : false;
      this.LevelDefinition = (IsGroupingEnabled) ? levelDefinition : string.Empty;

      this.FolderUIState = folderUIState;

    }

    private void SetViewPathInfo(string path, LogicContext logicContext)
    {
      // Breadcrumbs are built only below the root; at "/" viewPathInfos stays null.
      if (this.Path != "/")
      {
        this.viewPathInfos = new List<ViewPathInfo>();
        var view = default(CyviRelAPI.View);
        var tempPath = string.Empty;
        var tempvp = string.Empty;

        var paths = path.Split(new char[] { '/' });

        for (int i = 0; i < paths.Length; i++)
        {
          var vp = paths[i].Trim();
          if (vp.Length == 0)
            continue;
          // Each breadcrumb id is the cumulative path up to and including this segment, such as
          // "/v5/L2".
          tempvp = tempPath + "/" + paths[i];

          string pattern = "v[0-9]+";
          // The pattern is not anchored, so any segment containing v followed by digits takes the
          // view branch; TryParse then drops those whose text is not purely digits after removing
          // v.
          var match = Regex.Match(vp, pattern, RegexOptions.IgnoreCase);
          //Try to get the view for Path elemnet
          if (match.Success)
          {
            int n = 0;
            string s = vp;
            s = vp.ToLower().Replace("v", "");
            var success = int.TryParse(s, out n);
            if (success)
            {
              view = logicContext.Vault.ViewOperations.GetView(n);
              var viewName = view.Name;

              // If the view name is empty, get the name of the overlapped folder instead.
              if (string.IsNullOrEmpty(viewName) && view.ViewLocation != null &&
                  view.ViewLocation.OverlappedFolder != null)
                viewName = view.ViewLocation.OverlappedFolder.DisplayValue;

              AddViewPath(tempvp, viewName);
            }
          }
          //Try to get the property folder / traditional folder for Path elemnet
          else
          {
            // The folder name is found by listing the parent path's contents and matching the
            // segment against each item's prefix plus serialized value.
            var folderDefs = FolderDefConverter.ToFolderDefs(tempPath);
            var contentItems = logicContext.Vault.ViewOperations.GetFolderContents(folderDefs);
            foreach (CyviRelAPI.FolderContentItem propertyItem in contentItems)
            {
              var folderContentItem = new FolderContentItem(propertyItem, null);
              if (folderContentItem.FolderContentItemType == MFFolderContentItemType.MFFolderContentItemTypePropertyFolder)
              {
                //Sometimes the result of "propertyItem.PropertyFolder.ValueAsLocalizedText" (Audit History - Created Date)
                // is unexpected "Mon, 01/01/0001 05:30 AM"
                // workaround is to use "SerializeValue()"
                var propertyFolderPrefix = Helper.getViewPrefix(propertyItem);
                var propertyFolderSerializedValue = folderContentItem.PropertyFolder.SerializedValue;
                var fullPropertyFolder = propertyFolderPrefix + propertyFolderSerializedValue;
                // The match is exact and case-sensitive; a segment matching nothing adds no
                // breadcrumb, and later segments are still processed.
                if (fullPropertyFolder.Equals(vp))
                {
                  AddViewPath(tempvp, folderContentItem.PropertyFolder.DisplayValue);
                  break;
                }
              }
              else if (folderContentItem.FolderContentItemType == MFFolderContentItemType.MFFolderContentItemTypeTraditionalFolder)
              {
                var traditionalFolderPrefix = Helper.getViewPrefix(propertyItem);
                var traditionalFolderSerializedValue = folderContentItem.TraditionalFolder.Item.ToString();
                var fullTraditionalFolder = traditionalFolderPrefix + traditionalFolderSerializedValue;
                if (fullTraditionalFolder.Equals(vp))
                {
                  AddViewPath(tempvp, folderContentItem.TraditionalFolder.DisplayValue);
                  break;
                }
              }
            }
          }
          // The raw segment is appended so tempPath mirrors the path exactly, including any
          // whitespace that was trimmed for matching.
          tempPath = tempPath + "/" + paths[i];
        }
      }
    }

    private void AddViewPath(string viewId, string viewName)
    {
      var viewPathInfo = new ViewPathInfo();
      viewPathInfo.ViewID = viewId;
      viewPathInfo.ViewName = viewName;
      this.viewPathInfos.Add(viewPathInfo);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FolderContentItems"/> class.
    /// </summary>
    /// <param name="results">Seach Results</param>
    /// <param name="viewLevelExpression">Expression</param>
    /// <param name="path">The path related to the contents</param>
    /// <param name="viewSettingsID">View settings id of the path</param>
    /// <param name="levelDefinition">Level definition for the contents</param>
    public FolderContentItems(ObjectSearchResults results,
      ExpressionEx viewLevelExpression, string path, string viewSettingsID,
      ViewModeInfo viewModeInfo, int limit, string levelDefinition, FolderUIState folderUIState)
    {
      this.Items = FolderContentItem.ParseCollection(results);
      // Items are not cut to limit here, so this check only reports more results when the search
      // returned exactly limit items.
      if ((this.Items.Length == limit && results.Count > this.Items.Length) ||
        results.MoreResults)
      { this.MoreResults = true; }

      this.ViewModeInfo = viewModeInfo;
      this.Path = path;
      this.ViewSettingsID = viewSettingsID;
      this.ViewModeInfo = viewModeInfo;

      this.IsMFDContents = false;

      this.IsGroupingEnabled = (levelDefinition != null && levelDefinition.Length > 0) ? true : false;
      this.LevelDefinition = (IsGroupingEnabled) ? levelDefinition : string.Empty;

      this.FolderUIState = folderUIState;
    }

    /// <summary>
    /// This listing is never paged or grouped and always has MoreResults false; TotalCount stays 0.
    /// </summary>
    public FolderContentItems(List<ObjectVersion> objectVersions, string path,
      bool isMFDContents, string viewSettingsID, ViewModeInfo viewModeInfo, FolderUIState folderUIState)
    {
      this.Path = path;
      this.MoreResults = false;
      this.Items = FolderContentItem.ParseCollection(objectVersions);
      this.ViewSettingsID = viewSettingsID;
      this.ViewModeInfo = viewModeInfo;
      this.IsMFDContents = isMFDContents;
      this.FolderUIState = folderUIState;
    }

    public FolderContentItems() { }
  }
}
