using System;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// A type to store information about annotation configuration on this Vault.
    /// </summary>
    [Serializable]
    public class AnnotationConfiguration
    {
        /// <summary>
        /// Are annotations enabled in this vault?
        /// </summary>
        public bool AnnotationsEnabled;

        /// <summary>
        /// What the object type ID is used for PropertyAnnotations.
        /// </summary>
        public int AnnotationObjectTypeID;

        /// <summary>
        /// What the class ID is for PropertyAnnotations.
        /// </summary>
        public int AnnotationClassID;

        /// <summary>
        /// What the PropertyDef ID is for Target object.
        /// </summary>
        public int TargetObjectPropDefID;

        /// <summary>
        /// What the PropertyDef ID is for Target file.
        /// </summary>
        public int TargetFilePropDefID;

        /// <summary>
        /// -1 means not configured, so these IDs are only meaningful when AnnotationsEnabled is
        /// true.
        /// </summary>
        public AnnotationConfiguration()
        {
            this.AnnotationsEnabled = false;
            this.AnnotationObjectTypeID = -1;
            this.AnnotationClassID = -1;
            this.TargetObjectPropDefID = -1;
            this.TargetFilePropDefID = -1;
        }
    }
}
