/*
 * Defines three selector item kinds with explicit values 0 to 2.
 */
namespace CyviRel.Web.Service.Structs
{
    public enum ObjectTemplateSelectorItemType
    {
        ObjectTemplate = 0,
        BlankFile = 1,
        BlankObject = 2,
    }
}
