using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

/// <summary>Datenstruktur zum Speichern von ACL-Daten.</summary>
class CM_ACL
{
  /// <summary>Der weitaus strkste ACL-Datenblock.</summary>
  protected readonly CM_ACLComponent	m_aclcompoCustom	= new CM_ACLComponent ();

  /// <summary>Die automatischen ACLs einer ACL sind in diesem Vektor gespeichert.</summary>
  protected readonly SortedList <CM_ACLComponentKey, CM_ACLComponent> m_vecAutomaticComponents = new SortedList<CM_ACLComponentKey, CM_ACLComponent>();

  /// <summary>
  /// Int32.MinValue means not checked out, matching HasCheckedOutToUser.
  /// </summary>
  protected int							m_lCheckedOutToUser = int.MinValue;
  /// <summary>DID200503101454 ACL mit anderer gezippter ACL zwangsfusionieren</summary>.
  protected bool						m_bIgnoreSecondaryACL = false;
  protected CM_ACL					m_paclSecondary;

  public static readonly uint		STRUCTVERSION_OLDEST_SUPPORTED	= 13;
  public static readonly uint		STRUCTVERSION_CURRENT			= 14;

  /// <summary>
  /// These values are one apart and act as trailing tags after the ACL body; the first is followed
  /// by a 4-byte named ACL ID.
  /// </summary>
  private static readonly uint MAGIC_NUMBER_IN_UNSERIALIZED_DATA_FOR_UPGRADE_NACL_LINKAGE = 2614326871;
  private static readonly uint MAGIC_NUMBER_IN_UNSERIALIZED_DATA_FOR_UPGRADE_READ_TO_ATTACH = 2614326872;

  /// <summary>Vergleicht, ob diese ACL identisch mit der bergebenen ist.</summary>
  /// <param name="px">bergeben, um die Vergleichsdaten abzurufen.</param>
  [return:MarshalAs(UnmanagedType.U1)]
  public override bool		Equals				(object px)
  {
    CM_ACL	p	= px as CM_ACL;

    bool			b	= false;

    // Only the exact same type compares, and a secondary ACL never takes part in equality.
    if (px != null && GetType () == px.GetType ())
    {
      if (m_vecAutomaticComponents.Count == p.m_vecAutomaticComponents.Count)
      {
        b	= true;

        for (int i = 0; b && i < m_vecAutomaticComponents.Count; i++)
        {
          b	= m_vecAutomaticComponents.Keys [i].Equals (p.m_vecAutomaticComponents.Keys [i]);

          if (b)
            b	= m_vecAutomaticComponents.Values [i].Equals (p.m_vecAutomaticComponents.Values [i]);
        }

        if (b && m_aclcompoCustom.Equals (p.m_aclcompoCustom))
          b	= true;
        else
          b	= false;
     }

      b	= b && m_bIgnoreSecondaryACL == p.m_bIgnoreSecondaryACL;
    }

    return b;
  }

  /// <summary>Prft, ob ein bestimmter Benutzer eine bestimmte Menge an Rechten auf
  ///  diese ACL besitzt.</summary>
  /// <param name="parrUserAndGroups">Liste der zu prfenden Benutzer/Gruppen.</param>
  /// <param name="objaccessDesired">Auf Gltigkeit zu prfendes Recht.</param>
  [return:MarshalAs(UnmanagedType.U1)]
  public bool			CheckObjectAccess	(int [] parrUserAndGroups, byte	objaccessDesired)
  {
    byte tAccessAllowed = 0;
    byte tAccessDenied = 0;
    byte objaccessActual = 0;

    // Only the first entry of the list is compared with the checkout owner; that owner is never
    // refused read, edit or change-security.
    if (m_lCheckedOutToUser != int.MinValue && parrUserAndGroups.Length > 0 && parrUserAndGroups[0] == m_lCheckedOutToUser)
    {
      objaccessDesired &= (byte)~(CM_ACEData.OBJECTACCESS_READ | CM_ACEData.OBJECTACCESS_EDIT | CM_ACEData.OBJECTACCESS_CHANGE_SECURITY);
    }

    // If nothing is left to check, objaccessActual stays 0 and the final test still passes,
    // because 0 & 0 == 0.
    if (objaccessDesired != 0)
    {
      m_aclcompoCustom.GetAccess (CM_ACEData.sm_ataOBJECTACCESS, parrUserAndGroups, ref tAccessAllowed, ref tAccessDenied);
      byte tAccessAllowedSum = tAccessAllowed;
      byte tAccessDeniedSum = tAccessDenied;

      for (int i = 0; i < m_vecAutomaticComponents.Count; i++)
      {
        CM_ACLComponent aclcompo = m_vecAutomaticComponents.Values [i];

        // Deleted automatic components are skipped and therefore neither grant nor restrict
        // anything.
        if (!aclcompo.IsDeleted ())
        {
          aclcompo.GetAccess (CM_ACEData.sm_ataOBJECTACCESS, parrUserAndGroups, ref tAccessAllowed, ref tAccessDenied);

          // Automatic components may only narrow: allowed is AND-ed and denied is OR-ed. Example:
          // custom allows 0x07 and a component allows 0x03, so 0x03 remains.
          tAccessAllowedSum	&= tAccessAllowed;
          tAccessDeniedSum	|= tAccessDenied;
        }
      }

      objaccessActual = (byte)(~tAccessDeniedSum & tAccessAllowedSum);
    }

    if ((objaccessActual & objaccessDesired) == objaccessDesired)
      return true;

    return false;
  }

