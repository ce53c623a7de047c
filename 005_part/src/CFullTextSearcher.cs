using System;

partial class CFullTextSearcher
{
  /// <summary>Rueckt zum naechsten zwischengespeicherten Treffer vor. Ist der Stapel verbraucht,
  ///  ohne dass die Suchmaschine leer lief, muss der naechste Stapel ab m_ulPos + m_ulCachedResults
  ///  per CacheResults geliefert werden; keine Datei enthaelt die Schnittstelle der Suchmaschine.</summary>
  [return:System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
  public virtual bool	MoveNext			()
  {
    bool	bAvailable		= false;
    bool	bNoMoreResults	= false;
    uint	ulNextResult	= 0;

    GetNextCachedResult (ref bAvailable, ref bNoMoreResults, ref ulNextResult);

    return bAvailable;
  }
}
