/*
 * Serializable form of one version comment: who last modified the object, when its status changed,
 * the comment text and the object version, each wrapped from the COM comment. parseCollection
 * converts a whole COM collection in enumeration order and returns an empty array for an empty
 * one.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using PRIVITOR;

namespace CyviRel.Web.Service.Structs
{
    [Serializable]
    public class VersionComment
    {
        public PropertyValue LastModifiedBy;
        public PropertyValue StatusChanged;
        public PropertyValue Comment;
        public ObjVer ObjVer;

        public VersionComment(CyviRelAPI.VersionComment comment)
        {
            LastModifiedBy = new PropertyValue(comment.LastModifiedBy);
            StatusChanged = new PropertyValue(comment.StatusChanged);
            Comment = new PropertyValue(comment.VersionComment);
           this.ObjVer = new ObjVer(comment.ObjVer);
        }

        public VersionComment() { }

        public static VersionComment[] parseCollection(CyviRelAPI.VersionComments mfComments)
        {
            List<VersionComment> retVal = new List<VersionComment>();
            foreach (CyviRelAPI.VersionComment mfVersionComment in mfComments)
            {
                retVal.Add(new VersionComment(mfVersionComment));
            }
            
            return retVal.ToArray();
        }
    }
}
