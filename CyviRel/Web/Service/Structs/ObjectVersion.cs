using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyviRelAPI;
using System.ComponentModel;

namespace CyviRel.Web.Service.Structs
{
    [Serializable]
    public class ObjectVersion
    {
        public string Title;
        public string EscapedTitleWithID;
        public string DisplayID;
        public ObjVer ObjVer;
        /// <summary>
        /// The class the object is associated to.
        /// </summary>
        public int Class;
        /// <summary>
        /// The time when this object version was checked out, in UTC.
        /// </summary>
        public DateTime CheckedOutAtUtc;
        /// <summary>
        /// The time when this object version was checked out, in the vaults time zone.
        /// </summary>
        public DateTime CheckedOutAt;
        /// <summary>
        /// When the object was last modified, in UTC.
        /// </summary>
        public DateTime LastModifiedUtc;
        /// <summary>
        /// When the object was last modified, in the vaults time zone.
        /// </summary>
        public DateTime LastModified;
        public bool ObjectCheckedOut;
        public bool ObjectCheckedOutToThisUser;
        public int CheckedOutTo;
        public string CheckedOutToUserName;
        public string CheckedOutFrom;
        public bool SingleFile;
        [DefaultValue(false)]
        public bool HasRelationshipsFrom;
        [DefaultValue(false)]
        public bool HasRelationshipsTo;
        [DefaultValue(false)]
        public bool HasRelationshipsFromThis;
        [DefaultValue(false)]
        public bool HasRelationshipsToThis;
        [DefaultValue(false)]
        public bool HasAssignments;
        [DefaultValue(false)]
        public bool Deleted;
        [DefaultValue(false)]
        public bool IsStub;
        [DefaultValue(false)]
        public bool ThisVersionLatestToThisUser;
        /// <summary>
        /// When this object version was created, in UTC.
        /// </summary>
        public DateTime CreatedUtc;
        /// <summary>
        /// When this object version was created, in the vaults time zone.
        /// </summary>
        public DateTime Created;
        public ObjectFile[] Files;
        public bool VisibleAfterOperation;
        public string PathInIDView;
        public string LastModifiedDisplayValue;
        public string CheckedOutAtDisplayValue;
        public string CreatedDisplayValue;

        public MFObjectVersionFlag ObjectVersionFlags;
        public int Score;
        public DateTime LastAccessedByMe;
        /// <summary>
        /// When the object was last accessed by the user, in UTC.
        /// </summary>
        public DateTime AccessedByMeUtc;
        /// <summary>
        /// When the object was last accessed by the user, in the vaults time zone.
        /// </summary>
        public DateTime AccessedByMe;

        public string ObjectGUID;

        /// <summary>
        /// A logic context acquired for the current HTTP request.
        /// </summary>
        private MivaLia.LogicContext logiccontext = MivaLia.LogicContext.Acquire(HttpContext.Current);