  /// <summary>Greift auf die Teil-ACL der manuell geschtzten Objekte zu</summary>
  /// <returns></returns>
  public CM_ACLComponent	AccessCustomComponent ()
  {
    return m_aclcompoCustom;
  }

  /// <summary>Prft, ob die ACL leer ist.</summary>
  [return:MarshalAs(UnmanagedType.U1)]
  public bool				IsEmpty				()
  {
    return m_aclcompoCustom.IsEmpty ();
  }

  /// <summary>De-serialisiert diesen Datenblock.</summary>
  /// <param name="pbyteACL">Zeiger auf den Zieldatenblock.</param>
  /// <param name="i64Offset">Offset im Puffer (mit der De-Serialisierung wird der
  ///  Wert des ersten nach den Daten diese ACL in jenen Puffer geschrieben).</param>
  public void			SetFromBytes		(byte [] pbyteACL, long i64Offset, ref long i64BytesRead)
  {
    BinaryReader reader = new BinaryReader(new MemoryStream(pbyteACL), System.Text.Encoding.Unicode);
    MemoryStream memStream = (MemoryStream)(reader.BaseStream);
    memStream.Position = i64Offset;
    try
    {
      // At least the 4-byte leading word must be present past the offset.
      if (memStream.Length - i64Offset < sizeof (uint))
        throw new System.ArgumentException ("Byte array is too short.", "pbyteACL");

        bool bIncompleteDataTypeLandingPad = false;

        uint versionOrSizingNumber = reader.ReadUInt32();

        // A nonzero first word is a legacy ACE count, not a version; legacy data has no automatic
        // components.
        if (versionOrSizingNumber > 0)
        {
          m_aclcompoCustom.SetFromBytes(reader, 0, versionOrSizingNumber);
          m_vecAutomaticComponents.Clear();
        }
        else
        {
          bIncompleteDataTypeLandingPad = true;

          // possibly NACL format (memory optimized)
          if (memStream.Length - i64Offset != sizeof(uint))
          {
            bIncompleteDataTypeLandingPad = false;

            long oldPosition = memStream.Position;
            for (;;)
            {
              // The position is absolute in the buffer, so the scan runs to the buffer's end
              // whatever the offset.
              if (memStream.Length - memStream.Position <= 0)
                break;

              uint magicNumberIndicator = reader.ReadUInt32();

              if (magicNumberIndicator == MAGIC_NUMBER_IN_UNSERIALIZED_DATA_FOR_UPGRADE_NACL_LINKAGE)
              {
                reader.ReadUInt32();	// just skip the subsequent NACL-ID
                                      // (we don't have access to the NACL table
                                      // at this point without access forming
                                      // a circular dependency)
                bIncompleteDataTypeLandingPad = true;
              }
              else if (magicNumberIndicator == MAGIC_NUMBER_IN_UNSERIALIZED_DATA_FOR_UPGRADE_READ_TO_ATTACH)
              {
                bIncompleteDataTypeLandingPad = true;
              }
              else
              {
                bIncompleteDataTypeLandingPad = false;
                break;
              }
            }

            // The scan only peeks; the position goes back so the tag loop below or the versioned
            // reader starts at the same place.
            memStream.Seek (oldPosition, SeekOrigin.Begin);
          }

          if (bIncompleteDataTypeLandingPad)
          {
            // A tag-only payload still resets the custom component as an empty legacy ACL before
            // the tags are applied.
            m_aclcompoCustom.SetFromBytes(reader, 0, 0);
            m_vecAutomaticComponents.Clear();

            // and continue below to load the magic plausibility numbers
          }
          else
          {
            uint structVersion = reader.ReadUInt32();

            // Only versions 13 to 14 inclusive are accepted; anything else throws before any
            // component is changed.
            if (structVersion < STRUCTVERSION_OLDEST_SUPPORTED)
              throw new System.ArgumentException("Struct version older than oldest supported.", "pbyteACL");
            if (structVersion > STRUCTVERSION_CURRENT)
              throw new System.ArgumentException("Struct version newer than latest.", "pbyteACL");

            m_aclcompoCustom.SetFromBytes(reader, structVersion, 0);

            uint ulCount = reader.ReadUInt32 ();
            m_vecAutomaticComponents.Clear ();
            if (0 < ulCount)
            {
              uint	u = ulCount;

              do
              {
                CM_ACLComponentKey ackey = new CM_ACLComponentKey();

                ackey.SetFromBytes (reader, structVersion);

                CM_ACLComponent aclcompo = new CM_ACLComponent();

                aclcompo.SetFromBytes (reader, structVersion, 0);

                m_vecAutomaticComponents.Add (ackey, aclcompo);

                -- u;
              }
              while (u > 0);
            }

            m_lCheckedOutToUser = reader.ReadInt32 ();
            m_bIgnoreSecondaryACL = reader.ReadBoolean ();

            bool bSecondaryACL = reader.ReadBoolean();
            if (bSecondaryACL)
            {
              m_paclSecondary             = new CM_ACL ();
              long lSecondaryACLLength    = 0;
              // The secondary ACL is read recursively from the same buffer at the current
              // position; its byte count advances this stream.
              m_paclSecondary.SetFromBytes(pbyteACL, memStream.Position, ref lSecondaryACLLength);
              memStream.Position         += lSecondaryACLLength;
            }
          }
        }

      // Trailing upgrade tags may follow any format; an unknown word ends the loop and is left
      // unread for whatever follows this ACL.
      while (memStream.Length - memStream.Position > 0)
      {

        long tagPosition = memStream.Position;
        uint magicNumberIndicator = 0;
        // Fewer than 4 bytes left leaves the indicator at 0, which falls to break.
        if (memStream.Length - memStream.Position >= sizeof (uint))
        {
          magicNumberIndicator = reader.ReadUInt32();
        }

        if (magicNumberIndicator == MAGIC_NUMBER_IN_UNSERIALIZED_DATA_FOR_UPGRADE_NACL_LINKAGE)
        {
          if (memStream.Length - memStream.Position < sizeof (int))
            throw new System.ArgumentException("Additional data 0x9BD37657 too short.", "pbyteACL");
          int lockingNACLID = reader.ReadInt32 ();
          m_aclcompoCustom.SetNamedACL (lockingNACLID);
        }
        else if (magicNumberIndicator == MAGIC_NUMBER_IN_UNSERIALIZED_DATA_FOR_UPGRADE_READ_TO_ATTACH)
        {
          // copy permitted row to grant right "attach objects"
          m_aclcompoCustom.UpgradeAccessRights (CM_ACEData.M_ACE_BIT_READ_DEFINED, CM_ACEData.M_ACE_BIT_READ_ALLOWED, CM_ACEData.M_ACE_BIT_ATTACH_OBJECTS_DEFINED);
        }
        else
        {
          memStream.Position = tagPosition;
          break;  
        }
      }

      if (!IsValid ())
        throw new System.ArgumentException ("Byte array is too short.", "pbyteACL");

      // The count includes the recognised trailing tags only.
      i64BytesRead		= memStream.Position - i64Offset;
    }
    finally
    {
      // The reader owns the MemoryStream over the caller's array; disposing it leaves pbyteACL
      // untouched.
      reader.Dispose ();
    }
  }

  public int					GetCheckedOutToUser	()
  {
    return m_lCheckedOutToUser;
  }

  [return:MarshalAs(UnmanagedType.U1)]
  public bool					HasCheckedOutToUser	()
  {
    return m_lCheckedOutToUser != int.MinValue;
  }

  [return:MarshalAs(UnmanagedType.U1)]
  public bool			IgnoresSecondaryACL		()
  {
    return m_bIgnoreSecondaryACL;
  }

  /// <summary>Gibt an, ob der gesamte Inhalt dieser ACL korrekt ist.</summary>
  /// <returns>Falls dieser Puffer durch De-Serialisierung korrekt eingelesen wurde,
  ///  wird TRUE zurck geliefert, sonst FALSE.</returns>
  [return:MarshalAs(UnmanagedType.U1)]
  private bool				IsValid				()
  {
    bool		fRetVal	= m_aclcompoCustom.IsValid ();

    for (int i = 0; fRetVal && i < m_vecAutomaticComponents.Count; i++ )
      fRetVal	= m_vecAutomaticComponents.Values [i].IsValid ();

    return fRetVal;
  }
}
