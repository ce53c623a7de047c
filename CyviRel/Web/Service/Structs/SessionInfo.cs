/*
 * Serializable copy of an API session's account, ACL mode and permission flags, taken field by
 * field in the constructor. ExtendedSessionInfo adds the vault array it is given; its one-argument
 * constructor passes null for it.
 */
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
  public partial class SessionInfo
  {
    [System.ComponentModel.DefaultValue(false)]
    public bool LicenseAllowsModifications = false;
    /// <summary>
    /// The copying constructor never sets this, so it stays false unless assigned afterwards.
    /// </summary>
    [System.ComponentModel.DefaultValue(false)]
    public bool HasFullControlOfVault = false;
    public string AccountName;
    public MFACLMode ACLMode;
    /// <summary>
    /// Filled from the API's CanCreateObjects, despite the lower-case o in this name.
    /// </summary>
    public bool CanCreateobjects;
    public bool CanForceUndoCheckout;
    public bool CanManageCommonUISettings;
    public bool CanManageTraditionalFolders;
    public bool CanManageCommonViews;
    public bool CanMaterializeViews;
    public bool CanSeeAllObjects;
    public bool CanSeeDeletedObjects;
    public bool InternalUser;
    public int UserID;

    public SessionInfo() { }
    public SessionInfo(CyviRelAPI.SessionInfo sessinfo)
    {
      AccountName = sessinfo.AccountName;
      ACLMode = sessinfo.ACLMode;
      AuthenticationType = sessinfo.AuthenticationType;
      CanCreateobjects = sessinfo.CanCreateObjects;
      CanForceUndoCheckout = sessinfo.CanForceUndoCheckout;
      CanManageCommonUISettings = sessinfo.CanManageCommonUISettings;
      CanManageCommonViews = sessinfo.CanManageCommonViews;
      CanManageTraditionalFolders = sessinfo.CanManageTraditionalFolders;
      CanMaterializeViews = sessinfo.CanMaterializeViews;
      CanSeeAllObjects = sessinfo.CanSeeAllObjects;
      CanSeeDeletedObjects = sessinfo.CanSeeDeletedObjects;
      InternalUser = sessinfo.InternalUser;
      UserID = sessinfo.UserID;
      LicenseAllowsModifications = sessinfo.LicenseAllowsModifications;
    }
  }

  public class ExtendedSessionInfo : SessionInfo
  {
    /// <summary>
    /// Chains with a null vault array, so Vaults ends up null.
    /// </summary>
    public ExtendedSessionInfo(CyviRelAPI.SessionInfo sessionInfo) :
      this(sessionInfo, null)
    {
    }

    public ExtendedSessionInfo(CyviRelAPI.SessionInfo sessionInfo, Vault[] vaults) :
      base(sessionInfo)
    {
      Vaults = vaults;
    }

    /// <summary>
    /// The protected setter means code outside this class and its subclasses can only read the
    /// array.
    /// </summary>
    public Vault[] Vaults { get; protected set; }
  }
}