        /// <summary>
        /// Needs HttpContext.Current, since the offset header and the logic context are read from
        /// the current request.
        /// </summary>
        public ObjectVersion(CyviRelAPI.ObjectVersion mfObjVersion)
        {
            this.Title = mfObjVersion.Title;
            this.EscapedTitleWithID = mfObjVersion.GetNameForFileSystem(true);
            // SpecifyKind only labels the value as UTC without shifting it, so serialized output
            // carries the right kind.
            this.LastModifiedUtc = DateTime.SpecifyKind(mfObjVersion.LastModifiedUtc, DateTimeKind.Utc);
            // The local field starts as the same UTC instant and is shifted below only when a
            // valid offset header is present.
            this.LastModified = this.LastModifiedUtc;
            this.Class = mfObjVersion.Class;
            this.Deleted = mfObjVersion.Deleted;
            this.DisplayID = mfObjVersion.DisplayID;
            this.ObjVer = new ObjVer(mfObjVersion.ObjVer);
            this.ObjectCheckedOut = mfObjVersion.ObjectCheckedOut;
            this.ObjectCheckedOutToThisUser = mfObjVersion.ObjectCheckedOutToThisUser;
            this.CheckedOutTo = mfObjVersion.CheckedOutTo;
            this.CheckedOutToUserName = mfObjVersion.CheckedOutToUserName;
            this.CheckedOutFrom = mfObjVersion.CheckedOutToHostName;
            this.CheckedOutAtUtc = DateTime.SpecifyKind(mfObjVersion.CheckedOutAtUtc, DateTimeKind.Utc);
            this.CheckedOutAt = this.CheckedOutAtUtc;
            this.SingleFile = mfObjVersion.SingleFile;
            // Both the From and FromThis fields take the same source flag, and To and ToThis
            // likewise, so each pair always matches.
            this.HasRelationshipsFrom = mfObjVersion.HasRelationshipsFromThis;
            this.HasRelationshipsFromThis = mfObjVersion.HasRelationshipsFromThis;
            this.HasRelationshipsTo = mfObjVersion.HasRelationshipsToThis;
            this.HasRelationshipsToThis = mfObjVersion.HasRelationshipsToThis;
            this.HasAssignments = mfObjVersion.HasAssignments;
            this.ThisVersionLatestToThisUser = mfObjVersion.ThisVersionLatestToThisUser;
            this.CreatedUtc = DateTime.SpecifyKind(mfObjVersion.CreatedUtc, DateTimeKind.Utc);
            this.Created = this.CreatedUtc;
            this.VisibleAfterOperation = mfObjVersion.VisibleAfterOperation;
            this.ObjectVersionFlags = mfObjVersion.ObjectVersionFlags;
            this.IsStub = mfObjVersion.IsStub;
            this.AccessedByMeUtc = DateTime.SpecifyKind(mfObjVersion.AccessedByMeUtc, DateTimeKind.Utc);
            this.AccessedByMe = this.AccessedByMeUtc;
            this.ObjectGUID = mfObjVersion.ObjectGUID;

            DateTime modified = this.LastModifiedUtc;
            // This is taken from the source rather than CheckedOutAtUtc, so its kind is not marked
            // Utc; the added minutes are the same either way.
            DateTime checkedOut = mfObjVersion.CheckedOutAtUtc;
            // The display values are built from these copies so the header offset is applied once;
            // the Utc fields keep the untouched instants.
            DateTime created = this.CreatedUtc;
            // Convert datetime to client current timezone.
            string timezoneOffsetStr = HttpContext.Current.Request.Headers["X-Timezone"];
            int timezoneOffset = 0;
            if (!string.IsNullOrEmpty(timezoneOffsetStr) && Int32.TryParse(timezoneOffsetStr, out timezoneOffset))
            {
                modified = modified.AddMinutes(timezoneOffset);
                checkedOut = checkedOut.AddMinutes(timezoneOffset);
                created = created.AddMinutes(timezoneOffset);
                this.LastModified = this.LastModified.AddMinutes(timezoneOffset);
                this.CheckedOutAt = this.CheckedOutAt.AddMinutes(timezoneOffset);
                this.Created = this.Created.AddMinutes(timezoneOffset);
                this.AccessedByMe = this.AccessedByMe.AddMinutes(timezoneOffset);
            }
            // Short date and time follow the server thread's current culture, not the client's.
            this.LastModifiedDisplayValue = modified.ToShortDateString() + " " + modified.ToShortTimeString();
            this.CheckedOutAtDisplayValue = checkedOut.ToShortDateString() + " " + checkedOut.ToShortTimeString();
            this.CreatedDisplayValue = created.ToShortDateString() + " " + created.ToShortTimeString();

            // calculate the arranged path for IDView
            // for first, some general data needed
            int objtype = (int)Math.Floor((decimal)ObjVer.ID / 1000) * 1000;
            int objtypeDouble = objtype + 999;
            string objtypeRange = objtype.ToString() + "-" + objtypeDouble.ToString();
            string pathForObject = this.ObjVer.Type + "\\" + objtypeRange + "\\" + this.ObjVer.ID + "\\";

            // for checked out object version, we count time of check out as modify date
            if (this.ObjectCheckedOutToThisUser)
            {
                // The raw UTC check-out time is used, not the offset one, so the path does not
                // depend on the client's X-Timezone header.
                DateTime checkedOutTime = mfObjVersion.CheckedOutAtUtc;
                string strCheckedOutTime = checkedOutTime.ToString("yyyyMMddHHmmss");
                this.PathInIDView = pathForObject + "C\\" + strCheckedOutTime;
            }
            // for single versioned puts in subfolder, the version number is included
            else
            {
                this.PathInIDView = pathForObject + "S\\v" + this.ObjVer.Version;
            }

            List<ObjectFile> files = new List<ObjectFile>();
            foreach (CyviRelAPI.ObjectFile file in mfObjVersion.Files)
            {
                files.Add(new ObjectFile(file));
            }
            this.Files = files.ToArray();
        }

        public ObjectVersion()
        {
        }

        /// <summary>
        /// Keeps the input order; an empty collection gives an empty list.
        /// </summary>
        public static List<ObjectVersion> ParseVersions(CyviRelAPI.ObjectVersions versions)
        {
            List<ObjectVersion> result = new List<ObjectVersion>();

            foreach (CyviRelAPI.ObjectVersion version in versions)
            {
                result.Add(new ObjectVersion(version));
            }
            return result;
        }

        /// <summary>
        /// Parse versions from a not-necessarily-vault-defined enumerable collection, for example a list.
        /// </summary>
        /// <param name="versions">The list of versions.</param>
        /// <returns>A list of object versions.</returns>
        public static List<ObjectVersion> ParseVersions(IEnumerable<CyviRelAPI.ObjectVersion> versions)
        {
            List<ObjectVersion> result = new List<ObjectVersion>();

            foreach (CyviRelAPI.ObjectVersion version in versions)
            {
                result.Add(new ObjectVersion(version));
            }
            return result;
        }
    }
}
