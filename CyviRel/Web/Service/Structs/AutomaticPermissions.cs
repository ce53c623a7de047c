/*
 * Copies the three flags of a CyviRelAPI automatic permissions object into plain fields and wraps
 * its named ACL in this namespace's NamedACL type.
 */
namespace CyviRel.Web.Service.Structs
{
    public class AutomaticPermissions
    {
        public bool CanDeactivate;
        public bool IsBasedOnObjectACL;
        public bool IsDefault;
        public NamedACL NamedACL;

        public AutomaticPermissions(CyviRelAPI.AutomaticPermissions mfAutomaticPermissions)
        {
            CanDeactivate = mfAutomaticPermissions.CanDeactivate;
            IsBasedOnObjectACL = mfAutomaticPermissions.IsBasedOnObjectACL;
            IsDefault = mfAutomaticPermissions.IsDefault;
            NamedACL = new NamedACL(mfAutomaticPermissions.NamedACL);
        }
    }
}
