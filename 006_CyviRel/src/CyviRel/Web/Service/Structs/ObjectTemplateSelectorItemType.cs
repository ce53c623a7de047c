namespace CyviRel.Web.Service.Structs
{
    public enum ObjectTemplateSelectorItemType
    {
        Template = 0,
        BlankFile = 1,
        BlankObject = 2,
    }
}
