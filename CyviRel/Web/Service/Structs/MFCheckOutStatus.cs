/*
 * Three exclusive check-out states; the enum has no Flags attribute, so value 2 is not 1 combined.
 */
namespace CyviRel.Web.Service.Structs
{
    public enum MFCheckOutStatus
    {
        CheckedIn = 0,
        CheckedOut = 1,
        CheckedOutToCurrentUser = 2,
    }
}
