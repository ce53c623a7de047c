/*
 * Holds one page of full-text search hits and lets a caller step through them.
 * CFullTextSearchResult stores one hit's type, ID, version, index ID and score. CFullTextSearcher
 * creates a COM object from a CLSID on a named server. CacheResults fills records from parallel
 * arrays and rewinds the cursor. GetNextCachedResult advances that cursor and reports whether a
 * cached hit, the end of the search, or neither was reached. Current reads the record at the
 * cursor.
 */
using System;
using System.Collections.Generic;

class CFullTextSearchResult
{
  private int	m_iObjType;
  private int	m_iObjID;
  private int	m_iObjVer;
  private int	m_iIndexID;
  private int m_iScore;

  public CFullTextSearchResult (int iObjType, int iObjID, int iObjVer, int iIndexID, int iScore)
  {
    m_iObjType	= iObjType;
    m_iObjID	= iObjID;
    m_iObjVer	= iObjVer;
    m_iIndexID	= iIndexID;
    m_iScore	= iScore;
  }

  public int		GetObjType	()
  {
    return m_iObjType;
  }

  public int		GetObjID	()
  {
    return m_iObjID;
  }

  public int		GetObjVer	()
  {
    return m_iObjVer;
  }

  public int		GetIndexID	()
  {
    return m_iIndexID;
  }

  public int		GetScore	()
  {
    return m_iScore;
  }

}

partial class CFullTextSearcher : System.Collections.IEnumerator
{
  private int				m_iExtID;
  private object		m_pfulltextsearcher;

  private uint				m_ulPos;
  /// <summary>
  /// Indexes below the cached count are readable; indexes below the requested count but not cached
  /// signal that the search has ended.
  /// </summary>
  private uint				m_ulRequestedResults;
  private uint				m_ulCachedResults;
  private CFullTextSearchResult [] m_arrResults;
  private int				m_lCurResult;

  /// <summary>
  /// Guid throws on a malformed CLSID string; Reset then places the cursor before the first result.
  /// </summary>
  public CFullTextSearcher (int iExtID, string pszExtSearcherCLSID, string pszExtServerName)
  {
    m_iExtID			= iExtID;

    Guid g				  = new Guid  (pszExtSearcherCLSID);
    Type t				  = Type.GetTypeFromCLSID	(g, pszExtServerName);
    m_pfulltextsearcher	= Activator.CreateInstance	(t);

    Reset ();
  }

  // Overriden from enumerator
  public virtual object Current
  {
    get
    {
      return m_arrResults [m_lCurResult];
    }
  }

  public virtual void	Reset				()
  {
    m_ulPos					= 0;
    m_ulRequestedResults	= 0;
    m_ulCachedResults		= 0;
    m_lCurResult			= -1;
  }

  /// <summary>
  /// Example with 10 requested and 4 fetched: calls 1–4 report available with indexes 0–3, calls
  /// 5–10 report no more results, and later calls clear both flags. ulNextResult is written only in
  /// the first case.
  /// </summary>
  public void			GetNextCachedResult (ref bool bAvailable, ref bool bNoMoreResults, ref uint ulNextResult)
  {
    uint ulResult		= (uint) (++ m_lCurResult);

    if (ulResult < m_ulCachedResults)
    {
      bAvailable				= true;
      bNoMoreResults			= false;
      ulNextResult			= ulResult;
    }
    else if (ulResult < m_ulRequestedResults)
    {
      bAvailable				= false;
      bNoMoreResults			= true;
    }
    else
    {
      bAvailable				= false;
      bNoMoreResults			= false;
    }
  }

  public void			CacheResults (uint ulPos, uint ulCountRequested, uint ulCountFetched, int [] arrObjTypes, int [] arrObjIDs, int [] arrObjVers, int [] arrIndexIDs, int [] arrScores)
  {
    m_ulPos					= ulPos;
    m_ulRequestedResults	= ulCountRequested;
    m_ulCachedResults		= ulCountFetched;

    // Replaces any earlier page. Each input array needs at least ulCountFetched elements, or the
    // loop throws IndexOutOfRangeException.
    m_arrResults			= new CFullTextSearchResult [(int) ulCountFetched];

    for (uint ulFetched = 0; ulFetched < ulCountFetched; ++ ulFetched)
    {
      m_arrResults [ulFetched]	= new CFullTextSearchResult	(arrObjTypes [ulFetched],
                                                                    arrObjIDs [ulFetched],
                                                                    arrObjVers [ulFetched],
                                                                    arrIndexIDs [ulFetched],
                                                                    arrScores [ulFetched]);
    }

    m_lCurResult			= -1;
  }
}
