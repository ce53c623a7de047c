// Part of the stand-in for the document server and its client API (CyviRelAPI): a vault session, its
// session information, and the structure reads and value-list edits made through it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRelAPI
{
    /// <summary>One user's session in one vault; it is also every operations object of that session.</summary>
    internal sealed partial class VaultImpl : Vault, SessionInfo, VaultClassGroupOperations, VaultClassOperations, VaultDataSetOperations,
        VaultNamedACLOperations, VaultObjectTypeOperations, VaultPropertyDefOperations, VaultUserOperations, VaultValueListItemOperations,
        VaultValueListOperations, VaultWorkflowOperations
    {
        internal readonly VaultData V;
        internal readonly UserData User;
        readonly Account account;
        readonly string computerName;
        bool loggedIn = true;

        internal VaultImpl(VaultData v, UserData user, Account account, MFAuthType authType, string computerName)
        {
            V = v; User = user; this.account = account; AuthenticationType = authType; this.computerName = computerName;
        }

        /// <summary>The vault's data, once the session is checked to be open; callers lock it while they use it.</summary>
        VaultData D => loggedIn ? V : throw Err.E(Err.SessionExpired, "The vault session has ended.");

        public bool LoggedIn => loggedIn;
        public int CurrentLoggedInUserID => User.ID;
        public void LogOutSilent() { loggedIn = false; }
        public string GetGUID() => V.Guid;
        public SessionInfo SessionInfo => this;
        public string Name => V.Name;

        public void ChangePassword(string oldPassword, string newPassword)
        {
            lock (Server.Gate)
            {
                if (account.Windows) throw Err.E(Err.AccessDenied, "The password of a Windows account is not changed here.");
                if (account.Password != oldPassword) throw Err.E(Err.LoginFailed, "The old password is incorrect.");
                account.Password = newPassword ?? "";
            }
        }

        public VaultClassGroupOperations ClassGroupOperations => this;
        public VaultClassOperations ClassOperations => this;
        public VaultDataSetOperations DataSetOperations => this;
        public VaultNamedACLOperations NamedACLOperations => this;
        public VaultObjectFileOperations ObjectFileOperations => this;
        public VaultObjectOperations ObjectOperations => this;
        public VaultObjectPropertyOperations ObjectPropertyOperations => this;
        public VaultObjectSearchOperations ObjectSearchOperations => this;
        public VaultObjectTypeOperations ObjectTypeOperations => this;
        public VaultPropertyDefOperations PropertyDefOperations => this;
        public VaultUserOperations UserOperations => this;
        public VaultValueListItemOperations ValueListItemOperations => this;
        public VaultValueListOperations ValueListOperations => this;
        public VaultViewOperations ViewOperations => this;
        public VaultWorkflowOperations WorkflowOperations => this;

        // Session information.
        public int UserID => User.ID;
        public string AccountName => account.FullName;
        /// <summary>
        /// The mode is fixed to simple in this stub, whatever the vault holds; the library reports
        /// the vault's own ACL mode.
        /// </summary>
        public MFACLMode ACLMode => MFACLMode.MFACLModeSimple;
        public MFAuthType AuthenticationType { get; }
        /// <summary>
        /// This is true for every user in this stub, whereas the library answers from the logged-in
        /// user's rights.
        /// </summary>
        public bool CanCreateObjects => true;
        public bool CanForceUndoCheckout => User.FullControl;
        public bool CanManageCommonUISettings => User.FullControl;
        public bool CanManageCommonViews => User.FullControl;
        public bool CanManageTraditionalFolders => User.FullControl;
        public bool CanMaterializeViews => User.FullControl;
        public bool CanSeeAllObjects => User.FullControl;
        public bool CanSeeDeletedObjects => User.FullControl;
        /// <summary>
        /// This is fixed to true in this stub, whereas the library tells whether the logged-in user
        /// is an internal user.
        /// </summary>
        public bool InternalUser => true;
        /// <summary>The stand-in holds no licence.</summary>
        public bool LicenseAllowsModifications => false;
        public string VaultGUID => V.Guid;
        public string LocalComputerName => computerName;

        public bool CheckObjectAccess(AccessControlList acl, MFObjectAccess access) => acl == null || ((AccessControlListClass)acl).Allows(V, User, access);
        public bool CheckPropertyDefAccess(AccessControlList acl, MFPropertyDefAccess access) =>
            CheckObjectAccess(acl, access == MFPropertyDefAccess.MFPropertyDefAccessEdit ? MFObjectAccess.MFObjectAccessEdit : MFObjectAccess.MFObjectAccessRead);
        public bool CheckObjectTypeAccess(AccessControlList acl, MFObjectTypeAccess access) => CheckObjectAccess(acl, MFObjectAccess.MFObjectAccessEdit);
        public bool IsLoggedOnUserSubstituteOfUser(int userID) => V.Users.Any(u => u.ID == userID && u.Substitutes.Contains(User.ID));

        public UserAccount GetUserAccount(int userID)
        {
            var u = D.User(userID);
            return new Roles { VaultRoles = u.FullControl ? MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl : MFUserAccountVaultRole.MFUserAccountVaultRoleNone };
        }

        public ReportAccessCredentials GetReportAccessCredentials() => D.Report;

        // Structure.
        public ClassGroups GetClassGroups(int objectType) => new ClassGroups_(D.ClassGroups.Where(g => g.ObjectType == objectType));
        public ObjectClass GetObjectClass(int classID) => D.Class(classID);
        public ObjectClasses GetAllObjectClasses() => new ObjectClasses_(D.Classes);
        public ObjectClasses GetObjectClasses(int objectType) => new ObjectClasses_(D.Classes.Where(c => c.ObjectType == objectType));
        public NamedACL GetNamedACL(int namedACLId) => D.Acl(namedACLId);
        public NamedACLs GetNamedACLs() => new NamedACLs_(D.Acls);
        public ObjType GetObjectType(int objectTypeId) => D.Type(objectTypeId);
        public ObjTypes GetObjectTypes() => Types(D.Types.Where(t => t.RealObjectType));
        public PropertyDef GetPropertyDef(int propertyDefId) => D.PropDef(propertyDefId);
        public PropertyDefs GetPropertyDefs() => new PropertyDefs_(D.PropDefs);
        public ObjType GetValueList(int valueListId) => D.Type(valueListId);
        public ObjTypes GetValueLists() => Types(D.Types);

        public void RefreshExternalValueList(int objectTypeId, MFExternalDBRefreshType refreshType)
        {
            // Nothing is reloaded in this stub: for an external list the call just returns and
            // ignores refreshType, whereas the library refreshes the list from its external
            // source.
            if (D.Type(objectTypeId).External) return;
            throw Err.E(Err.Invalid, "The value list " + objectTypeId + " is not external.");
        }

        static ObjTypes Types(IEnumerable<ObjType> types)
        {
            var result = new ObjTypesClass();
            result.L.AddRange(types);
            return result;
        }

        // Value-list items.
        public ValueListItem GetValueListItemByID(int valueListId, int itemId)
        {
            lock (Server.Gate) return D.Items(valueListId).FirstOrDefault(i => i.ID == itemId)?.Clone() ?? throw Err.Missing("Value-list item", valueListId + "-" + itemId);
        }

        public ValueListItemSearchResults SearchForValueListItems(int valueListId, SearchConditions conditions, bool flagAlwaysFalse, MFExternalDBRefreshType refreshType) =>
            SearchItems(valueListId, conditions, int.MaxValue);

        public ValueListItemSearchResults SearchForValueListItemsEx2(int valueListId, SearchConditions conditions, bool flagTrue3, MFExternalDBRefreshType refreshType, bool flagTrue5, int propertyDefId, int resultsPerSearch500) =>
            SearchItems(valueListId, conditions, resultsPerSearch500);

        public ValueListItemSearchResults SearchForValueListItemsEx(int valueListId, SearchConditions conditions, bool refresh, MFExternalDBRefreshType refreshType, bool flagTrue5) =>
            SearchItems(valueListId, conditions, int.MaxValue);

        public ValueListItems GetValueListItemsEx(int valueListId, bool refresh, MFExternalDBRefreshType refreshType, bool flagTrue4) =>
            SearchItems(valueListId, new SearchConditionsClass(), int.MaxValue);

        ValueListItems_ SearchItems(int valueListId, SearchConditions conditions, int limit)
        {
            lock (Server.Gate)
            {
                var conds = ((SearchConditionsClass)conditions).L;
                bool wantDeleted = conds.Any(c => ((ExpressionClass)c.Expression).ItemProperty == MFValueListItemPropertyDef.MFValueListItemPropertyDefDeleted);
                // The items of an object type are its objects: the other conditions are evaluated over the objects.
                var type = D.Type(valueListId);
                var other = conds.Where(c => ((ExpressionClass)c.Expression).Type != MFExpressionType.MFExpressionTypeValueListItem).ToList();
                Func<ValueListItemClass, bool> objectMatches = i =>
                {
                    if (!type.RealObjectType) return true;
                    var o = D.Object(valueListId, i.ID);
                    return Visible(o) && Search.Score(this, o, LatestFor(o), other) > 0;
                };
                var found = D.Items(valueListId).Where(i => (wantDeleted || !i.Deleted) && conds.All(c => Search.MatchesItem(i, (SearchConditionClass)c)) && objectMatches(i)).ToList();
                return new ValueListItems_(found.Take(limit).Select(i => (ValueListItem)i.Clone()), found.Count > limit);
            }
        }

        public ValueListItem AddValueListItem(int valueListId, ValueListItem item, bool forceAlwaysFalse)
        {
            lock (Server.Gate)
            {
                var list = D.Type(valueListId);
                if (!list.AllowAdding || list.RealObjectType) throw Err.E(Err.AccessDenied, "Items cannot be added to " + list.NameSingular + ".");
                if (list.Items.Any(i => !i.Deleted && Server.Same(i.Name, item.Name))) throw Err.E(Err.Duplicate, "The value list already has an item named " + item.Name + ".");
                var added = ((ValueListItemClass)item).Clone();
                added.ValueListID = valueListId;
                added.ID = list.Items.Select(i => i.ID).DefaultIfEmpty(0).Max() + 1;
                added.DisplayID = added.ID.ToString();
                list.Items.Add(added);
                return added.Clone();
            }
        }

        public void RemoveValueListItem(int valueListId, int itemId)
        {
            lock (Server.Gate)
            {
                var list = D.Type(valueListId);
                var item = list.Items.FirstOrDefault(i => i.ID == itemId && !i.Deleted) ?? throw Err.Missing("Value-list item", valueListId + "-" + itemId);
                item.Deleted = true;
            }
        }

        /// <summary>Stores the item's name on the item of its value list that has its ID.</summary>
        public void UpdateValueListItem(ValueListItem item)
        {
            lock (Server.Gate)
            {
                var stored = D.Type(item.ValueListID).Items.FirstOrDefault(i => i.ID == item.ID && !i.Deleted) ?? throw Err.Missing("Value-list item", item.ValueListID + "-" + item.ID);
                stored.Name = item.Name;
            }
        }

        // Workflows.
        public StateTransitionSignatureSettings GetStateTransitionSignatureSettings(int fromState, int toState) =>
            D.Workflows.SelectMany(w => w.Transitions).FirstOrDefault(t => t.From == fromState && t.To == toState) ?? throw Err.Missing("State transition", fromState + "-" + toState);

        public States GetWorkflowStatesEx(int workflowId, TypedValue currentState, ObjVer objVer)
        {
            lock (Server.Gate) Find(objVer);
            return GetWorkflowStates(workflowId, currentState);
        }

        public States GetWorkflowStates(int workflowId, TypedValue currentStateOrNull) => new States_(D.Workflow(workflowId).Reachable(currentStateOrNull));
        public Workflows GetWorkflowsForClient(bool flagAlwaysFalse) => new Workflows_(D.Workflows);
        public ValueListItems GetWorkflowsAsValueListItems(bool flagAlwaysFalse) => GetValueListItemsEx((int)MFBuiltInValueList.MFBuiltInValueListWorkflows, false, 0, true);
        public Workflow GetWorkflowForClient(int workflowId, bool flagAlwaysTrue) => D.Workflow(workflowId);

        sealed class Roles : UserAccount { public MFUserAccountVaultRole VaultRoles { get; set; } }
        sealed class ClassGroups_ : Coll<ClassGroup>, ClassGroups { internal ClassGroups_(IEnumerable<ClassGroup> g) : base(g) { } }
        sealed class ObjectClasses_ : Coll<ObjectClass>, ObjectClasses { internal ObjectClasses_(IEnumerable<ObjectClass> c) : base(c) { } }
        sealed class PropertyDefs_ : Coll<PropertyDef>, PropertyDefs { internal PropertyDefs_(IEnumerable<PropertyDef> p) : base(p) { } }
    }

    internal sealed class ReportCredentials : ReportAccessCredentials
    {
        public bool ExtAccount { get; set; }
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public string Domain { get; set; } = "";
    }
}
