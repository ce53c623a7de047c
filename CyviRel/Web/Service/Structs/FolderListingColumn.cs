/*
 * Serializable copies of a folder listing's UI state. FolderListingUIState walks the API state's
 * column sortings and columns, turning each entry into a FolderListingColumnSorting or
 * FolderListingColumn copied field by field. The parameterless constructors leave every field at
 * its default.
 */
using System.Collections.Generic;
using System;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
  [Serializable]
  public class FolderListingColumn
  {
    public string Name;
    public long ID;
    public bool Visible;
    public int Width;
    public MFFolderListingColumnFlags Flags;
    public int Position;

    public FolderListingColumn() { }
    public FolderListingColumn(CyviRelAPI.FolderListingColumn folderListingColumn)
    {
      this.Name = folderListingColumn.Name;
      this.ID = folderListingColumn.ID;
      this.Visible = folderListingColumn.Visible;
      this.Width = folderListingColumn.Width;
      this.Flags = folderListingColumn.Flags;
      this.Position = folderListingColumn.Position;
    }
  }

  [Serializable]
  public class FolderListingColumnSorting
  {
    public int ID;
    public int Index;
    public bool SortAscending;

    public FolderListingColumnSorting() { }
    public FolderListingColumnSorting(CyviRelAPI.FolderListingColumnSorting columnSoringInfo)
    {
      this.ID = columnSoringInfo.ID;
      this.Index = columnSoringInfo.Index;
      this.SortAscending = columnSoringInfo.SortAscending;
    }
  }

  [Serializable]
  public class FolderListingUIState
  {
    public List<FolderListingColumn> Columns;
    public List<FolderListingColumnSorting> ColumnSortings;

    /// <summary>
    /// Leaves both lists null, while the copying constructor always creates them.
    /// </summary>
    public FolderListingUIState() { }
    public FolderListingUIState(CyviRelAPI.FolderListingUIState folderListingUIState)
    {
      // Sortings are copied before columns, and each list keeps the order of its API collection.
      // An empty API collection gives an empty list, not null.
      this.ColumnSortings = new List<FolderListingColumnSorting>();
      foreach (CyviRelAPI.FolderListingColumnSorting folderListingColumnSorting in folderListingUIState.ColumnSortings)
      {
        this.ColumnSortings.Add(new FolderListingColumnSorting(folderListingColumnSorting));
      }

      // Both API collections are read, so neither may be null here.
      this.Columns = new List<FolderListingColumn>();
      foreach (CyviRelAPI.FolderListingColumn folderListingColumn in folderListingUIState.Columns)
      {
        this.Columns.Add(new FolderListingColumn(folderListingColumn));
      }
    }
  }
}
