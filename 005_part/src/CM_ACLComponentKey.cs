/*
 * Reads the ID of an automatic ACL component key, and compares and orders keys by that ID alone.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>Schluessel einer automatischen ACL-Komponente.</summary>
class CM_ACLComponentKey : IComparable<CM_ACLComponentKey>
{
  protected int		m_lID;

  public int				CompareTo			(CM_ACLComponentKey p)
  {
    return m_lID.CompareTo (p.m_lID);
  }

  [return:MarshalAs(UnmanagedType.U1)]
  public override bool		Equals				(object px)
  {
    CM_ACLComponentKey	p	= px as CM_ACLComponentKey;

    return p != null && m_lID == p.m_lID;
  }

  public void				SetFromBytes		(BinaryReader reader, uint ulStructVersion)
  {
    // Reads four bytes in every struct version; ulStructVersion is not consulted.
    m_lID	= reader.ReadInt32 ();
  }
}
