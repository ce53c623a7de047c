/*
 * Converts CyviRelAPI access control lists into plain classes and back. AccessControlList copies
 * the check-out fields and wraps each automatic component and the custom component in an
 * AccessControlListComponent. Each component then builds one AccessControlEntry for every key and
 * data pair in its entry container, copying permissions, the group flag, the ID and any resolved
 * pseudo-user IDs. The reverse path starts at AccessControlList.ToMFType, which passes only the
 * custom component's entries through ParseCollection. ParseCollection builds a new API list from
 * each entry's own ToMFType.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// One user's or group's permissions within a list, built from an API key for identity and an
    /// API data object for permissions.
    /// </summary>
    public class AccessControlEntry
    {
        // Explicitly named fields via CyviRel API
        public MFPermission ChangePermissionsPermission;
        public MFPermission EditPermission;
        public MFPermission ReadPermission;
        public MFPermission DeletePermission;
        /// <summary>
        /// The attribute does not set the value; serializers such as XmlSerializer use it to leave
        /// the field out when it equals false.
        /// </summary>
        [DefaultValue(false)]
        public bool IsGroup;

        public int UserOrGroupID;
        public string UserOrGroupName;

        /// <summary>
        /// This flag decides two things: whether the constructor fills PsudoUserID, and whether
        /// ToMFType writes UserOrGroupID back.
        /// </summary>
        public bool IsPsudoUser;
        public List<UserOrGroupIDObject> PsudoUserID;
        public bool HasConcreteUserOrGruopID;

        /// <summary>
        /// Permissions come only from entryData, while the group flag, ID, concrete-ID flag and
        /// pseudo-user data come only from entryKey.
        /// </summary>
        public AccessControlEntry(AccessControlEntryKey entryKey, AccessControlEntryData entryData)
        {
            ChangePermissionsPermission = entryData.ChangePermissionsPermission;
            EditPermission = entryData.EditPermission;
            ReadPermission = entryData.ReadPermission;
            DeletePermission = entryData.DeletePermission;
            IsGroup = entryKey.IsGroup;
            // Int32.MinValue marks an entry with no concrete ID, so UserOrGroupID stays 0 in that
            // case.
            if (Int32.MinValue != entryKey.UserOrGroupID)
                UserOrGroupID = entryKey.UserOrGroupID;
            HasConcreteUserOrGruopID = entryKey.HasConcreteUserOrGroupID;
            IsPsudoUser = entryKey.IsPseudoUser;
            // PsudoUserID stays null unless the entry is a pseudo user resolving to at least one
            // ID, so callers must check for null.
            if (IsPsudoUser)
            {
                // These resolved IDs are asked for only when the key marks a pseudo user.
                UserOrUserGroupIDs pseudoUserIds = entryKey.GetResolvedPseudoUserOrGroupIDs();
                foreach (UserOrUserGroupID uoid in pseudoUserIds)
                {
                    if (PsudoUserID == null)
                        PsudoUserID = new List<UserOrGroupIDObject>();
                    UserOrGroupIDObject s = new UserOrGroupIDObject();
                    s.UserOrGroupID = uoid.UserOrGroupID;
                    // The API's type enum is stored as its integer value.
                    s.UserOrGruopType = (int)uoid.UserOrGroupType;
                    PsudoUserID.Add(s);
                }
            }
        }

        /// <summary>
        /// Leaves every field at its default, with PsudoUserID null and UserOrGroupName unset.
        /// </summary>
        public AccessControlEntry()
        {
        }

        /// <summary>
        /// Only change, edit and read permissions, the group flag and, for non-pseudo entries, the
        /// ID are copied back; other fields are not carried over.
        /// </summary>
        public CyviRelAPI.AccessControlEntry ToMFType()
        {
            // A new API entry is created on each call, so changing it later does not touch this
            // object.
            CyviRelAPI.AccessControlEntry ace = new AccessControlEntryClass();
            ace.ChangePermissionsPermission = ChangePermissionsPermission;
            ace.EditPermission = EditPermission;
            ace.ReadPermission = ReadPermission;
            ace.IsGroup = IsGroup;
            if (!IsPsudoUser)
                ace.UserOrGroupID = UserOrGroupID;
            return ace;
        }

        /// <summary>
        /// A null list gives null, while the reverse ParseCollection on a null list gives an empty
        /// list.
        /// </summary>
        public static List<AccessControlEntry> ParseCollection(CyviRelAPI.AccessControlList list)
        {
            if (null == list)
            {
                return null;
            }
            // Only the custom component is read; automatic components and the list's check-out
            // fields are ignored.
            AccessControlEntryContainer entries = list.CustomComponent.AccessControlEntries;
            List<AccessControlEntry> result = new List<AccessControlEntry>();
            // One entry is produced per key, in the order GetKeys returns them.
            foreach (AccessControlEntryKey entryKey in entries.GetKeys())
            {
                AccessControlEntryData entryData = entries.At(entryKey);
                result.Add(new AccessControlEntry(entryKey, entryData));
            }
            return result;
        }
        /// <summary>
        /// Does the same as the overload above but starts from a container directly; a null
        /// container gives null.
        /// </summary>
        public static List<AccessControlEntry> ParseCollection(AccessControlEntryContainer aclContainer)
        {
            if (null == aclContainer)
                return null;
            AccessControlEntryContainer entries = aclContainer;
            List<AccessControlEntry> result = new List<AccessControlEntry>();
            foreach (AccessControlEntryKey entryKey in entries.GetKeys())
            {
                AccessControlEntryData entryData = entries.At(entryKey);
                result.Add(new AccessControlEntry(entryKey, entryData));
            }
            return result;
        }
        /// <summary>
        /// Every entry is added with key -1.
        /// </summary>
        public static CyviRelAPI.AccessControlList ParseCollection(List<AccessControlEntry> list)
        {
            // A null list gives an empty API list rather than null.
            if (null == list)
                return new AccessControlListClass();
            CyviRelAPI.AccessControlList acl = new AccessControlListClass();
            foreach (AccessControlEntry item in list)
            {
                // Each item's ToMFType builds a new API entry, so DeletePermission and pseudo-user
                // IDs are not carried into the list.
                acl.Add(-1, item.ToMFType());
            }
            return acl;
        }
    }

    /// <summary>
    /// A resolved pseudo-user member: its ID plus the integer form of its user-or-group type.
    /// </summary>
    public class UserOrGroupIDObject
    {
        public int UserOrGroupID;
        public int UserOrGruopType;
    }

    [Serializable]
    public class AccessControlList
    {
        /// <summary>
        /// The constructor never sets this, so after construction it is always false.
        /// </summary>
        public bool IsUnSpecified;
        public int CheckedOutToUserID;
        public bool HasCheckedOutToUserID;

        public bool IsFullyAuthoritative;

        public List<AccessControlListComponent> AutomaticComponents;
        public AccessControlListComponent CustomComponent;

        /// <summary>
        /// A null argument leaves every field at its default with CustomComponent null, and
        /// ToMFType on such an object throws.
        /// </summary>
        public AccessControlList(CyviRelAPI.AccessControlList mfAccessControlList)
        {
            if (null != mfAccessControlList)
            {
                CheckedOutToUserID = mfAccessControlList.CheckedOutToUserID;
                HasCheckedOutToUserID = mfAccessControlList.HasCheckedOutToUserID;
                IsFullyAuthoritative = mfAccessControlList.IsFullyAuthoritative;
                if (null != mfAccessControlList.AutomaticComponents)
                {
                    AutomaticComponents = ParseAccessControlListComponentContainer(mfAccessControlList.AutomaticComponents);
                }
                if (null != mfAccessControlList.CustomComponent)
                {
                    CustomComponent = new AccessControlListComponent(mfAccessControlList.CustomComponent);
                }
            }
        }

        /// <summary>
        /// There is no null check here; the constructor only calls this after confirming
        /// AutomaticComponents is not null.
        /// </summary>
        private List<AccessControlListComponent> ParseAccessControlListComponentContainer(AccessControlListComponentContainer aclComponentContainer)
        {
            List<AccessControlListComponent> result = new List<AccessControlListComponent>();
            foreach (AccessControlListComponentKey entryKey in aclComponentContainer.GetKeys())
            {
                CyviRelAPI.AccessControlListComponent entryData = aclComponentContainer.At(entryKey);
                result.Add(new AccessControlListComponent(entryData));
            }
            return result;
        }

        /// <summary>
        /// Converts this type to the corresponding CyviRelAPI type.
        /// </summary>
        /// <returns>An instance of the corresponding CyviRelAPI type.</returns>
        public CyviRelAPI.AccessControlList ToMFType()
        {
            // Only the custom component's entries are rebuilt; automatic components and check-out
            // data are dropped, and a null CustomComponent throws.
            return AccessControlList.ParseCollection(CustomComponent.AccessControlEntries);
        }

        /// <summary>
        /// Works the same way as AccessControlEntry.ParseCollection for a list. If CustomComponent
        /// exists but its entry container was null, AccessControlEntries is null and this returns
        /// an empty API list.
        /// </summary>
        public static CyviRelAPI.AccessControlList ParseCollection(List<AccessControlEntry> list)
        {
            if (null == list)
                return new AccessControlListClass();
            CyviRelAPI.AccessControlList acl = new AccessControlListClass();
            foreach (AccessControlEntry item in list)
            {
                acl.Add(-1, item.ToMFType());
            }
            return acl;
        }
    }
    /// <summary>
    /// One component of a list, either automatic or custom, with its entries and binding flags.
    /// </summary>
    public class AccessControlListComponent
    {
        public List<AccessControlEntry> AccessControlEntries;

        public bool CanDeactivate;
        public int CurrentUserBinding;
        public bool HasCurrentUser;
        public bool HasCurrentUserBinding;
        public bool HasNamedACLLink;
        public bool HasPseudoUsers;
        public bool IsActive;
        public int NamedACLLink;
        public string NamedACLName;

        /// <summary>
        /// A null argument leaves AccessControlEntries null as well as every flag false.
        /// </summary>
        public AccessControlListComponent(CyviRelAPI.AccessControlListComponent mfACLComponent)
        {
            if (null != mfACLComponent)
            {
                CanDeactivate = mfACLComponent.CanDeactivate;
                CurrentUserBinding = mfACLComponent.CurrentUserBinding;
                HasCurrentUser = mfACLComponent.HasCurrentUser;
                HasCurrentUserBinding = mfACLComponent.HasCurrentUserBinding;
                HasNamedACLLink = mfACLComponent.HasNamedACLLink;
                HasPseudoUsers = mfACLComponent.HasPseudoUsers;
                IsActive = mfACLComponent.IsActive;
                NamedACLLink = mfACLComponent.NamedACLLink;
                // NamedACLName is never filled here and is left null.
                AccessControlEntries = ParseAccessControlEntryContainer(mfACLComponent.AccessControlEntries);
            }
        }

        /// <summary>
        /// A null container gives null, so AccessControlEntries can be null even when the component
        /// itself was present.
        /// </summary>
        private List<AccessControlEntry> ParseAccessControlEntryContainer(AccessControlEntryContainer mfAccessControlEntries)
        {
            if (null == mfAccessControlEntries)
                return null;
            AccessControlEntryContainer entries = mfAccessControlEntries;
            List<AccessControlEntry> result = new List<AccessControlEntry>();
            foreach (AccessControlEntryKey entryKey in entries.GetKeys())
            {
                AccessControlEntryData entryData = entries.At(entryKey);
                result.Add(new AccessControlEntry(entryKey, entryData));
            }
            return result;
        }
    }
}
