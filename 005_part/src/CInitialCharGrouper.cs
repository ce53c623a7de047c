/*
 * Assigns a string to an alphabetical bucket label by comparing its first character with the
 * Windows CompareString function, ignoring case, under a caller-given locale. CInitialCharGroups
 * holds a fixed table of bucket ranges and two ordered index lists into it. DetermineGroup first
 * checks where "ö" sorts relative to "z" in that locale to pick a list. It then walks that list
 * and returns the name of the first range that covers the value. All data is static and read-only,
 * so no call order is required.
 */
using System.Runtime.InteropServices;

class CInitialCharGroups
{
  public class CInitialGroupSpec
  {
    public CInitialGroupSpec (string pszGroupName, string pszGroupStartLetter, string pszGroupEndLetter, string pszGroupTestLetter)
    {
      m_pszGroupName			  = pszGroupName;
      m_pszGroupStartLetter		= pszGroupStartLetter;
      m_pszGroupEndLetter		  = pszGroupEndLetter;
      m_pszGroupTestLetter		= pszGroupTestLetter;
    }

    public string m_pszGroupName;
    public string m_pszGroupStartLetter;
    public string m_pszGroupEndLetter;
    public string m_pszGroupTestLetter;
  };

  /// <summary>
  /// Index lists into m_parrInitialGroupSpecs, tested in order. Set 1 splits u–y from z–ö, and set
  /// 2 uses the single u–z bucket. Both lists end with index 9, "other", which is returned untested
  /// as the fallback.
  /// </summary>
  public static readonly uint [] m_parrGroupSet1	= {0, 1, 2, 3, 4, 5, 7, 8, 9};
  public static readonly uint [] m_parrGroupSet2	= {0, 1, 2, 3, 4, 6, 8, 9};

  /// <summary>
  /// Position of the "z - ö" spec, whose test letter decides which index list applies.
  /// </summary>
  public static readonly uint IDX_GROUP_DEDUCER	= 7;
    
  /// <summary>
  /// Ranges are inclusive and compared by first character only. The "other" entry has empty bounds
  /// and is reached only as the fallback.
  /// </summary>
  public static readonly CInitialGroupSpec [] m_parrInitialGroupSpecs	= {
                                                  new CInitialGroupSpec ("a - d", "a", "d", "a"),
                                                  new CInitialGroupSpec ("e - h", "e", "h", "e"),
                                                  new CInitialGroupSpec ("i - l", "i", "l", "i"),
                                                  new CInitialGroupSpec ("m - p", "m", "p", "m"),
                                                  new CInitialGroupSpec ("q - t", "q", "t", "q"),
                                                  new CInitialGroupSpec ("u - y", "u", "y", "u"),
                                                  new CInitialGroupSpec ("u - z", "u", "z", "u"),
                                                  new CInitialGroupSpec ("z - ö", "z", "ö", "ö"),
                                                  new CInitialGroupSpec ("0 - 9", "0", "9", "0"),
                                                  new CInitialGroupSpec ("other", "",   "",  ""),
                                                };
 
  public static CInitialGroupSpec GetDeducerGroup ()
  {
    return m_parrInitialGroupSpecs [IDX_GROUP_DEDUCER];
  }
};

//---------------------------------------

class CInitialCharGrouper
{
  private class NativeMethods
  {
    public static readonly uint NORM_IGNORECASE	= 0x00000001;

    public static readonly int CSTR_LESS_THAN		= 1;
    public static readonly int CSTR_EQUAL				= 2;
    public static readonly int CSTR_GREATER_THAN	= 3;

    /// <summary>
    /// CompareString returns 1, 2 or 3 for less, equal or greater, and 0 on failure; BelongToGroup
    /// treats 0 as no match.
    /// </summary>
    [DllImport ("KERNEL32.dll", EntryPoint = "CompareString")]
    public static extern int CompareString      (
                                                [In]        uint        Locale,
                                                [In]        uint        dwCmpFlags,
                                                [In]        string			lpString1,
                                                [In]        int         cchCount1,
                                                [In]        string			lpString2,
                                                [In]        int         cchCount2
                                                );
  };

  public static string DetermineGroup (uint lcidLocale, string pszValue)
  {
    CInitialCharGroups.CInitialGroupSpec	igsGroupDeducer;
    uint[]			parrGroupSet;
    uint			ulGroupSetLen;

    igsGroupDeducer		= CInitialCharGroups.GetDeducerGroup ();
    // Checks whether "ö" lies in "z".."ö". The end comparison is always equal, so this is true
    // exactly where "ö" sorts at or after "z", which selects set 1.
    if (BelongToGroup (lcidLocale, igsGroupDeducer.m_pszGroupTestLetter, igsGroupDeducer))
    {
      parrGroupSet			= CInitialCharGroups.m_parrGroupSet1;
      ulGroupSetLen			= (uint)CInitialCharGroups.m_parrGroupSet1.Length;
    }
    else
    {
      parrGroupSet			= CInitialCharGroups.m_parrGroupSet2;
      ulGroupSetLen			= (uint)CInitialCharGroups.m_parrGroupSet2.Length;
    }

    uint idxGroup = 0;
    uint idxLast = ulGroupSetLen - 1;
    // The last list entry is never tested. If no earlier range matches, the loop ends with
    // idxGroup equal to idxLast, so "other" is returned. Example with set 2: "Ernst" fails a–d (E
    // is above d) and then matches e–h, because E equals e when case is ignored.
    for (idxGroup = 0; idxGroup < idxLast; idxGroup++)
    {
      if (BelongToGroup(lcidLocale, pszValue, CInitialCharGroups.m_parrInitialGroupSpecs[parrGroupSet[idxGroup]]))
        break;
    }

    return CInitialCharGroups.m_parrInitialGroupSpecs [parrGroupSet [idxGroup]].m_pszGroupName;
  }

  [return:MarshalAs(UnmanagedType.U1)]
  private static bool	BelongToGroup (uint lcidLocale, string pszValue, CInitialCharGroups.CInitialGroupSpec pigsGroup)
  {
    bool		bBelongsToGroup = false;
    int chkCondition;

    // An empty value matches no range, so DetermineGroup maps it to "other".
    if (pszValue.Length > 0)
    {
      //---------------------------------------
      // Check string against group

      chkCondition = NativeMethods.CompareString (lcidLocale, NativeMethods.NORM_IGNORECASE, pszValue, 1, pigsGroup.m_pszGroupStartLetter, 1);
      // The first character must compare at or above the start letter and at or below the end
      // letter.
      if (chkCondition == NativeMethods.CSTR_EQUAL || chkCondition == NativeMethods.CSTR_GREATER_THAN)
      {
        chkCondition = NativeMethods.CompareString (lcidLocale, NativeMethods.NORM_IGNORECASE, pszValue, 1, pigsGroup.m_pszGroupEndLetter, 1);
        if (chkCondition == NativeMethods.CSTR_EQUAL || chkCondition == NativeMethods.CSTR_LESS_THAN)
          bBelongsToGroup		= true;
      }
    }

    return bBelongsToGroup;
  }

  [return:MarshalAs(UnmanagedType.U1)]
  private static bool			UseGroupSet1 (uint lcidLocale)
  {
    CInitialCharGroups.CInitialGroupSpec	igsGroupDeducer;
    bool								fRetVal	= false;

    igsGroupDeducer			= CInitialCharGroups.GetDeducerGroup ();
    if (BelongToGroup (lcidLocale, igsGroupDeducer.m_pszGroupTestLetter, igsGroupDeducer))
      fRetVal					= true;

    return fRetVal;
  }
};
