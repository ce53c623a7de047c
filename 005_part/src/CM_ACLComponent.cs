using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

/// <summary>ACL-Komponente (die automatischen und die Benutzerdefinierten teilen sich
///  die Struktur)</summary>
class CM_ACLComponent
{
  ///<summary>Etwas besser sprechendes Missing als 1 fr false.</summary>
  public static readonly int		M_ACLCOMPONENT_NAMEDACL_UNINITIALIZED	= System.Int32.MinValue;
  ///<summary>Kennzeichnung der ACL-Komponente als unvernderte Kopie der Datenbank.</summary>
  public static readonly int		M_ACLCOMPONENT_STATUS_CLEAN						= 0;
  ///<summary>Kennzeichnung der ACL-Komponente als geloscht.</summary>
  public static readonly int		M_ACLCOMPONENT_STATUS_DELETED					= 1;

  /// <summary>
  /// Status is a bit field; IsDeleted tests only the DELETED bit, so other bits may be set
  /// alongside it.
  /// </summary>
  protected int m_mas = M_ACLCOMPONENT_STATUS_CLEAN;
  /// <summary>
  /// Int32.MinValue marks "no named ACL"; it is reset to this on every legacy read.
  /// </summary>
  protected int m_lNamedACLID = M_ACLCOMPONENT_NAMEDACL_UNINITIALIZED;
  protected int m_lCurrentUser = int.MinValue;

  /// <summary>ACEs der ACL sind in diesem Vektor gespeichert.</summary>
  protected readonly SortedList <CM_ACEKey, CM_ACEData> m_vecACEs = new SortedList<CM_ACEKey, CM_ACEData>();

  /// <summary>OVERRIDABILITY-ACEs der ACL sind in diesem Vektor gespeichert.</summary>
  protected readonly SortedList <CM_ACEKey, CM_ACEData> m_vecOverridabilityACEs = new SortedList<CM_ACEKey, CM_ACEData>();

