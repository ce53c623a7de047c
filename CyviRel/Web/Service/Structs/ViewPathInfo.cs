using System;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// One breadcrumb of a folder path: the path up to this level and its display name.
    /// </summary>
    [Serializable]
    public class ViewPathInfo
    {
        public string ViewID;
        public string ViewName;
    }
}
