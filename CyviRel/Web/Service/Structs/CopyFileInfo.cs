/*
 * Carries the source and target object versions of a file copy, with a file parameter, file name
 * and format.
 */
using CyviRel.Web.Service.Structs;
using System;

namespace CyviRel.Web.Service.Structs
{
    [Serializable]
    public class CopyFileInfo
    {
        public ObjVer CopyFromObjVer { get; set; }
        public ObjVer CopyToObjVer { get; set; }
        public string fileParam { get; set; }
        public string fileName { get; set; }
        public string format { get; set; }
    }
}
