/*
 * Bit flags meant to be OR-combined: value 3 selects both groupings, and 0 selects none.
 */
using System;

namespace CyviRel.Web.Service.Structs
{
    [Flags]
    public enum GroupingInfo
    {
        GroupingInfoNone = 0,
        GroupingInfoGroupObjectsByObjectType = 1,
        GroupingInfoGroupViewsAndFolders = 2,
    }
}
