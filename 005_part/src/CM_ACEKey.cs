/*
 * Holds the key of one ACE, a user or group ID plus a pseudo-user flag, and reads it from a binary
 * stream whose layout depends on the struct version.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>Schluessel eines ACE: Benutzer- oder Gruppen-ID, ab Strukturversion 1 mit der
///  Kennzeichnung als Pseudo-Benutzer (die das Legacy-Format nicht kennt).</summary>
class CM_ACEKey : IComparable<CM_ACEKey>
{
  protected int		m_lID;
  protected bool	m_bPseudoUser;

  public int				CompareTo			(CM_ACEKey p)
  {
    // Keys with different flags are ordered by the flag alone, and false sorts before true, so ID
    // 900 as a normal user comes before ID 1 as a pseudo-user.
    if (m_bPseudoUser != p.m_bPseudoUser)
      return m_bPseudoUser.CompareTo (p.m_bPseudoUser);

    return m_lID.CompareTo (p.m_lID);
  }

  [return:MarshalAs(UnmanagedType.U1)]
  public override bool		Equals				(object px)
  {
    CM_ACEKey	p	= px as CM_ACEKey;

    return p != null && CompareTo (p) == 0;
  }

  public int				GetID				()
  {
    return m_lID;
  }

  [return:MarshalAs(UnmanagedType.U1)]
  public bool				IsPseudoUserACE		()
  {
    return m_bPseudoUser;
  }

  public uint				GetSize				(uint ulStructVersion)
  {
    // Version 0 is 4 bytes, the ID only; every later version adds one byte for the flag, 5 in all.
    return (uint) (0 == ulStructVersion ? sizeof (int) : sizeof (int) + sizeof (bool));
  }

  public void				SetFromBytes		(BinaryReader reader, uint ulStructVersion)
  {
    m_lID			= reader.ReadInt32 ();
    // The && skips ReadBoolean for version 0, so the bytes read match GetSize.
    m_bPseudoUser	= 0 < ulStructVersion && reader.ReadBoolean ();
  }
}
