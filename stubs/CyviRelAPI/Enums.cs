// Part of the stand-in for the document server and its client API (CyviRelAPI): its enumerations.
// Values that the callers fix by casts or comments keep them; the others are the stand-in's own.
using System;
namespace CyviRelAPI {
  public enum MFDataType {
    MFDatatypeUninitialized = 0, MFDatatypeText = 1, MFDatatypeInteger = 2, MFDatatypeFloating = 3, MFDatatypeDate = 5, MFDatatypeTime = 6,
    MFDatatypeTimestamp = 7, MFDatatypeBoolean = 8, MFDatatypeLookup = 9, MFDatatypeMultiSelectLookup = 10, MFDatatypeInteger64 = 11,
    MFDatatypeFILETIME = 12, MFDatatypeMultiLineText = 13, MFDatatypeACL = 14,
  }
  // 12 and 15 are fixed by RestHandler's casts: 12 takes the "*" pattern that allows all, 15 matches word starts.
  public enum MFConditionType {
    MFConditionTypeNone = 0, MFConditionTypeEqual = 1, MFConditionTypeNotEqual = 2, MFConditionTypeGreaterThan = 3, MFConditionTypeLessThan = 4,
    MFConditionTypeGreaterThanOrEqual = 5, MFConditionTypeLessThanOrEqual = 6, MFConditionTypeContains = 7, MFConditionTypeDoesNotContain = 8,
    MFConditionTypeStartsWith = 9, MFConditionTypeDoesNotStartWith = 10, MFConditionTypeMatchesWildcardPattern = 12,
    MFConditionTypeDoesNotMatchWildcardPattern = 13,
  }
  public enum MFExternalDBRefreshType { MFExtDBRefreshTypeNone = 0, MFExternalDBRefreshTypeNone = 0, MFExtDBRefreshTypeFull = 1 }
  public enum MFParentChildBehavior { MFParentChildBehaviorNone = 0 }
  public enum MFValueListItemPropertyDef {
    MFValueListItemPropertyDefID = 1, MFValueListItemPropertyDefName = 2, MFValueListItemPropertyDefOwner = 3,
    MFValueListItemPropertyDefDeleted = 4, MFValueListItemPropertyDefExternalID = 5,
  }
  [Flags] public enum MFUserAccountVaultRole { MFUserAccountVaultRoleNone = 0, MFUserAccountVaultRoleFullControl = 1 }
  [Flags] public enum MFLoginServerRole { MFLoginServerRoleNone = 0, MFLoginServerRoleSystemAdministrator = 1 }
  public enum MFStatusType {
    MFStatusTypeObjectTypeID = 1, MFStatusTypeObjectID = 2, MFStatusTypeDeleted = 3, MFStatusTypeCheckedOutTo = 4, MFStatusTypeExtID = 5,
  }
  public enum MFPropertyDefAccess { MFPropertyDefAccessRead = 1, MFPropertyDefAccessEdit = 2 }
  public enum MFObjectAccess {
    MFObjectAccessRead = 1, MFObjectAccessEdit = 2, MFObjectAccessDelete = 3, MFObjectAccessChangePermissions = 4, MFObjectAccessAttachObjects = 5,
  }
  public enum MFObjectTypeAccess { MFObjectTypeAccessCreate = 2 }
  public enum MFValueListSortingType { MFValueListSortingTypeByName = 0, MFValueListSortingTypeByID = 1 }
  [Flags] public enum MFSearchFlags {
    MFSearchFlagNone = 0, MFSearchFlagLookInAllVersions = 1, MFSearchFlagDisableRelevancyRanking = 2, MFSearchFlagIncludeUnmanagedObjects = 4,
  }
  // Parsed by name from the request ("o=v<Name>").
  public enum MFPredefinedSearchFilterType {
    MFPredefinedSearchFilterTypeNone = 0, MFPredefinedSearchFilterTypeCheckedOutToMe = 1, MFPredefinedSearchFilterTypeAssignedToMe = 2,
    MFPredefinedSearchFilterTypeCreatedByMe = 3, MFPredefinedSearchFilterTypeDeleted = 4,
  }
  public enum MFPermission { MFPermissionNotSet = 0, MFPermissionAllow = 1, MFPermissionDeny = 2 }
  [Flags] public enum MFObjectVersionFlag { MFObjectVersionFlagNone = 0, MFObjectVersionFlagHasAssignments = 1 }
  [Flags] public enum MFFullTextSearchFlags {
    MFFullTextSearchFlagsNone = 0, MFFullTextSearchFlagsStemming = 1, MFFullTextSearchFlagsLookInMetaData = 2, MFFullTextSearchFlagsLookInFileData = 4,
    MFFullTextSearchFlagsTypeAllWords = 8, MFFullTextSearchFlagsTypeAnyWords = 16,
    MFFullTextSearchFlagsMetadataCard = 2, MFFullTextSearchFlagsFileContent = 4, MFFullTextSearchFlagsBoth = 6,
    MFFullTextSearchFlagsAll = 8, MFFullTextSearchFlagsAny = 16,
  }
  public enum MFFolderUIStateLocationType {
    MFFolderUIStateLocationTypeFolderContent = 0, MFFolderUIStateLocationTypeHomeView = 1, MFFolderUIStateLocationTypeVersionHistory = 2,
    MFFolderUIStateLocationTypeCollectionMembers = 3, MFFolderUIStateLocationTypeRelationshipsPane = 4, MFFolderUIStateLocationTypeSubobjectsPane = 5,
  }
  public enum MFFolderListingViewMode { MFFolderListingViewModeDetails = 0, MFFolderListingViewModeIcons = 1 }
  public enum MFFolderListingItemGroupingMode { MFFolderListingItemGroupingModeNone = 0, MFFolderListingItemGroupingModeFoldersAndObjects = 1 }
  [Flags] public enum MFFolderListingColumnFlags { MFFolderListingColumnFlagsNone = 0 }
  public enum MFFolderContentItemType {
    MFFolderContentItemTypeUnknown = 0, MFFolderContentItemTypeViewFolder = 1, MFFolderContentItemTypePropertyFolder = 2,
    MFFolderContentItemTypeTraditionalFolder = 3, MFFolderContentItemTypeObjectVersion = 4,
  }
  public enum MFFolderColumnId { MFFolderColumnIdName = 0, MFFolderColumnIdType = -2, MFFolderColumnIdSize = -3 }
  public enum MFDependencyRelation { MFDependencyRelationNone = 0 }
  public enum MFDataFunction {
    MFDataFunctionNoOp = 0, MFDataFunctionNoFunction = 1, MFDataFunctionMonthAbbr = 2, MFDataFunctionYear = 3, MFDataFunctionYearMonth = 4,
    MFDataFunctionFirstLetter = 5, MFDataFunctionLetterRange = 6, MFDataFunctionInvert = 7, MFDataFunctionDayOfDate = 8,
    MFDataFunctionMonthOfDate = 9, MFDataFunctionValueList = 10,
  }
  // Fixed by the task pane's go-to paths (TaskPaneGoToItem: /V9, /V5, /V7, /V15, /V14).
  public enum MFBuiltInView {
    MFBuiltInViewAllObjects = 9, MFBuiltInViewCheckedOutToCurrentUser = 5, MFBuiltInViewRecentlyAccessedByMe = 14,
    MFBuiltInViewFavorites = 15, MFBuiltInViewDefaultMobiles = 7,
  }
  public enum MFBuiltInValueList { MFBuiltInValueListClasses = 1, MFBuiltInValueListUsers = 6, MFBuiltInValueListWorkflows = 7, MFBuiltInValueListStates = 8 }
  public enum MFBuiltInPropertyDef {
    MFBuiltInPropertyDefNameOrTitle = 0, MFBuiltInPropertyDefSingleFileObject = 22, MFBuiltInPropertyDefWorkflow = 38, MFBuiltInPropertyDefState = 39,
    MFBuiltInPropertyDefAssignedTo = 44, MFBuiltInPropertyDefClass = 100, MFBuiltInPropertyDefAdditionalClasses = 36, MFBuiltInPropertyDefIsTemplate = 37,
  }
  public enum MFBuiltInObjectType { MFBuiltInObjectTypeDocument = 0, MFBuiltInObjectTypeDocumentCollection = 9, MFBuiltInObjectTypeAssignment = 10 }
  public enum MFAutomaticValueType { MFAutomaticValueTypeNone = 0, MFAutomaticValueTypeAutoNumberSimple = 2 }
  public enum MFACLMode { MFACLModeSimple = 0, MFACLModeAutomaticPermissionsWithComponents = 1 }
  public enum MFContentType { MFContentTypeUnspecified = 0 }
  public enum MFUpdateType { MFUpdateTypeNormal = 0 }
  public enum MFFolderDefType {
    MFFolderDefTypeViewFolder = 1, MFFolderDefTypePropertyFolder = 2, MFFolderDefTypeTraditionalFolder = 3, MFFolderDefTypeSearchFolder = 4,
  }
  public enum MFExpressionType {
    MFExpressionTypeUninitialized = 0, MFExpressionTypePropertyValue = 1, MFExpressionTypeStatusValue = 2, MFExpressionTypeFileValue = 3,
    MFExpressionTypeTypedValue = 4, MFExpressionTypeAnyField = 5, MFExpressionTypeValueListItem = 6, MFExpressionTypeObjectType = 7,
    MFExpressionTypeStatus = 2,
  }
  public enum MFRelationshipsMode { MFRelationshipsModeAll = 0, MFRelationshipsModeFromThisObject = 1, MFRelationshipsModeToThisObject = 2 }
  [Flags] public enum MFObjectOperationFlags { MFObjectOperationFlagNone = 0, MFObjectOperationFlagAllowOverwriteExternalMergeProperties = 1 }
  public enum MFACLEnforcingMode { MFACLEnforcingModeNone = 0 }
  public enum MFViewType { MFViewTypeFilter = 0, MFViewTypeCollection = 1 }
  public enum MFUserOrUserGroupType { MFUserOrUserGroupTypeUserAccount = 1, MFUserOrUserGroupTypeUserGroup = 2 }
  public enum MFViewCategory { MFViewCategoryNormal = 0 }
  public enum MFFileFormat { MFFileFormatNative = 0, MFFileFormatPDF = 1 }
}
