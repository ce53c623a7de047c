using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
  public partial class SessionInfo
  {
    /// <summary>
    /// How the user of the session was authenticated.
    /// </summary>
    public MFAuthType AuthenticationType;
  }
}
