using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>Rechte eines ACE: das untere Byte kennzeichnet die definierten Rechte, das obere
///  Byte, welche davon gewaehrt sind; ein definiertes und nicht gewaehrtes Recht ist verboten.
///  Bitposition 0 Lesen, 1 Bearbeiten, 2 Rechte aendern, 3 Objekte anhaengen.</summary>
class CM_ACEData
{
  public static readonly byte		OBJECTACCESS_READ				= 0x01;
  public static readonly byte		OBJECTACCESS_EDIT				= 0x02;
  public static readonly byte		OBJECTACCESS_CHANGE_SECURITY	= 0x04;

  /// <summary>Objektzugriff je ACE-Recht, nach Bitposition; "Objekte anhaengen" hat keinen.</summary>
  public static readonly byte []	sm_ataOBJECTACCESS	= { OBJECTACCESS_READ, OBJECTACCESS_EDIT, OBJECTACCESS_CHANGE_SECURITY };

  public static readonly ushort	M_ACE_BIT_READ_DEFINED				= 0x0001;
  public static readonly ushort	M_ACE_BIT_READ_ALLOWED				= 0x0100;
  public static readonly ushort	M_ACE_BIT_ATTACH_OBJECTS_DEFINED	= 0x0008;

  protected ushort m_usRights;

  [return:MarshalAs(UnmanagedType.U1)]
  public override bool		Equals				(object px)
  {
    CM_ACEData	p	= px as CM_ACEData;

    return p != null && m_usRights == p.m_usRights;
  }

  public static uint		GetSize				(uint ulStructVersion)
  {
    return sizeof (ushort);
  }

  public void				SetFromBytes		(BinaryReader reader, uint ulStructVersion)
  {
    m_usRights	= reader.ReadUInt16 ();
  }

  public void				SetRights			(ushort usRights)
  {
    m_usRights	= usRights;
  }

  /// <summary>Gewaehrt sein kann nur ein definiertes Recht.</summary>
  [return:MarshalAs(UnmanagedType.U1)]
  public bool				IsValid				()
  {
    return ((m_usRights >> 8) & ~m_usRights & 0xFF) == 0;
  }

  public byte				GetAllowedRights	(byte [] ataMap)
  {
    return Translate (ataMap, m_usRights & (m_usRights >> 8));
  }

  public byte				GetDeniedRights		(byte [] ataMap)
  {
    return Translate (ataMap, m_usRights & ~(m_usRights >> 8) & 0xFF);
  }

  private static byte		Translate			(byte [] ataMap, int iRights)
  {
    byte	t	= 0;

    for (int i = 0; i < ataMap.Length; i++)
    {
      if ((iRights & (1 << i)) != 0)
        t	|= ataMap [i];
    }

    return t;
  }

  /// <summary>Verbieten gilt immer: definiert ist, was einer der beiden definiert, gewaehrt,
  ///  was einer gewaehrt und keiner verbietet.</summary>
  public static ushort		MergeRights			(CM_ACEData ACEdata1, CM_ACEData ACEdata2)
  {
    int		iDefined	= (ACEdata1.m_usRights | ACEdata2.m_usRights) & 0xFF;
    int		iDenied		= (ACEdata1.m_usRights & ~(ACEdata1.m_usRights >> 8)) | (ACEdata2.m_usRights & ~(ACEdata2.m_usRights >> 8));

    return (ushort) (iDefined | ((iDefined & ~iDenied) << 8));
  }

  /// <summary>Uebertraegt ein definiertes Quellrecht (definiert und gewaehrt) auf das zu
  ///  aktualisierende Recht, dessen Gewaehrt-Bit acht Bits hoeher liegt.</summary>
  public void				UpgradeAccessRights	(ushort rightsDefinedBitSrc, ushort rightsAllowedBitSrc, ushort rightsDefinedBitsToUpdate)
  {
    if ((m_usRights & rightsDefinedBitSrc) != 0)
    {
      m_usRights	|= rightsDefinedBitsToUpdate;

      if ((m_usRights & rightsAllowedBitSrc) != 0)
        m_usRights	|= (ushort) (rightsDefinedBitsToUpdate << 8);
      else
        m_usRights	&= (ushort) ~(rightsDefinedBitsToUpdate << 8);
    }
  }
}
