/*
 * Serializable form of a view's location. Only when the view overlaps a folder is that folder
 * kept, both as a TypedValue and as its TypedValueConverter string; otherwise both stay null.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using PRIVITOR;
using System.ComponentModel;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
    public class ViewLocation
    {
        [DefaultValue(false)]
        public Boolean Overlapping;
        public TypedValue OverlappedFolder;
        public string OverlappedFolderValue;
        public ViewLocation(CyviRelAPI.ViewLocation item)
        {
            Overlapping = item.Overlapping;
            if (Overlapping)
            {
                OverlappedFolder = new TypedValue(item.OverlappedFolder);
                OverlappedFolderValue = TypedValueConverter.ToString(item.OverlappedFolder);
            }
        }

        public ViewLocation() { }
    }
}