  /// <summary>Vergleicht, ob diese ACL identisch mit der bergebenen ist.</summary>
  /// <param name="px">bergeben, um die Vergleichsdaten abzurufen.</param>
  [return:MarshalAs(UnmanagedType.U1)]
  public override bool		Equals				(object px)
  {
    // The cast result is only used after the exact type check below, so a subclass instance never
    // compares equal.
    CM_ACLComponent	p	= px as CM_ACLComponent;
    bool			b	= false;

    if (px != null && GetType () == px.GetType ())
    {
      // Both lists are sorted by key, so equal counts plus pairwise equality at each index means
      // identical contents in identical order.
      if (m_vecACEs.Count == p.m_vecACEs.Count && m_vecOverridabilityACEs.Count == p.m_vecOverridabilityACEs.Count)
      {
        b	= true;

        for (int i = 0; b && i < m_vecACEs.Count; i++)
        {
          b	= m_vecACEs.Keys [i].Equals (p.m_vecACEs.Keys [i]);

          if (b)
            b	= m_vecACEs.Values [i].Equals (p.m_vecACEs.Values [i]);
        }

        for (int i = 0; b && i < m_vecOverridabilityACEs.Count; i++)
        {
          b	= m_vecOverridabilityACEs.Keys [i].Equals (p.m_vecOverridabilityACEs.Keys [i]);

          if (b)
            b	= m_vecOverridabilityACEs.Values [i].Equals (p.m_vecOverridabilityACEs.Values [i]);
        }

        // Status, named ACL and current user must also match, so two ACLs with the same ACEs but
        // different status are unequal.
        if (b && m_mas == p.m_mas && m_lNamedACLID == p.m_lNamedACLID && m_lCurrentUser == p.m_lCurrentUser)
          return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Effective access: a bit counts only if some ACE allows it and none denies it. Example: allowed
  /// 0x07, denied 0x02 gives 0x05.
  /// </summary>
  private byte		GetAccess			(byte [] ataMap, int [] parrUserAndGroups)
  {
    byte	tAccessAllowed;
    byte	tAccessDenied;

    tAccessAllowed	= tAccessDenied	= 0;
    GetAccess (ataMap, parrUserAndGroups, ref tAccessAllowed, ref tAccessDenied);

    return (byte) (~tAccessDenied & tAccessAllowed);
  }

  /// <summary>Ermittelt die in der ACL dem Subjekt gewhrten Rechte und verbietenen
  ///  Rechte (effektiv nur fr Objektzugriff verwendet).</summary>
  /// <param name="lUserOrGroup">Zu prfendes Subjekt.</param>
  /// <param name="taccessAllowed">Variable, in die die gesetzten Bits der Bitmaske
  ///  der gewhrten Objektrechte geschrieben wird.</param>
  /// <param name="taccessDenied">Variable, in die die gesetzten Bits der Bitmaske
  ///  der verbotenen Objektrechte geschrieben wird.</param>
  /// <param name="ataMap">Umsetzungstabelle, die ausgewertet werden soll (damit
  ///  Permissions bzw. ElbeLia objektivert werden knnen).</param>
  private void		GetAccess			(byte [] ataMap, int lUserOrGroup, ref byte taccessAllowed, ref byte taccessDenied)
  {
    byte		tAccessAllowed	= 0, tAccessDenied = 0;

    // Every ACE whose key ID matches contributes; rights from several matching ACEs are
    // OR-combined.
    for (int i = 0; i < m_vecACEs.Count; i++)
    {
      if (m_vecACEs.Keys [i].GetID () == lUserOrGroup)
      {
        CM_ACEData	ACEdata	= m_vecACEs.Values [i];

        tAccessAllowed	|= ACEdata.GetAllowedRights   (ataMap);
        tAccessDenied	  |= ACEdata.GetDeniedRights    (ataMap);
      }
    }

    // The out values are overwritten, not merged, so callers reusing variables get this subject's
    // rights alone.
    taccessAllowed	= tAccessAllowed;
    taccessDenied	  = tAccessDenied;
  }

  /// <summary>Ermittelt die in der ACL mehreren Subjekten gewhrten Rechte und
  ///  verbietenen Rechte (effektiv nur fr Objektzugriff verwendet).</summary><param
  ///  name="parrUserAndGroups">Zu prfende Subjekte (fr jedes Subjekt wird eine Abfrage
  ///  durchgefhrt, nur falls das Recht keiner Abfrage zugewiesen wurde, wird es vom
  ///  Test auf Verweigerung oder Gewhrung abgezogen; verweigern gilt immer, gewhren
  ///  nur dann, wenn gewhrt und nicht verweigert).</param><param name="taccessAllowed">Variable,
  ///  in die die gesetzten Bits der Bitmaske der gewhrten Objektrechte geschrieben
  ///  wird.</param><param name="taccessDenied">Variable, in die die gesetzten Bits
  ///  der Bitmaske der verbotenen Objektrechte geschrieben wird.</param><param name="ataMap">Umsetzungstabelle,
  ///  die ausgewertet werden soll (damit Permissions bzw. ElbeLia objektivert werden
  ///  knnen).</param>
  public void			GetAccess			(byte [] ataMap, int [] parrUserAndGroups, ref byte taccessAllowed, ref byte taccessDenied)
  {
    byte		tAccessAllowed	= 0, tAccessDenied = 0;

    // Allowed and denied are each OR-ed across all subjects; an empty array yields 0 for both, so
    // nothing is granted.
    for (int i = 0; i < parrUserAndGroups.Length; i++)
    {
      byte	t1, t2;

      t1	= t2	= 0;
      GetAccess (ataMap, parrUserAndGroups [i], ref t1, ref t2);
      tAccessAllowed	|= t1;
      tAccessDenied	  |= t2;
    }

    taccessAllowed	  = tAccessAllowed;
    taccessDenied	    = tAccessDenied;
  }

  /// <summary>Ermittelt die Laenge des fr das Speichern der ACL-Daten ntigen Puffers
  ///  in Bytes.</summary>
  public uint				GetSize				(uint ulStructVersion)
  {
    // Version 0 skips pseudo-user ACEs, since the legacy layout cannot hold them.
    uint uiRetVal = 0;
    for (int i = 0; i < m_vecACEs.Count; i++)
    {
      CM_ACEKey	ACEkey	= m_vecACEs.Keys [i];

      if (0 < ulStructVersion || false == ACEkey.IsPseudoUserACE ())
        uiRetVal += ACEkey.GetSize (ulStructVersion) + CM_ACEData.GetSize (ulStructVersion);
    }

    // Legacy layout is the ACE entries plus one leading uint count.
    if (0 == ulStructVersion)
      return uiRetVal + sizeof (uint);	// Disk size minus accumulated sizes of ACEs

    uint uiRetVal2 = 0;
    for (int i = 0; i < m_vecOverridabilityACEs.Count; i++)
    {
      CM_ACEKey ACEkey = m_vecOverridabilityACEs.Keys[i];

      uiRetVal2 += ACEkey.GetSize(ulStructVersion) + CM_ACEData.GetSize(ulStructVersion);
    }

    // The five ints are status, named ACL ID, current user and the two list counts written by the
    // versioned layout.
    return uiRetVal + uiRetVal2 + sizeof(int) * 5;
  }

  /// <summary>Prft, ob die ACL leer ist.</summary>
  [return:MarshalAs(UnmanagedType.U1)]
  public bool				IsEmpty				()
  {
    // Only the regular ACEs count; an ACL holding just overridability ACEs reports empty.
    return m_vecACEs.Count == 0;
  }

  /// <summary>De-serialisiert die ACL.</summary>
  /// <param name="reader">Leser, aus dem die Daten gelesen werden sollen,
  ///  die diese ACL an Angaben enthlt.</param>
  public void				SetFromBytes		(BinaryReader reader, uint ulStructVersion, uint ulLegacyACEs)
  {
    // Version 0 carries only ACEs; status, named ACL and current user have no stored value and get
    // their defaults.
    if (0 == ulStructVersion)
    {
      // Legacy case

      m_mas						= M_ACLCOMPONENT_STATUS_CLEAN;
      m_lNamedACLID			= M_ACLCOMPONENT_NAMEDACL_UNINITIALIZED;
      m_lCurrentUser		= int.MinValue;

      m_vecOverridabilityACEs.Clear ();
      m_vecACEs.Clear ();
      // The do-while would run with a count of 0, so the guard keeps an empty ACL from reading one
      // entry.
      if (0 < ulLegacyACEs)
      {
        uint i = ulLegacyACEs;
        do
        {
          CM_ACEKey ACEkey = new CM_ACEKey();
          ACEkey.SetFromBytes(reader, 0);
          CM_ACEData ACEdata = new CM_ACEData();
          ACEdata.SetFromBytes(reader, 0);

          int idx = m_vecACEs.IndexOfKey (ACEkey);
          // Legacy data can repeat a key; duplicates are folded into the existing entry by merging
          // rights instead of failing on Add.
          if (-1 == idx)
          {
            m_vecACEs.Add (ACEkey, ACEdata);
          }
          else
          {
            CM_ACEData ACEdata2 = m_vecACEs.Values [idx];
            ushort rights = CM_ACEData.MergeRights (ACEdata2, ACEdata);
            ACEdata2.SetRights (rights);
          }

          --i;
        } while (i > 0);
      }
    }
    else
    {
      // Field order here must match GetSize: three ints, ACE count, ACEs, overridability count,
      // overridability ACEs.
      m_mas = reader.ReadInt32();
      m_lNamedACLID = reader.ReadInt32();
      m_lCurrentUser = reader.ReadInt32();

      uint count = reader.ReadUInt32();
      m_vecACEs.Clear();
      if (0 < count)
      {
        uint i = count;
        do
        {
          CM_ACEKey ACEkey = new CM_ACEKey();
          ACEkey.SetFromBytes(reader, ulStructVersion);
          CM_ACEData ACEdata = new CM_ACEData();
          ACEdata.SetFromBytes(reader, ulStructVersion);

          // Add throws on a duplicate key, so unlike the legacy path a repeated key in versioned
          // data aborts the read.
          m_vecACEs.Add (ACEkey, ACEdata);
          --i;
        } while (i > 0);
      }

      count = reader.ReadUInt32();
      m_vecOverridabilityACEs.Clear();
      if (0 < count)
      {
        uint i = count;

        do
        {
          CM_ACEKey ACEkey = new CM_ACEKey();
          ACEkey.SetFromBytes(reader, ulStructVersion);
          CM_ACEData ACEdata = new CM_ACEData();
          ACEdata.SetFromBytes(reader, ulStructVersion);

          m_vecOverridabilityACEs.Add(ACEkey, ACEdata);

          --i;
        } while (i > 0);
      }
    }

    // Only the regular ACEs are validated; overridability ACEs are not checked.
    if (!this.IsValid ())
      throw new System.ArgumentException ("Byte array is too short.", "pbyteACL");
  }

  /// <summary>Gibt an, ob der gesamte Inhalt dieser ACL-Komponente korrekt ist.</summary>
  /// <returns>Falls dieser Puffer durch De-Serialisierung korrekt eingelesen wurde,
  ///  wird TRUE zurck geliefert, sonst FALSE.</returns>
  [return:MarshalAs(UnmanagedType.U1)]
  public bool				IsValid				()
  {
    bool		fRetVal	= true;

    for (int i = 0; fRetVal && i < m_vecACEs.Count; i++)
      fRetVal				= m_vecACEs.Values [i].IsValid ();

    return fRetVal;
  }

  [return:MarshalAs(UnmanagedType.U1)]
  public bool				IsDeleted			()
  {
    return (m_mas & M_ACLCOMPONENT_STATUS_DELETED) != 0;
  }

  public int				GetModificationStatus			()
  {
    return m_mas;
  }

  public void				SetModificationStatus			(int mas)
  {
    m_mas				= mas;
  }

  public void				SetNamedACL			(int lNamedACLID)
  {
    m_lNamedACLID			= lNamedACLID;
  }

  public void UpgradeAccessRights (ushort rightsDefinedBitSrc, ushort rightsAllowedBitSrc, ushort rightsDefinedBitsToUpdate)
  {
    for (int i = 0; i < m_vecACEs.Count; i++)
    {
      m_vecACEs.Values [i].UpgradeAccessRights (rightsDefinedBitSrc, rightsAllowedBitSrc, rightsDefinedBitsToUpdate);
    }
  }
}
