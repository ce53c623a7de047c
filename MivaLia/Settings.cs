/*
 * Reads and writes the web client's per-site and per-vault display and login options in the
 * Windows registry under HKEY_LOCAL_MACHINE. The options are grouped into six nested structs, and
 * each struct carries its own KeyPath and has Load and Save methods. The Settings(context, guid)
 * constructor builds a base path from Helper.GetSiteSpecificKey, gives it to every struct, and
 * then calls Load on each one. Each Load either reads the stored values through GetRegKey or, when
 * the key does not exist yet, creates it through GetRegKeyForSave and writes defaults. Most flags
 * are stored as "True"/"False" strings, and modification stamps are local time as yyyy-MM-dd
 * HH:mm:ss text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using PRIVITOR.Utils;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Structs;

namespace MivaLia
{
    /// <summary>
    /// Every option group is a struct, so the public properties hand out copies. A caller must
    /// change a copy and assign it back through the setter, or the change is lost. For the same
    /// reason, the constructors call Load on the fields themselves, so the loaded values stay
    /// inside this instance.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// The constructors set the KeyPath of each of these struct fields before any Load runs.
        /// Load then appends its own subkey suffix to it.
        /// </summary>
        private Settings.NavigationSettings navigation;
        private Settings.TaskPaneSettings taskPane;
        public Settings.ControlSettings controls;
        /// <summary>
        /// The constructor's guid argument is not stored here. This field changes only through the
        /// Guid property.
        /// </summary>
        private string guid;
        private string saveValue;
        private Settings.SystemLevelSettings systemLevel;
        private Settings.VaultLevelSettings vaultLevel;
        private Settings.AutoFillSettings autofill;

        /// <summary>
        /// Layouts of GARTANO's listing pages, kept as an int in VaultLevel.LayOut and the master
        /// page. 0 is the default layout; SearchListing uses 5.
        /// </summary>
        public enum LayOut
        {
            Listing = 1,
            ListOnly = 2,
            ManageListing = 3,
            CustomNavigator = 4
        }

        private static string VaultPath = string.Empty;
        /// <summary>
        /// Each suffix starts with a backslash because it is appended straight onto a key path. For
        /// example, "...\Configurations" + CONTROLPATH gives "...\Configurations\Controls".
        /// </summary>
        private static string CONFIGURATIONPATH = "\\Configurations";
        private static string CONTROLPATH = "\\Controls";
        private static string NAVIGATIONPATH = "\\Navigation";
        private static string TASKPANEPATH = "\\TaskPane";
        /// <summary>
        /// This is the registry value name that every struct uses for its modification stamp.
        /// Stored data is read back under exactly this spelling, so renaming it would orphan the
        /// existing values.
        /// </summary>
        private static string MODIFIEDDATE = "DateModifed";
        /// <summary>
        /// VaultLevelSettings stores UseUTCDateTime under this value name, so the registry name
        /// differs from the property name.
        /// </summary>
        private static string USEUTCDATE = "ForceUTC";
        /// <summary>
        /// VaultLevelSettings stores EmbedAuthenticationToken under this value name.
        /// </summary>
        private static string EMBEDAUTHTOKEN = "EmbedAuthenticationToken";
        private static string AUTOFILLPATH = "\\AutoFillingOfProperties";
        /// <summary>
        /// SystemLevelSettings keeps this value as a string and does not parse it here.
        /// </summary>
        private static string JAVAWARNINGTIMEOUT = "JavaWarningTimeout";
        /// <summary>
        /// SystemLevelSettings uses this text as the timeout when the value is missing and when it
        /// creates a new key.
        /// </summary>
        private static string DEFAULTVALUEJAVAWARNINGTIMEOUT = "15";
        /// <summary>
        /// There are sixteen fixed action names. Each one is both a key of
        /// TaskPaneSettings.ViewAndModifyOptions and a string value name in the TaskPane subkey.
        /// Adding a name here makes Load, LoadDefault and Save include it automatically.
        /// </summary>
        private static string[] viewKeys = new string[]
         {
            "CheckOut", 
            "CheckIn", 
            "UndoCheckout", 
            "Properties", 
            "History", 
            "Relationships", 
            "CollectionMembers", 
            "Subobjects", 
            "Workflow", 
            "MarkComplete", 
            "MakeCopy", 
            "OpenFile", 
            "DownloadFile", 
            "AddFile", 
            "ReplaceFile", 
            "DownloadFiles" 
         };

        /// <summary>
        /// Holds a single flag, Enabled, normalised to 1 or 0. It is stored as a DWord in the
        /// AutoFillingOfProperties subkey, not as "True"/"False" text like the other groups.
        /// </summary>
        public struct AutoFillSettings
        {
            public int Enabled;
            private string keyPath;

            public string KeyPath
            {
                get
                {
                    return this.keyPath;
                }
                set
                {
                    this.keyPath = value;
                }
            }

            /// <summary>
            /// Writes to KeyPath as it stands. Load has already appended the
            /// AutoFillingOfProperties suffix, so Save reaches the subkey only after Load. Before
            /// Load, it would write into the parent key.
            /// </summary>
            public void Save()
            {
                RegKey regKeyForSave = Settings.GetRegKeyForSave(this.KeyPath);
                regKeyForSave.SetValue("Enabled", (object)this.Enabled, RegistryValueKind.DWord);
            }

            /// <summary>
            /// Sets the in-memory default only. The registry is left untouched.
            /// </summary>
            public void LoadDefault()
            {
                this.Enabled = 1;
            }

            /// <summary>
            /// Load extends KeyPath on every call, so it must run once per struct value. A second
            /// call would look for "...\AutoFillingOfProperties\AutoFillingOfProperties".
            /// </summary>
            public void Load()
            {
                this.KeyPath = this.KeyPath + Settings.AUTOFILLPATH;
                RegKey regKey = Settings.GetRegKey(this.KeyPath);
                // When the subkey is absent, it is created and Enabled is written as DWord 1.
                // Later loads then find a value.
                if (regKey == null)
                {
                    regKey = Settings.GetRegKeyForSave(this.KeyPath);
                    this.Enabled = 1;
                    regKey.SetValue("Enabled", (object)1, RegistryValueKind.DWord);
                }
                else
                {
                    // A stored DWord 1 gives Enabled 1, and any other number, such as 5 or 0,
                    // gives 0. Text that is not an integer makes int.Parse throw a
                    // FormatException.
                    object enabledValue = regKey.GetValue("Enabled");
                    if (enabledValue != null)
                        this.Enabled = int.Parse(regKey.GetValue("Enabled").ToString()) == 1 ? 1 : 0;
                    else
                        this.Enabled = 1;
                }
            }
        }

        /// <summary>
        /// Holds the task-pane flags and two option dictionaries. GotoOptions is keyed by the
        /// TargetPath of each go-to item, and ViewAndModifyOptions is keyed by the viewKeys names.
        /// All of them are values in one TaskPane subkey under the vault's Configurations key.
        /// </summary>
        public struct TaskPaneSettings
        {
            private string modifiedDate;
            private string keyPath;
            private bool showGoto;
            private bool showViewAndModify;
            private bool showNew;
            private Dictionary<string, bool> viewAndModifyOptions;
            private bool showWorkFlow;
            private bool showLogout;
            private Dictionary<string, bool> gotoOptions;

            public string ModifiedDate
            {
                get
                {
                    return this.modifiedDate;
                }
                set
                {
                    this.modifiedDate = value;
                }
            }

            public string KeyPath
            {
                get
                {
                    return this.keyPath;
                }
                set
                {
                    this.keyPath = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowNew
            {
                get
                {
                    return this.showNew;
                }
                set
                {
                    this.showNew = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowViewAndModify
            {
                // The result is derived from ViewAndModifyOptions: true as soon as any entry is
                // true. For example, {CheckOut: false, CheckIn: true} gives true, and an empty
                // dictionary gives false. The dictionary must already be set by Load or
                // LoadDefault, because enumerating a null dictionary throws.
                get
                {
                    bool anyShown = false;
                    using (Dictionary<string, bool>.KeyCollection.Enumerator enumerator = this.ViewAndModifyOptions.Keys.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            if (this.ViewAndModifyOptions[enumerator.Current])
                            {
                                anyShown = true;
                                break;
                            }
                        }
                    }
                    return anyShown;
                }
                set
                {
                    this.showViewAndModify = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowGoTo
            {
                // The result is derived from GotoOptions in the same way: true if any go-to target
                // is enabled. After LoadDefault the dictionary is empty, so this returns false.
                get
                {
                    bool anyShown = false;
                    using (Dictionary<string, bool>.KeyCollection.Enumerator enumerator = this.GotoOptions.Keys.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            if (this.GotoOptions[enumerator.Current])
                            {
                                anyShown = true;
                                break;
                            }
                        }
                    }
                    return anyShown;
                }
                set
                {
                    this.showGoto = value;
                }
            }

            /// <summary>
            /// Keys are the viewKeys names, and each value says whether that action is offered.
            /// </summary>
            public Dictionary<string, bool> ViewAndModifyOptions
            {
                get
                {
                    return this.viewAndModifyOptions;
                }
                set
                {
                    this.viewAndModifyOptions = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowWorkFlow
            {
                get
                {
                    return this.showWorkFlow;
                }
                set
                {
                    this.showWorkFlow = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowLogout
            {
                get
                {
                    return this.showLogout;
                }
                set
                {
                    this.showLogout = value;
                }
            }

            /// <summary>
            /// Keys are TaskPaneGoToItem.TargetPath strings. They double as registry value names in
            /// the TaskPane subkey.
            /// </summary>
            public Dictionary<string, bool> GotoOptions
            {
                get
                {
                    return this.gotoOptions;
                }
                set
                {
                    this.gotoOptions = value;
                }
            }

            /// <summary>
            /// ShowViewAndModify and ShowGoTo are not written, because they are recomputed from the
            /// dictionaries. The stamp is refreshed to the current local time on every save.
            /// </summary>
            public void Save()
            {
                RegKey regKeyForSave = Settings.GetRegKeyForSave(this.KeyPath);
                regKeyForSave.SetValue("ShowNew", this.ShowNew.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowWorkFlow", this.ShowWorkFlow.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue(Settings.MODIFIEDDATE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowLogout", this.ShowLogout.ToString(), RegistryValueKind.String);
                // The indexer throws KeyNotFoundException unless ViewAndModifyOptions holds every
                // viewKeys name. Load and LoadDefault both fill all of them.
                foreach (string str in Settings.viewKeys)
                    regKeyForSave.SetValue(str, this.ViewAndModifyOptions[str].ToString(), RegistryValueKind.String);
                // Each go-to target is written under its TargetPath as a value name, next to the
                // fixed flags in the same key.
                foreach (KeyValuePair<string, bool> keyValuePair in this.GotoOptions)
                    regKeyForSave.SetValue(keyValuePair.Key, keyValuePair.Value.ToString(), RegistryValueKind.String);
            }

            /// <summary>
            /// Builds fresh dictionaries, so earlier entries are discarded. GotoOptions stays empty
            /// because no go-to items are fetched without a context, and every view action is
            /// enabled. The registry is not touched.
            /// </summary>
            public void LoadDefault()
            {
                this.GotoOptions = new Dictionary<string, bool>();
                this.ViewAndModifyOptions = new Dictionary<string, bool>();
                this.ShowNew = true;
                this.ShowWorkFlow = true;
                this.ShowLogout = true;
                foreach (string key in Settings.viewKeys)
                    this.ViewAndModifyOptions.Add(key, true);
            }

            /// <summary>
            /// Both dictionaries are recreated, so repeated loads do not accumulate entries. The
            /// key path is still extended on every call, so Load must run once per struct value.
            /// </summary>
            public void Load(LogicContext context, string guid)
            {
                this.GotoOptions = new Dictionary<string, bool>();
                this.ViewAndModifyOptions = new Dictionary<string, bool>();
                this.KeyPath = this.KeyPath + Settings.TASKPANEPATH;
                RegKey regKey = Settings.GetRegKey(this.KeyPath);

                // First run for this vault: the key is created, the three flags are written as
                // "True", and every go-to target and view action is written as enabled.
                if (regKey == null)
                {
                    regKey = Settings.GetRegKeyForSave(this.KeyPath);
                    this.ShowNew = true;
                    this.ShowWorkFlow = true;
                    this.ShowLogout = true;
                    regKey.SetValue(Settings.MODIFIEDDATE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                    regKey.SetValue("ShowNew", this.ShowNew.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowWorkFlow", this.ShowWorkFlow.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowLogout", this.ShowLogout.ToString(), RegistryValueKind.String);
                    // The go-to items are fetched even when context is null. They are only
                    // iterated when context is non-null, so with a null context GotoOptions stays
                    // empty.
                    TaskPaneGoToItem[] goToItems = TaskPaneGoToItem.GetGoToItems(context, guid);
                    bool defaultValue = true;
                    if (context != null)
                    {
                        foreach (TaskPaneGoToItem taskPaneGoToItem in goToItems)
                        {
                            regKey.SetValue(taskPaneGoToItem.TargetPath, defaultValue.ToString(), RegistryValueKind.String);
                            // Dictionary.Add throws an ArgumentException if two go-to items share
                            // a TargetPath.
                            this.GotoOptions.Add(taskPaneGoToItem.TargetPath, true);
                        }
                    }
                    foreach (string str in Settings.viewKeys)
                    {
                        regKey.SetValue(str, defaultValue.ToString(), RegistryValueKind.String);
                        this.ViewAndModifyOptions.Add(str, true);
                    }
                }
                else
                {
                    // A missing or empty flag value reads as true. Anything else goes through
                    // bool.Parse, which accepts "True"/"False" case-insensitively and throws a
                    // FormatException on other text.
                    object showNewValue = regKey.GetValue("ShowNew");
                    object showWorkFlowValue = regKey.GetValue("ShowWorkFlow");
                    object showLogoutValue = regKey.GetValue("ShowLogout");
                    object modifiedDateValue = regKey.GetValue(Settings.MODIFIEDDATE);
                    // ModifiedDate falls back to the current time when no stamp is stored. The
                    // fallback is not written back.
                    this.ModifiedDate = modifiedDateValue == null ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : modifiedDateValue.ToString();
                    this.ShowNew = showNewValue == null || string.IsNullOrEmpty(showNewValue.ToString()) || bool.Parse(showNewValue.ToString());
                    this.ShowWorkFlow = showWorkFlowValue == null || string.IsNullOrEmpty(showWorkFlowValue.ToString()) || bool.Parse(showWorkFlowValue.ToString());
                    this.ShowLogout = showLogoutValue == null || string.IsNullOrEmpty(showLogoutValue.ToString()) || bool.Parse(showLogoutValue.ToString());
                    // With a null item array, GotoOptions stays empty, and ShowGoTo then reads
                    // false.
                    TaskPaneGoToItem[] goToItems = TaskPaneGoToItem.GetGoToItems(context, guid);
                    if (goToItems != null)
                    {
                        foreach (TaskPaneGoToItem taskPaneGoToItem in goToItems)
                        {
                            // A go-to item that has no stored value yet, for example one added to
                            // the vault since the last save, is treated as shown. Nothing is
                            // written for it until Save runs.
                            object storedValue = regKey.GetValue(taskPaneGoToItem.TargetPath);
                            bool shown = storedValue == null || string.IsNullOrEmpty(storedValue.ToString()) || bool.Parse(storedValue.ToString());
                            this.GotoOptions.Add(taskPaneGoToItem.TargetPath, shown);
                        }
                    }
                    foreach (string key in Settings.viewKeys)
                    {
                        // Every viewKeys entry is non-empty, so each of the sixteen names is
                        // added. Stored values follow the same rule: missing or empty means true.
                        if (!string.IsNullOrEmpty(key))
                        {
                            object storedValue = regKey.GetValue(key);
                            bool shown = storedValue == null || string.IsNullOrEmpty(storedValue.ToString()) || bool.Parse(storedValue.ToString());
                            this.ViewAndModifyOptions.Add(key, shown);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds nine display flags for the vault's controls plus a modification stamp. They are
        /// kept as "True"/"False" strings in the Controls subkey.
        /// </summary>
        public struct ControlSettings
        {
            private string modifiedDate;
            private string keyPath;
            private bool canSaveColumnSettings;
            private bool showDocumentCard;
            private bool showWorkFlowLinkInPropPane;
            private bool showContextMenu;
            private bool showCheckoutDialog;
            private bool showAdvancedSearch;
            private bool showHiddenProperties;
            private bool showSearchInRightPane;
            private bool showStateTransitionDialog;

            public string ModifiedDate
            {
                get
                {
                    return this.modifiedDate;
                }
                set
                {
                    this.modifiedDate = value;
                }
            }

            [DefaultValue(false)]
            public string KeyPath
            {
                get
                {
                    return this.keyPath;
                }
                set
                {
                    this.keyPath = value;
                }
            }

            [DefaultValue(false)]
            public bool CanSaveColumnSettings
            {
                get
                {
                    return this.canSaveColumnSettings;
                }
                set
                {
                    this.canSaveColumnSettings = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowDocumentCard
            {
                get
                {
                    return this.showDocumentCard;
                }
                set
                {
                    this.showDocumentCard = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowWorkFlowLinkInPropPane
            {
                get
                {
                    return this.showWorkFlowLinkInPropPane;
                }
                set
                {
                    this.showWorkFlowLinkInPropPane = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowContextMenu
            {
                get
                {
                    return this.showContextMenu;
                }
                set
                {
                    this.showContextMenu = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowCheckoutDialog
            {
                get
                {
                    return this.showCheckoutDialog;
                }
                set
                {
                    this.showCheckoutDialog = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowAdvancedSearch
            {
                get
                {
                    return this.showAdvancedSearch;
                }
                set
                {
                    this.showAdvancedSearch = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowHiddenProperties
            {
                get
                {
                    return this.showHiddenProperties;
                }
                set
                {
                    this.showHiddenProperties = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowSearchInRightPane
            {
                get
                {
                    return this.showSearchInRightPane;
                }
                set
                {
                    this.showSearchInRightPane = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowStateTransitionDialog
            {
                get
                {
                    return this.showStateTransitionDialog;
                }
                set
                {
                    this.showStateTransitionDialog = value;
                }
            }

            /// <summary>
            /// Writes all nine flags and refreshes the stamp. The target is KeyPath, which points
            /// at the Controls subkey only after Load has run.
            /// </summary>
            public void Save()
            {
                RegKey regKeyForSave = Settings.GetRegKeyForSave(this.KeyPath);
                regKeyForSave.SetValue("ShowAdvancedSearch", this.ShowAdvancedSearch.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowCheckoutDialog", this.ShowCheckoutDialog.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowContextMenu", this.ShowContextMenu.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowDocumentCard", this.ShowDocumentCard.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowHiddenProperties", this.ShowHiddenProperties.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowStateTransitionDialog", this.ShowStateTransitionDialog.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowWorkFlowLinkInPropPane", this.ShowWorkFlowLinkInPropPane.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("CanSaveColumnSettings", this.CanSaveColumnSettings.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowSearchInRightPane", this.ShowSearchInRightPane.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue(Settings.MODIFIEDDATE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
            }

            /// <summary>
            /// Every flag defaults to true except ShowSearchInRightPane, which defaults to false.
            /// Only memory is changed.
            /// </summary>
            public void LoadDefault()
            {
                bool defaultValue = true;
                this.ShowAdvancedSearch = defaultValue;
                this.ShowCheckoutDialog = defaultValue;
                this.ShowContextMenu = defaultValue;
                this.ShowDocumentCard = defaultValue;
                this.ShowHiddenProperties = defaultValue;
                this.ShowStateTransitionDialog = defaultValue;
                this.ShowWorkFlowLinkInPropPane = defaultValue;
                this.CanSaveColumnSettings = defaultValue;
                this.ShowSearchInRightPane = false;
            }

            /// <summary>
            /// KeyPath grows by the Controls suffix on each call, so Load must run once per struct
            /// value.
            /// </summary>
            public void Load()
            {
                this.KeyPath = this.KeyPath + Settings.CONTROLPATH;
                RegKey regKey = Settings.GetRegKey(this.KeyPath);
                // First run: the Controls subkey is created, and the same defaults as LoadDefault
                // are written, including the stamp.
                if (regKey == null)
                {
                    regKey = Settings.GetRegKeyForSave(this.KeyPath);
                    bool defaultValue = true;
                    this.ShowAdvancedSearch = defaultValue;
                    this.ShowCheckoutDialog = defaultValue;
                    this.ShowContextMenu = defaultValue;
                    this.ShowDocumentCard = defaultValue;
                    this.ShowHiddenProperties = defaultValue;
                    // Because this default is false, the Settings constructor does not fetch
                    // right-pane search criteria on the first load of a vault.
                    this.ShowSearchInRightPane = false;
                    this.ShowStateTransitionDialog = defaultValue;
                    this.ShowHiddenProperties = defaultValue;
                    this.ShowWorkFlowLinkInPropPane = defaultValue;
                    this.CanSaveColumnSettings = defaultValue;
                    regKey.SetValue("ShowAdvancedSearch", defaultValue.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowCheckoutDialog", defaultValue.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowContextMenu", defaultValue.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowDocumentCard", defaultValue.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowHiddenProperties", defaultValue.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowStateTransitionDialog", defaultValue.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowWorkFlowLinkInPropPane", defaultValue.ToString(), RegistryValueKind.String);
                    regKey.SetValue("CanSaveColumnSettings", defaultValue.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowSearchInRightPane", this.ShowSearchInRightPane.ToString(), RegistryValueKind.String);
                    regKey.SetValue(Settings.MODIFIEDDATE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                }
                else
                {
                    object showAdvancedSearchValue = regKey.GetValue("ShowAdvancedSearch");
                    object showCheckoutDialogValue = regKey.GetValue("ShowCheckoutDialog");
                    object showContextMenuValue = regKey.GetValue("ShowContextMenu");
                    object showDocumentCardValue = regKey.GetValue("ShowDocumentCard");
                    object showHiddenPropertiesValue = regKey.GetValue("ShowHiddenProperties");
                    object showWorkFlowLinkInPropPaneValue = regKey.GetValue("ShowWorkFlowLinkInPropPane");
                    object canSaveColumnSettingsValue = regKey.GetValue("CanSaveColumnSettings");
                    object canChangeObjectCriteriaValue = regKey.GetValue("CanChangeObjectCriteria");
                    object showSearchInRightPaneValue = regKey.GetValue("ShowSearchInRightPane");
                    object modifiedDateValue = regKey.GetValue(Settings.MODIFIEDDATE);
                    object showStateTransitionDialogValue = regKey.GetValue("ShowStateTransitionDialog");
                    this.ModifiedDate = modifiedDateValue == null ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : modifiedDateValue.ToString();
                    // For these flags, a missing or empty value means true. bool.Parse throws a
                    // FormatException on text other than true/false.
                    this.ShowAdvancedSearch = showAdvancedSearchValue == null || string.IsNullOrEmpty(showAdvancedSearchValue.ToString()) || bool.Parse(showAdvancedSearchValue.ToString());
                    this.ShowCheckoutDialog = showCheckoutDialogValue == null || string.IsNullOrEmpty(showCheckoutDialogValue.ToString()) || bool.Parse(showCheckoutDialogValue.ToString());
                    this.ShowContextMenu = showContextMenuValue == null || string.IsNullOrEmpty(showContextMenuValue.ToString()) || bool.Parse(showContextMenuValue.ToString());
                    this.ShowDocumentCard = showDocumentCardValue == null || string.IsNullOrEmpty(showDocumentCardValue.ToString()) || bool.Parse(showDocumentCardValue.ToString());
                    this.ShowHiddenProperties = showHiddenPropertiesValue == null || string.IsNullOrEmpty(showHiddenPropertiesValue.ToString()) || bool.Parse(showHiddenPropertiesValue.ToString());
                    this.showStateTransitionDialog = showStateTransitionDialogValue == null || string.IsNullOrEmpty(showStateTransitionDialogValue.ToString()) || bool.Parse(showStateTransitionDialogValue.ToString());
                    this.ShowWorkFlowLinkInPropPane = showWorkFlowLinkInPropPaneValue == null || string.IsNullOrEmpty(showWorkFlowLinkInPropPaneValue.ToString()) || bool.Parse(showWorkFlowLinkInPropPaneValue.ToString());
                    this.CanSaveColumnSettings = canSaveColumnSettingsValue == null || string.IsNullOrEmpty(canSaveColumnSettingsValue.ToString()) || bool.Parse(canSaveColumnSettingsValue.ToString());
                    // This flag uses the opposite default. Missing or empty means false, and only
                    // a stored "True" (in any case) turns it on.
                    this.ShowSearchInRightPane = showSearchInRightPaneValue != null && !string.IsNullOrEmpty(showSearchInRightPaneValue.ToString()) && bool.Parse(showSearchInRightPaneValue.ToString());
                }
            }
        }

        /// <summary>
        /// Holds the breadcrumb and top-menu flags of the Navigation subkey. Both are stored as
        /// "True"/"False" strings.
        /// </summary>
        public struct NavigationSettings
        {
            private string keyPath;
            private bool showBreadbCrumb;
            private bool showTopMenu;
            private string modifiedDate;

            public string KeyPath
            {
                get
                {
                    return this.keyPath;
                }
                set
                {
                    this.keyPath = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowBreadCrumb
            {
                get
                {
                    return this.showBreadbCrumb;
                }
                set
                {
                    this.showBreadbCrumb = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowTopMenu
            {
                get
                {
                    return this.showTopMenu;
                }
                set
                {
                    this.showTopMenu = value;
                }
            }

            public string ModifiedDate
            {
                get
                {
                    return this.modifiedDate;
                }
                set
                {
                    this.modifiedDate = value;
                }
            }

            /// <summary>
            /// Writes both flags and refreshes the stamp. The target is the Navigation subkey once
            /// Load has extended KeyPath.
            /// </summary>
            public void Save()
            {
                RegKey regKeyForSave = Settings.GetRegKeyForSave(this.KeyPath);
                regKeyForSave.SetValue("ShowTopMenu", this.ShowTopMenu.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowBreadCrumb", this.ShowBreadCrumb.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue(Settings.MODIFIEDDATE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
            }

            /// <summary>
            /// Both flags default to true. The registry is not touched.
            /// </summary>
            public void LoadDefault()
            {
                this.ShowBreadCrumb = true;
                this.ShowTopMenu = true;
            }

            /// <summary>
            /// Appends the Navigation suffix on each call, so Load must run once per struct value.
            /// </summary>
            public void Load()
            {
                this.KeyPath = this.KeyPath + Settings.NAVIGATIONPATH;
                RegKey regKey = Settings.GetRegKey(this.KeyPath);
                // First run: the subkey is created, and both flags are written as "True" along
                // with the stamp.
                if (regKey == null)
                {
                    regKey = Settings.GetRegKeyForSave(this.KeyPath);
                    this.ShowBreadCrumb = true;
                    this.ShowTopMenu = true;
                    regKey.SetValue("ShowTopMenu", this.ShowTopMenu.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowBreadCrumb", this.ShowBreadCrumb.ToString(), RegistryValueKind.String);
                    regKey.SetValue(Settings.MODIFIEDDATE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                }
                else
                {
                    object showBreadCrumbValue = regKey.GetValue("ShowBreadCrumb");
                    object showTopMenuValue = regKey.GetValue("ShowTopMenu");
                    object modifiedDateValue = regKey.GetValue(Settings.MODIFIEDDATE);
                    this.ModifiedDate = modifiedDateValue == null ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : modifiedDateValue.ToString();
                    // A missing or empty value reads as true. Otherwise the text must parse as a
                    // boolean.
                    this.ShowBreadCrumb = showBreadCrumbValue == null || string.IsNullOrEmpty(showBreadCrumbValue.ToString()) || bool.Parse(showBreadCrumbValue.ToString());
                    this.ShowTopMenu = showTopMenuValue == null || string.IsNullOrEmpty(showTopMenuValue.ToString()) || bool.Parse(showTopMenuValue.ToString());
                }
            }
        }

        /// <summary>
        /// Holds site-wide login, page and language options. Unlike the other groups, they are read
        /// from the site-specific key itself, with no subkey suffix, so every vault of a site
        /// shares them.
        /// </summary>
        public struct SystemLevelSettings
        {
            private bool autoLogin;
            private bool loginMode;
            private string userName;
            private string password;
            private string domain;
            private string vaultGUID;
            private bool forceCyviRelUserLogin;
            private string pageTitle;
            private string language;
            private string keyPath;
            private string ipRange;
            private string modifiedDate;
            private string encryptedPassword;
            private string windowsSSO;
            private string electronicSignatureMethod;
            private bool checkVaultAccess;
            private string javaWarningTimeout;

            public string ModifiedDate
            {
                get
                {
                    return this.modifiedDate;
                }
                set
                {
                    this.modifiedDate = value;
                }
            }

            public string KeyPath
            {
                get
                {
                    return this.keyPath;
                }
                set
                {
                    this.keyPath = value;
                }
            }

            [DefaultValue(false)]
            public bool AutoLogin
            {
                get
                {
                    return this.autoLogin;
                }
                set
                {
                    this.autoLogin = value;
                }
            }

            [DefaultValue(false)]
            public bool LoginMode
            {
                get
                {
                    return this.loginMode;
                }
                set
                {
                    this.loginMode = value;
                }
            }

            public string UserName
            {
                get
                {
                    return this.userName;
                }
                set
                {
                    this.userName = value;
                }
            }

            public string Password
            {
                get
                {
                    return this.password;
                }
                set
                {
                    this.password = value;
                }
            }

            public string EncryptedPassword
            {
                get
                {
                    return this.encryptedPassword;
                }
                set
                {
                    this.encryptedPassword = value;
                }
            }

            public string Domain
            {
                get
                {
                    return this.domain;
                }
                set
                {
                    this.domain = value;
                }
            }

            public string VaultGUID
            {
                get
                {
                    return this.vaultGUID;
                }
                set
                {
                    this.vaultGUID = value;
                }
            }

            [DefaultValue(false)]
            public bool ForceCyviRelUserLogin
            {
                get
                {
                    return this.forceCyviRelUserLogin;
                }
                set
                {
                    this.forceCyviRelUserLogin = value;
                }
            }

            public string PageTitle
            {
                get
                {
                    return this.pageTitle;
                }
                set
                {
                    this.pageTitle = value;
                }
            }

            public string Language
            {
                get
                {
                    return this.language;
                }
                set
                {
                    this.language = value;
                }
            }

            public string IpRange
            {
                get
                {
                    return this.ipRange;
                }
                set
                {
                    this.ipRange = value;
                }
            }

            public string WindowsSSO
            {
                get
                {
                    return this.windowsSSO;
                }
                set
                {
                    this.windowsSSO = value;
                }
            }

            public string ElectronicSignatureMethod
            {
                get
                {
                    return this.electronicSignatureMethod;
                }
                set
                {
                    this.electronicSignatureMethod = value;
                }
            }

            [DefaultValue(true)]
            public bool CheckVaultAccess
            {
                get
                {
                    return this.checkVaultAccess;
                }
                set
                {
                    this.checkVaultAccess = value;
                }
            }

            public string JavaWarningTimeout
            {
                get
                {
                    return this.javaWarningTimeout;
                }
                set
                {
                    this.javaWarningTimeout = value;
                }
            }

            /// <summary>
            /// Writes to KeyPath unchanged, which is the site key. The AutoLogin flag is written
            /// under "AutoLoginEnabled" and LoginMode under "WindowsUser". CheckVaultAccess and
            /// ElectronicSignatureMethod are not written, so their registry values keep whatever is
            /// already stored.
            /// </summary>
            public void Save()
            {
                RegKey regKeyForSave = Settings.GetRegKeyForSave(this.KeyPath);
                regKeyForSave.SetValue("AutoLoginEnabled", this.AutoLogin.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("WindowsUser", this.LoginMode.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("Username", this.UserName, RegistryValueKind.String);
                // The plain "Password" value is blanked on every save. Only the text produced by
                // Security.Encrypt is kept, under "EncryptedPassword".
                regKeyForSave.SetValue("Password", string.Empty, RegistryValueKind.String);
                // An empty or null password is stored as an empty EncryptedPassword. On the next
                // Load, that sends the read back to the plain "Password" value, which this save
                // has just emptied.
                if (string.IsNullOrEmpty(this.Password))
                    regKeyForSave.SetValue("EncryptedPassword", string.Empty, RegistryValueKind.String);
                else
                    regKeyForSave.SetValue("EncryptedPassword", Security.Encrypt(this.Password), RegistryValueKind.String);
                regKeyForSave.SetValue("Domain", this.Domain, RegistryValueKind.String);
                regKeyForSave.SetValue("Vault", this.VaultGUID, RegistryValueKind.String);
                regKeyForSave.SetValue("ForceCyviRelUserLogin", this.ForceCyviRelUserLogin.ToString(), RegistryValueKind.String);
                // PageTitle must be non-null here, because ToString is called on it. Load always
                // sets it to at least an empty string.
                regKeyForSave.SetValue("PageTitle", this.PageTitle.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("Language", this.Language, RegistryValueKind.String);
                // A null IpRange is replaced by an empty string before writing. The replacement
                // also changes this struct's own field.
                if (this.IpRange == null)
                    this.IpRange = string.Empty;
                regKeyForSave.SetValue("IpRange", this.IpRange, RegistryValueKind.String);
                regKeyForSave.SetValue(Settings.MODIFIEDDATE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                regKeyForSave.SetValue("WindowsSSO", this.WindowsSSO, RegistryValueKind.String);
                regKeyForSave.SetValue(Settings.JAVAWARNINGTIMEOUT, this.JavaWarningTimeout, RegistryValueKind.String);
            }

            /// <summary>
            /// KeyPath is not extended here, so this Load can run more than once on the same value
            /// without changing which key it reads.
            /// </summary>
            public void Load()
            {
                RegKey regKey = Settings.GetRegKey(this.KeyPath);
                // First run for the site: the key is created, the in-memory fields get defaults,
                // and matching values are written. The timeout is written as the "15" text, and
                // CheckVaultAccess as "True".
                if (regKey == null)
                {
                    regKey = Settings.GetRegKeyForSave(this.KeyPath);
                    this.AutoLogin = true;
                    this.LoginMode = false;
                    this.UserName = "";
                    this.Password = "";
                    this.EncryptedPassword = "";
                    this.Domain = "";
                    this.VaultGUID = "";
                    this.ForceCyviRelUserLogin = false;
                    // This title is the default only when the key is created. A missing PageTitle
                    // value inside an existing key reads as an empty string instead.
                    this.PageTitle = "CyviRel Web Access";
                    this.Language = "auto";
                    this.ModifiedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    this.WindowsSSO = "DefaultLogin";
                    this.JavaWarningTimeout = Settings.DEFAULTVALUEJAVAWARNINGTIMEOUT;
                    this.CheckVaultAccess = true;
                    regKey.SetValue("AutoLoginEnabled", bool.TrueString, RegistryValueKind.String);
                    regKey.SetValue("WindowsUser", bool.TrueString, RegistryValueKind.String);
                    regKey.SetValue("Username", "", RegistryValueKind.String);
                    regKey.SetValue("Password", "", RegistryValueKind.String);
                    regKey.SetValue("Domain", "", RegistryValueKind.String);
                    regKey.SetValue("PageTitle", this.PageTitle, RegistryValueKind.String);
                    regKey.SetValue("Language", this.Language, RegistryValueKind.String);
                    regKey.SetValue("Vault", "", RegistryValueKind.String);
                    regKey.SetValue("ForceCyviRelUserLogin", bool.FalseString, RegistryValueKind.String);
                    regKey.SetValue("IpRange", "", RegistryValueKind.String);
                    regKey.SetValue(Settings.MODIFIEDDATE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                    regKey.SetValue("WindowsSSO", this.WindowsSSO, RegistryValueKind.String);
                    regKey.SetValue("CheckVaultAccess", bool.TrueString, RegistryValueKind.String);
                    regKey.SetValue(Settings.JAVAWARNINGTIMEOUT, this.JavaWarningTimeout, RegistryValueKind.String);
                }
                else
                {
                    object autoLoginValue = regKey.GetValue("AutoLoginEnabled");
                    object windowsUserValue = regKey.GetValue("WindowsUser");
                    object usernameValue = regKey.GetValue("Username");
                    object passwordValue = regKey.GetValue("Password");
                    object encryptedPasswordValue = regKey.GetValue("EncryptedPassword");
                    object domainValue = regKey.GetValue("Domain");
                    object vaultValue = regKey.GetValue("Vault");
                    object forceCyviRelUserLoginValue = regKey.GetValue("ForceCyviRelUserLogin");
                    object pageTitleValue = regKey.GetValue("PageTitle");
                    object languageValue = regKey.GetValue("Language");
                    object ipRangeValue = regKey.GetValue("IpRange");
                    object modifiedDateValue = regKey.GetValue(Settings.MODIFIEDDATE);
                    object windowsSSOValue = regKey.GetValue("WindowsSSO");
                    object electronicSignatureMethodValue = regKey.GetValue("ElectronicSignatureMethod");
                    object checkVaultAccessValue = regKey.GetValue("CheckVaultAccess");
                    object javaWarningTimeoutValue = regKey.GetValue(Settings.JAVAWARNINGTIMEOUT);
                    // AutoLogin and LoginMode read as true when their values are missing or empty.
                    // Otherwise the text goes through bool.Parse.
                    this.AutoLogin = autoLoginValue == null || string.IsNullOrEmpty(autoLoginValue.ToString()) || bool.Parse(autoLoginValue.ToString());
                    this.LoginMode = windowsUserValue == null || string.IsNullOrEmpty(windowsUserValue.ToString()) || bool.Parse(windowsUserValue.ToString());
                    // String values that are missing become empty strings. A stored empty string
                    // is kept as is.
                    this.UserName = usernameValue == null ? "" : usernameValue.ToString();
                    // Convert.ToString returns an empty string for null, so a missing or empty
                    // EncryptedPassword selects the plain "Password" value. That is the branch a
                    // key written by the first-run defaults takes.
                    if (string.IsNullOrEmpty(Convert.ToString(encryptedPasswordValue)))
                    {
                        this.Password = string.IsNullOrEmpty(Convert.ToString(passwordValue)) ? "" : passwordValue.ToString();
                        this.EncryptedPassword = string.Empty;
                    }
                    else
                    {
                        // The stored encrypted text is kept alongside its decrypted form. Password
                        // holds the result of Security.Decrypt.
                        this.Password = Security.Decrypt(encryptedPasswordValue.ToString());
                        this.EncryptedPassword = encryptedPasswordValue.ToString();
                    }
                    this.Domain = domainValue == null ? "" : domainValue.ToString();
                    this.PageTitle = pageTitleValue == null ? "" : pageTitleValue.ToString();
                    // Language falls back to "auto" only when the value is missing. A stored empty
                    // string stays empty.
                    this.Language = languageValue == null ? "auto" : languageValue.ToString();
                    this.VaultGUID = vaultValue == null ? "" : vaultValue.ToString();
                    // ForceCyviRelUserLogin defaults to false when it is missing or empty, unlike
                    // AutoLogin and WindowsUser, which default to true.
                    this.ForceCyviRelUserLogin = forceCyviRelUserLoginValue != null && !string.IsNullOrEmpty(forceCyviRelUserLoginValue.ToString()) && bool.Parse(forceCyviRelUserLoginValue.ToString());
                    this.IpRange = ipRangeValue == null ? "" : ipRangeValue.ToString();
                    this.ModifiedDate = modifiedDateValue == null ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : modifiedDateValue.ToString();
                    // WindowsSSO falls back to "DefaultLogin" when the value is missing, which
                    // matches the first-run default.
                    this.WindowsSSO = windowsSSOValue == null ? "DefaultLogin" : windowsSSOValue.ToString();
                    this.ElectronicSignatureMethod = electronicSignatureMethodValue == null ? "" : electronicSignatureMethodValue.ToString();
                    // CheckVaultAccess reads as true when missing or empty, in line with its
                    // DefaultValue(true) attribute.
                    this.CheckVaultAccess = checkVaultAccessValue == null || string.IsNullOrEmpty(checkVaultAccessValue.ToString()) || bool.Parse(checkVaultAccessValue.ToString());
                    // The timeout is kept as the raw stored text, with "15" used when the value is
                    // missing.
                    this.JavaWarningTimeout = javaWarningTimeoutValue == null ? Settings.DEFAULTVALUEJAVAWARNINGTIMEOUT : javaWarningTimeoutValue.ToString();
                }
            }
        }

        /// <summary>
        /// Holds per-vault view, search and limit options. They are stored directly in the vault's
        /// Configurations key with no suffix, so this group's ShowTopMenu and ShowBreadCrumb values
        /// are separate from those in the Navigation subkey.
        /// </summary>
        public struct VaultLevelSettings
        {
            private bool enableVaultAccess;
            private bool preventDefaultView;
            private string defaultView;
            private string keyPath;
            private int layOut;
            private string modifiedDate;
            private string defaultObjectCriteria;
            private string defaultSearchSetting;
            private bool forceObjectCriteria;
            private bool useUTCDateTime;
            private bool embedAuthenticationToken;
            private int exportViewMaxLimit;
            private int searchResultMaxLimit;
            private bool showBreadbCrumb;
            private bool showTopMenu;

            [DefaultValue(false)]
            public bool ShowBreadCrumb
            {
                get
                {
                    return this.showBreadbCrumb;
                }
                set
                {
                    this.showBreadbCrumb = value;
                }
            }

            [DefaultValue(false)]
            public bool ShowTopMenu
            {
                get
                {
                    return this.showTopMenu;
                }
                set
                {
                    this.showTopMenu = value;
                }
            }

            public string ModifiedDate
            {
                get
                {
                    return this.modifiedDate;
                }
                set
                {
                    this.modifiedDate = value;
                }
            }

            public string KeyPath
            {
                get
                {
                    return this.keyPath;
                }
                set
                {
                    this.keyPath = value;
                }
            }

            [DefaultValue(false)]
            public bool EnableVaultAccess
            {
                get
                {
                    return this.enableVaultAccess;
                }
                set
                {
                    this.enableVaultAccess = value;
                }
            }

            [DefaultValue(false)]
            public bool PreventDefaultView
            {
                get
                {
                    return this.preventDefaultView;
                }
                set
                {
                    this.preventDefaultView = value;
                }
            }

            public string DefaultView
            {
                get
                {
                    return this.defaultView;
                }
                set
                {
                    this.defaultView = value;
                }
            }

            /// <summary>
            /// Stored as an integer that is compared against the Settings.LayOut values. Load turns
            /// a missing value into 0.
            /// </summary>
            public int LayOut
            {
                get
                {
                    return this.layOut;
                }
                set
                {
                    this.layOut = value;
                }
            }

            public string DefaultObjectCriteria
            {
                get
                {
                    return this.defaultObjectCriteria;
                }
                set
                {
                    this.defaultObjectCriteria = value;
                }
            }

            public string DefaultSearchSetting
            {
                get
                {
                    return this.defaultSearchSetting;
                }
                set
                {
                    this.defaultSearchSetting = value;
                }
            }

            [DefaultValue(false)]
            public bool UseUTCDateTime
            {
                get
                {
                    return this.useUTCDateTime;
                }
                set
                {
                    this.useUTCDateTime = value;
                }
            }

            [DefaultValue(false)]
            public bool EmbedAuthenticationToken
            {
                get
                {
                    return this.embedAuthenticationToken;
                }
                set
                {
                    this.embedAuthenticationToken = value;
                }
            }

            [DefaultValue(false)]
            public bool ForceObjectCriteria
            {
                get
                {
                    return this.forceObjectCriteria;
                }
                set
                {
                    this.forceObjectCriteria = value;
                }
            }

            public int ExportViewMaxLimit
            {
                get
                {
                    return this.exportViewMaxLimit;
                }
                set
                {
                    this.exportViewMaxLimit = value;
                }
            }

            public int SearchResultMaxLimit
            {
                get
                {
                    return this.searchResultMaxLimit;
                }
                set
                {
                    this.searchResultMaxLimit = value;
                }
            }

            /// <summary>
            /// Save does not write this or DefaultSearchSortOrder. Both come only from the registry
            /// values written when the key is first created, or from later edits of those values.
            /// </summary>
            public int DefaultSearchSortPropertyID { get; set; }

            public int DefaultSearchSortOrder { get; set; }

            /// <summary>
            /// DefaultObjectCriteria and DefaultSearchSetting must be non-null, because ToString is
            /// called on them. The two limits are written as decimal text.
            /// </summary>
            public void Save()
            {
                RegKey regKeyForSave = Settings.GetRegKeyForSave(this.KeyPath);
                regKeyForSave.SetValue("EnableVaultAccess", this.EnableVaultAccess.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("PreventDefaultView", this.PreventDefaultView.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("DefaultView", this.DefaultView, RegistryValueKind.String);
                regKeyForSave.SetValue("LayOut", this.LayOut.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowTopMenu", this.ShowTopMenu.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ShowBreadCrumb", this.ShowBreadCrumb.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue(Settings.MODIFIEDDATE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                regKeyForSave.SetValue("DefaultObjectCriteria", this.DefaultObjectCriteria.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("DefaultSearchSetting", this.DefaultSearchSetting.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ForceObjectCriteria", this.ForceObjectCriteria.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue(Settings.USEUTCDATE, this.UseUTCDateTime.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue(Settings.EMBEDAUTHTOKEN, this.EmbedAuthenticationToken.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("ExportViewMaxLimit", this.ExportViewMaxLimit.ToString(), RegistryValueKind.String);
                regKeyForSave.SetValue("SearchResultMaxLimit", this.SearchResultMaxLimit.ToString(), RegistryValueKind.String);
            }

            /// <summary>
            /// KeyPath is used unchanged, so repeated calls read the same Configurations key.
            /// </summary>
            public void Load()
            {
                RegKey regKey = Settings.GetRegKey(this.KeyPath);
                // First run for this vault: the key is created and defaults are written. The two
                // limits and the UTC and token flags come from the struct's current fields, which
                // are 0 and false unless they were set before Load.
                if (regKey == null)
                {
                    regKey = Settings.GetRegKeyForSave(this.KeyPath);
                    bool defaultValue = true;
                    // EnableVaultAccess defaults to true. PreventDefaultView is written as "True"
                    // without a matching in-memory assignment, so its field keeps its prior value.
                    // The next Load then reads the stored "True".
                    this.EnableVaultAccess = defaultValue;
                    this.DefaultView = "/";
                    this.LayOut = 0;
                    this.ShowBreadCrumb = true;
                    this.ShowTopMenu = true;
                    // The sort property defaults to -15 and the sort order to 2. These are the
                    // same pair that Load falls back to when both values are absent.
                    this.DefaultSearchSortPropertyID = -15;
                    this.DefaultSearchSortOrder = 2;
                    this.DefaultObjectCriteria = string.Empty;
                    this.DefaultSearchSetting = string.Empty;
                    regKey.SetValue("EnableVaultAccess", defaultValue.ToString(), RegistryValueKind.String);
                    regKey.SetValue("PreventDefaultView", defaultValue.ToString(), RegistryValueKind.String);
                    regKey.SetValue("DefaultView", "/", RegistryValueKind.String);
                    // The integer 0 is stored with the String kind. Load reads every value through
                    // ToString, so it gets "0" either way.
                    regKey.SetValue("LayOut", (object)0, RegistryValueKind.String);
                    regKey.SetValue("DefaultObjectCriteria", string.Empty, RegistryValueKind.String);
                    regKey.SetValue("DefaultSearchSetting", string.Empty, RegistryValueKind.String);
                    regKey.SetValue("ShowTopMenu", this.ShowTopMenu.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ShowBreadCrumb", this.ShowBreadCrumb.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ForceObjectCriteria", this.ForceObjectCriteria.ToString(), RegistryValueKind.String);
                    regKey.SetValue("SearchResultMaxLimit", this.SearchResultMaxLimit.ToString(), RegistryValueKind.String);
                    regKey.SetValue("ExportViewMaxLimit", this.ExportViewMaxLimit.ToString(), RegistryValueKind.String);
                    regKey.SetValue("DefaultSearchSortPropertyID", this.DefaultSearchSortPropertyID.ToString(), RegistryValueKind.String);
                    // The sort order is the only value in this key stored as a DWord. Load parses
                    // its ToString text, so a string value would work as well.
                    regKey.SetValue("DefaultSearchSortOrder", (object)this.DefaultSearchSortOrder, RegistryValueKind.DWord);
                    regKey.SetValue(Settings.MODIFIEDDATE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                    regKey.SetValue(Settings.USEUTCDATE, this.UseUTCDateTime.ToString(), RegistryValueKind.String);
                    regKey.SetValue(Settings.EMBEDAUTHTOKEN, this.EmbedAuthenticationToken.ToString(), RegistryValueKind.String);
                }
                else
                {
                    object enableVaultAccessValue = regKey.GetValue("EnableVaultAccess");
                    object preventDefaultViewValue = regKey.GetValue("PreventDefaultView");
                    object defaultViewValue = regKey.GetValue("DefaultView");
                    object modifiedDateValue = regKey.GetValue(Settings.MODIFIEDDATE);
                    object layOutValue = regKey.GetValue("LayOut");
                    object showBreadCrumbValue = regKey.GetValue("ShowBreadCrumb");
                    object showTopMenuValue = regKey.GetValue("ShowTopMenu");
                    object defaultObjectCriteriaValue = regKey.GetValue("DefaultObjectCriteria");
                    object defaultSearchSettingValue = regKey.GetValue("DefaultSearchSetting");
                    object forceObjectCriteriaValue = regKey.GetValue("ForceObjectCriteria");
                    object useUTCDateTimeValue = regKey.GetValue(Settings.USEUTCDATE);
                    object embedAuthenticationTokenValue = regKey.GetValue(Settings.EMBEDAUTHTOKEN);
                    object exportViewMaxLimitValue = regKey.GetValue("ExportViewMaxLimit");
                    object searchResultMaxLimitValue = regKey.GetValue("SearchResultMaxLimit");
                    object defaultSearchSortPropertyIDValue = regKey.GetValue("DefaultSearchSortPropertyID");
                    object defaultSearchSortOrderValue = regKey.GetValue("DefaultSearchSortOrder");
                    // A missing or empty LayOut gives 0. Any other text goes through int.Parse, so
                    // a non-numeric value throws a FormatException.
                    this.LayOut = layOutValue == null || string.IsNullOrEmpty(layOutValue.ToString()) ? 0 : int.Parse(layOutValue.ToString());
                    this.ModifiedDate = modifiedDateValue == null ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : modifiedDateValue.ToString();
                    this.EnableVaultAccess = enableVaultAccessValue == null || string.IsNullOrEmpty(enableVaultAccessValue.ToString()) || bool.Parse(enableVaultAccessValue.ToString());
                    // PreventDefaultView, ForceObjectCriteria, UseUTCDateTime and
                    // EmbedAuthenticationToken default to false when missing or empty.
                    // EnableVaultAccess, ShowBreadCrumb and ShowTopMenu default to true.
                    this.PreventDefaultView = preventDefaultViewValue != null && !string.IsNullOrEmpty(preventDefaultViewValue.ToString()) && bool.Parse(preventDefaultViewValue.ToString());
                    // A missing DefaultView reads as an empty string, not the "/" written when the
                    // key is created.
                    this.DefaultView = defaultViewValue == null ? string.Empty : defaultViewValue.ToString();
                    this.ModifiedDate = modifiedDateValue == null ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : modifiedDateValue.ToString();
                    this.ShowBreadCrumb = showBreadCrumbValue == null || string.IsNullOrEmpty(showBreadCrumbValue.ToString()) || bool.Parse(showBreadCrumbValue.ToString());
                    this.ShowTopMenu = showTopMenuValue == null || string.IsNullOrEmpty(showTopMenuValue.ToString()) || bool.Parse(showTopMenuValue.ToString());
                    this.DefaultObjectCriteria = defaultObjectCriteriaValue == null || string.IsNullOrEmpty(defaultObjectCriteriaValue.ToString()) ? string.Empty : defaultObjectCriteriaValue.ToString();
                    this.DefaultSearchSetting = defaultSearchSettingValue == null || string.IsNullOrEmpty(defaultSearchSettingValue.ToString()) ? string.Empty : defaultSearchSettingValue.ToString();
                    this.ForceObjectCriteria = forceObjectCriteriaValue != null && !string.IsNullOrEmpty(forceObjectCriteriaValue.ToString()) && bool.Parse(forceObjectCriteriaValue.ToString());
                    this.UseUTCDateTime = useUTCDateTimeValue != null && !string.IsNullOrEmpty(useUTCDateTimeValue.ToString()) && bool.Parse(useUTCDateTimeValue.ToString());
                    this.EmbedAuthenticationToken = embedAuthenticationTokenValue != null && !string.IsNullOrEmpty(embedAuthenticationTokenValue.ToString()) && bool.Parse(embedAuthenticationTokenValue.ToString());
                    int result;
                    // Both limits become 0 unless the text is a positive int. For example, "500"
                    // gives 500, while "-3", "abc", an empty string and a number too large for int
                    // all give 0.
                    this.searchResultMaxLimit = searchResultMaxLimitValue == null || string.IsNullOrEmpty(searchResultMaxLimitValue.ToString()) || !int.TryParse(searchResultMaxLimitValue.ToString(), out result) || result <= 0 ? 0 : int.Parse(searchResultMaxLimitValue.ToString());
                    this.exportViewMaxLimit = exportViewMaxLimitValue == null || string.IsNullOrEmpty(exportViewMaxLimitValue.ToString()) || !int.TryParse(exportViewMaxLimitValue.ToString(), out result) || result <= 0 ? 0 : int.Parse(exportViewMaxLimitValue.ToString());
                    // The sort property falls back to -15 when the value is missing, empty or not
                    // an int. Otherwise the parsed number is used, including negative ones.
                    this.DefaultSearchSortPropertyID = defaultSearchSortPropertyIDValue == null || string.IsNullOrEmpty(defaultSearchSortPropertyIDValue.ToString()) || !int.TryParse(defaultSearchSortPropertyIDValue.ToString(), out result) ? -15 : int.Parse(defaultSearchSortPropertyIDValue.ToString());
                    // With property -15 and no stored order, the order is 2. In every other case
                    // only a stored 2 survives, and anything else becomes 1. For example, property
                    // "100" with no order gives 1, an order of "2" gives 2, and "3" gives 1.
                    if (this.DefaultSearchSortPropertyID == -15 && defaultSearchSortOrderValue == null)
                        this.DefaultSearchSortOrder = 2;
                    else
                        this.DefaultSearchSortOrder = defaultSearchSortOrderValue == null || string.IsNullOrEmpty(defaultSearchSortOrderValue.ToString()) || (!int.TryParse(defaultSearchSortOrderValue.ToString(), out result) || result != 2) ? 1 : int.Parse(defaultSearchSortOrderValue.ToString());
                }
            }
        }

        /// <summary>
        /// Returns a copy of the struct. Calling Load or Save on the returned value affects only
        /// that copy's KeyPath and fields.
        /// </summary>
        public Settings.NavigationSettings Navigation
        {
            get
            {
                return this.navigation;
            }
            set
            {
                this.navigation = value;
            }
        }

        public Settings.TaskPaneSettings TaskPane
        {
            get
            {
                return this.taskPane;
            }
            set
            {
                this.taskPane = value;
            }
        }

        public Settings.ControlSettings Controls
        {
            get
            {
                return this.controls;
            }
            set
            {
                this.controls = value;
            }
        }

        /// <summary>
        /// Stays null unless the Settings(context, guid) constructor finds ShowSearchInRightPane
        /// true and fetches the criteria.
        /// </summary>
        public List<SearchConditionInfo> Search { get; set; }

        public string Guid
        {
            get
            {
                return this.guid;
            }
            set
            {
                this.guid = value;
            }
        }

        public string SaveValue
        {
            get
            {
                return this.saveValue;
            }
            set
            {
                this.saveValue = value;
            }
        }

        public Settings.SystemLevelSettings SystemLevel
        {
            get
            {
                return this.systemLevel;
            }
            set
            {
                this.systemLevel = value;
            }
        }

        public Settings.VaultLevelSettings VaultLevel
        {
            get
            {
                return this.vaultLevel;
            }
            set
            {
                this.vaultLevel = value;
            }
        }

        public Settings.AutoFillSettings AutoFill
        {
            get
            {
                return this.autofill;
            }
            set
            {
                this.autofill = value;
            }
        }

        private string[] generalOptionKeys = new string[]
        {
            "HostName", 
            "Port", 
            "Protocol", 
            "IPAddressRange", 
            "EnableAutoLogon", 
            "AutoLogonUserName", 
            "AutoLogonPassword", 
            "AutoLogonDomain", 
            "AutoLogonVault", 
            "AutoLogonUserType", 
            "DisableWindowsAccountAccess"
        };
        private string[] controlOptionsKeys = new string[]
        {
            "SaveColumnSettings", 
            "ShowDocumentCard", 
            "ShowWorkFlowLinkInPropPane", 
            "ShowContextMenu", 
            "ShowCheckoutDialog", 
            "ShowAdvancedSearch", 
            "ShowHiddenProperties", 
            "ShowSearchInRightPane", 
            "ShowStateTransitionDialog"
        };
        private string[] layoutOptionsKeys = new string[]
        {
            "BreadCrumb", 
            "Mode", 
            "TopMenu"
        };
        private string[] allVaultsKeys = new string[]
        {
            "AutoLoginEnabled", 
            "AuthenticationMode", 
            "Username", 
            "Password", 
            "Domain", 
            "Vault"
        };

        /// <summary>
        /// Loads every option group for one vault. Each group's registry key is created with
        /// defaults if it does not exist, so constructing Settings can write to the registry.
        /// </summary>
        public Settings(LogicContext context, string guid)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            // Builds the vault key path. For a site key K and vault guid G, this gives
            // K\Vaults\G\Configurations, and Navigation then loads from
            // K\Vaults\G\Configurations\Navigation.
            string str = Helper.GetSiteSpecificKey(context.CyviRelVersion, context.HttpContext.Request) + "\\Vaults\\" + guid + Settings.CONFIGURATIONPATH;
            string siteSpecificKey = Helper.GetSiteSpecificKey(context.CyviRelVersion, context.HttpContext.Request);
            this.navigation.KeyPath = str;
            this.taskPane.KeyPath = str;
            this.controls.KeyPath = str;
            // System-level options use the site key without the vault part, so they are shared by
            // all vaults of the site.
            this.systemLevel.KeyPath = siteSpecificKey;
            this.vaultLevel.KeyPath = str;
            this.autofill.KeyPath = str;
            // Controls are loaded before the final check because ShowSearchInRightPane decides
            // whether search criteria are fetched.
            this.controls.Load();
            this.navigation.Load();
            if (context != null)
                this.taskPane.Load(context, guid);
            this.systemLevel.Load();
            this.vaultLevel.Load();
            this.autofill.Load();
            // When right-pane search is off, the constructor returns here and Search stays null.
            if (!this.Controls.ShowSearchInRightPane)
                return;
            this.Search = SearchConditionInfo.GetSearchCriteriaValues(context, guid);
        }

        /// <summary>
        /// Builds default settings for the current request. It reads HttpContext.Current's
        /// Application and Request, so it must run inside an HTTP request.
        /// </summary>
        public Settings()
        {
            System.Web.HttpContext current = System.Web.HttpContext.Current;
            string siteSpecificKey = Helper.GetSiteSpecificKey(LogicContext.GetCyviRelVersion(current.Application), current.Request);
            this.systemLevel.KeyPath = siteSpecificKey;
            // Only the system-level options come from the registry here. The other groups get
            // in-memory defaults, their KeyPath stays null, and VaultLevel is left at its zero
            // values.
            this.systemLevel.Load();
            this.controls.LoadDefault();
            this.navigation.LoadDefault();
            this.taskPane.LoadDefault();
            this.autofill.LoadDefault();
        }

        /// <summary>
        /// Opens the key under HKEY_LOCAL_MACHINE for reading only. Every Load treats a null result
        /// as meaning the key does not exist yet.
        /// </summary>
        public static RegKey GetRegKey(string path)
        {
            return RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, path, RegistryHelper.RegSAM.Read);
        }

        /// <summary>
        /// An existing key is returned as opened with AllAccess. Only a missing key is created,
        /// and that one is created with AllAccess.
        /// </summary>
        public static RegKey GetRegKeyForSave(string path)
        {
            RegKey regKey = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, path, RegistryHelper.RegSAM.AllAccess);
            if (regKey == null)
                regKey = RegistryHelper.CreateKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, path, RegistryHelper.RegSAM.AllAccess);
            return regKey;
        }
    }
}
