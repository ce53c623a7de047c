/*
 * Extends a file version with the file's name, size and change times, and builds a display string
 * adjusted to the caller's time zone.
 */
using System;
using System.Web;

namespace CyviRel.Web.Service.Structs
{
	[Serializable]
	public class ObjectFile : FileVer
	{
		public string Name;
		public string EscapedName;
		public string Extension;
		public long Size;
		public DateTime LastModified;
		public DateTime ChangeTimeUtc;
		public DateTime ChangeTime;
		public string LastModifiedDisplayValue;
		public string FileGUID;
		public ObjectFile(CyviRelAPI.ObjectFile file)
			: base(file.FileVer)
		{
			Name = file.Title;
			EscapedName = file.GetNameForFileSystem();
			Extension = file.Extension;
			Size = file.LogicalSize;
			LastModified = file.ChangeTimeUtc;
			// Marks the raw change time as UTC; LastModified keeps the value with whatever kind
			// the API returned.
			ChangeTimeUtc = DateTime.SpecifyKind(file.ChangeTimeUtc, DateTimeKind.Utc);
			ChangeTime = ChangeTimeUtc;

			DateTime modTime = LastModified;

			// Try converting the timezone for the user
			string timeZoneOffset = HttpContext.Current.Request.Headers["X-Timezone"];
			Int32 minutes;
			if (!String.IsNullOrEmpty(timeZoneOffset) && Int32.TryParse(timeZoneOffset, out minutes))
			{
				// For example, header "120" turns 10:00 UTC into 12:00, and ChangeTime becomes
				// Unspecified because it no longer is UTC.
				modTime = modTime.AddMinutes(minutes);
				ChangeTime = DateTime.SpecifyKind(ChangeTime.AddMinutes(minutes), DateTimeKind.Unspecified);
			}

			// A missing or non-numeric header leaves modTime in UTC; both parts are formatted in
			// the current thread culture.
			LastModifiedDisplayValue = modTime.ToShortDateString() + " " + modTime.ToShortTimeString();
			FileGUID = file.FileGUID;
		}
		public ObjectFile()
		{
		}
	}
}
