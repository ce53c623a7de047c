/*
 * Converts CyviRelAPI object classes into serializable objects. The constructor copies scalar
 * fields and builds nested wrappers for associated property definitions, permissions, automatic
 * permissions and the object ACL, and ParseCollection applies it to a whole collection against one
 * vault. HasAutomaticPermission is not set by construction; it only becomes true after
 * UpdateAutomaticPermissionFlag finds automatic components. ExtendedObjectClass runs the same
 * conversion and adds the class's template versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace CyviRel.Web.Service.Structs
{
    [Serializable]
    public class ObjectClass
    {
        public string Name;
        public int ID;
        public int NamePropertyDef;
        public int ObjType;
        public int Workflow;
        public AccessControlList ACLForObjects;
        public AutomaticPermissions AutomaticPermissions;
        /// <summary>
        /// The API's own ACL object is stored unconverted here, unlike ACLForObjects, which is
        /// wrapped in this namespace's AccessControlList type.
        /// </summary>
        public CyviRelAPI.AccessControlList AccessControlList;
        public AssociatedPropertyDef[] AssociatedPropertyDefs;
        public bool CanAttachObjects;
        public bool HasIcon;
        public Permissions Permissions;
        public bool HasAutomaticPermission;
        [DefaultValue(false)]
        public bool HasForcedWorkflow; // represent the flag 'ForceWorkflow' of MF_API.
        public ObjectClass(CyviRelAPI.ObjectClass objectClass, CyviRelAPI.Vault currentVault)
        {
            this.Name = objectClass.Name;
            this.ID = objectClass.ID;
            this.ObjType = objectClass.ObjectType;
            this.Workflow = objectClass.Workflow;
            this.NamePropertyDef = objectClass.NamePropertyDef;
            this.AccessControlList = objectClass.AccessControlList;
            this.AssociatedPropertyDefs = AssociatedPropertyDef.ParseCollection(objectClass.AssociatedPropertyDefs);
            this.HasForcedWorkflow = objectClass.ForceWorkflow;
            // Built from the class and currentVault.SessionInfo, so currentVault must not be null.
            this.Permissions = new Permissions(objectClass, currentVault.SessionInfo);
            // AutomaticPermissions and ACLForObjects stay null when the source class has none.
            if (null != objectClass.AutomaticPermissionsForObjects)
            {
                this.AutomaticPermissions = new AutomaticPermissions(objectClass.AutomaticPermissionsForObjects);
            }
            if (null != objectClass.ACLForObjects)
                this.ACLForObjects = new AccessControlList(objectClass.ACLForObjects);
        }

        public ObjectClass()
        {
        }

        /// <summary>
        /// Every class in the collection is converted with the same vault, in enumeration order.
        /// </summary>
        public static ObjectClass[] ParseCollection(CyviRelAPI.ObjectClasses collection, CyviRelAPI.Vault currentVault)
        {
            List<ObjectClass> result = new List<ObjectClass>();

            foreach (CyviRelAPI.ObjectClass cls in collection)
            {
                result.Add(new ObjectClass(cls, currentVault));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Updates the 'HasAutomaticPermission' flag of this instance, based upon the value returned from GenerateAutomaticPermissions function.
        /// AutomaticPermission: indicates whether any objects of store class have any rules forced by the class membership.
        /// </summary>
        /// <param name="currentVault">Vault for session.</param>
        /// <param name="propertyDef">The property definition which have changed its value, and due to from which we have to re-check the permissions always.</param>
        public void UpdateAutomaticPermissionFlag(CyviRelAPI.Vault currentVault, CyviRelAPI.PropertyDef propertyDef)
        {
            // Can only set the flag to true: a later call that finds no automatic components
            // leaves an earlier true in place.
            CyviRelAPI.AccessControlList tempAccessControlList = PRIVITOR.Utils.Helper.GenerateAutomaticPermissons(currentVault, propertyDef, this.ID);
            if (tempAccessControlList.AutomaticComponents.Count > 0)
            {
                this.HasAutomaticPermission = true;
            }
        }
    }

    [Serializable]
    public class ExtendedObjectClass : ObjectClass
    {
        public ObjectVersion[] Templates;

        public ExtendedObjectClass(CyviRelAPI.ObjectClass objectClass, CyviRelAPI.ObjectVersions templates, CyviRelAPI.Vault currentVault)
            : base(objectClass,currentVault)
        {
            // With no templates passed, Templates stays null rather than becoming an empty array.
            if (null != templates)
                this.Templates = ObjectVersion.ParseVersions(templates).ToArray();
        }

        public ExtendedObjectClass()
        {
        }
    }

}
