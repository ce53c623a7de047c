/*
 * Stores the template dialog's recent templates and its per-class default templates in the vault
 * user's registry area, keyed by object type. It also lists the blank template files under the
 * application's templates folder. Registry reads and writes run under the context's
 * VaultUserRegistryLock. Recent templates are stored as newline-separated lines written by
 * ObjectTemplateSelectorItem.Serialize and read back by TryParse, and defaults as
 * "classId:templateId" lines read by ParseDefaultTemplates. Titles for blank templates come from
 * optional .translation.txt sidecar files, and icons from optional .icon.png sidecars.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MivaLia;
using CyviRel.Web.Service.Structs;
using Microsoft.Win32;

namespace CyviRel.Web.Service.Registry
{
	public class TemplateDialogState : RegistryAccessBase
	{
		public TemplateDialogState(LogicContext context) : base(context)
		{
		}

		public List<ObjectTemplateSelectorItem> GetRecentTemplates(int objectType)
		{
			// The handling here could be compressed quite a bit, yet it may be easier to understand this way

			lock (LogicContext.VaultUserRegistryLock)
			{
				// Opens TemplateDialog\OT<objectType>\RecentTemplates, e.g. OT0 for object type 0,
				// which is the same path that WriteRecentTemplates writes.
				using (var key = OpenVaultUserKey("TemplateDialog", "OT" + objectType, "RecentTemplates"))
				{
					// A missing value becomes an empty string, which yields an empty list.
					var unparsedTemplates = (key.GetValue("Templates") ?? "").ToString(); 
					// Carriage returns are removed before the split on newlines, so both "\r\n"
					// and "\n" separators work, and blank lines are dropped. Entries for which
					// TryParse returns null are skipped instead of failing the whole read.
					var strParsedTemplates = unparsedTemplates.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
					return strParsedTemplates
						.Select(ObjectTemplateSelectorItem.TryParse)
						.Where(t => t != null)
						.ToList();
				}
			}
		}

		public Dictionary<int, int> GetDefaultTemplates(int objectType)
		{
			string parseableTemplates;
			lock (LogicContext.VaultUserRegistryLock)
			{
				using (var key = OpenVaultUserKey("TemplateDialog", "OT" + objectType, "DefaultTemplates"))
				{
					// The value name repeats the object type, e.g. OT0 inside
					// ...\OT0\DefaultTemplates, just as WriteDefaultTemplate does. Parsing happens
					// after the lock is released because it only uses the copied string.
					parseableTemplates = (key.GetValue("OT" + objectType) ?? "").ToString(); 
				}
			}

			var templates = ParseDefaultTemplates(parseableTemplates);

			return templates;
		}

		public List<ObjectTemplateSelectorItem> GetBlankTemplates(int objectType)
		{
			List<ObjectTemplateSelectorItem> outputView = new List<ObjectTemplateSelectorItem>();

			// The relative path is also used as the prefix of icon URLs. Invariant culture keeps
			// the folder name as plain digits.
			var url = Path.Combine("templates", objectType.ToString(CultureInfo.InvariantCulture));
			var templateFolder = Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath, url);
			// If the folder is missing, the result is an empty list.
			if (Directory.Exists(templateFolder))
			{
				// exclude files ".icon.png" and ".translation.txt"
				var files = Directory.GetFileSystemEntries(templateFolder);
				// Sidecar files are excluded. Any other entry becomes a blank template, including
				// subdirectories, because GetFileSystemEntries returns them too.
				var filteredFiles = files.Where(f => !f.EndsWith(".icon.png", StringComparison.InvariantCultureIgnoreCase))
					.Where(f => !f.EndsWith(".translation.txt", StringComparison.InvariantCultureIgnoreCase));

				foreach (var f in filteredFiles)
				{
					var template = new ObjectTemplateSelectorItem()
					{
						Type = ObjectTemplateSelectorItemType.BlankFile,
						FileName = System.IO.Path.GetFileName(f),
						FileExtension = Path.GetExtension(f),
						Title = TranslateTemplateName(f)
					};
					outputView.Add(template);

					// The icon is the template's path with its extension replaced, e.g.
					// report.docx gives report.icon.png. It is stored as a relative path under
					// templates\<objectType>.
					var iconfile = Path.ChangeExtension(f, ".icon.png");
					if (File.Exists(iconfile))
					{
						template.FileIcon = Path.ChangeExtension(Path.Combine(url, Path.GetFileName(f)), ".icon.png");
					}
				}
			}
			return outputView;
		}

		/// <summary>
		/// Returns the same physical folder that GetBlankTemplates scans, without checking that it
		/// exists.
		/// </summary>
		public static string GetTemplatePath(int objectType)
		{
			var url = Path.Combine("templates", objectType.ToString(CultureInfo.InvariantCulture));
			var templateFolder = Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath, url);
			return templateFolder;
		}

		/// <summary>
		/// With no sidecar or an empty one, the title is the bare file name. A single line starting
		/// with "@" is an I18n key. Otherwise "culture=title" lines are matched against the current
		/// UI culture's two-letter language code, and the bare file name is the fallback.
		/// </summary>
		private static string TranslateTemplateName(string filename)
		{
			// [filename of file].translation.txt:
			// One culture:   a single value that is resolved through I18n
			// Multiple cultures:   key value pairs; override mapping

			var translationFile = Path.ChangeExtension(filename, ".translation.txt");

			if (!File.Exists(translationFile))
			{
				return Path.GetFileNameWithoutExtension(filename);
			}

			var translations = File.ReadAllLines(translationFile, Encoding.UTF8);

			// Should not happen, but just in case
			if (translations.Length == 0)
			{
				return Path.GetFileNameWithoutExtension(filename);
			}

			if (translations.Length == 1
			    && translations[0].StartsWith("@"))
			{
				return I18n.GetString(translations[0].Substring(1));
			}

			// Each line is split at its first "=", because the key group cannot contain "=";
			// "en=A=B" maps "en" to "A=B". Lines without "=" are skipped. Keys are lowercased to
			// match the lowercased culture code. If a key appears twice, ToDictionary throws
			// ArgumentException.
			var re = new Regex("^([^=]*)=(.*)$");
			var matches = translations
					.Select(l => re.Match(l))
					.Where(m => m.Success)
					.ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(),
								  m => m.Groups[2].Value)
				;

			var culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();

			string translated;
			if (matches.TryGetValue(culture, out translated))
			{
				return translated;
			}
			return Path.GetFileNameWithoutExtension(filename);
		}

		/// <summary>
		/// Keeps the first six distinct serialized entries in input order; duplicates are detected
		/// by their serialized text. They are joined with "\r\n", which GetRecentTemplates splits
		/// apart again.
		/// </summary>
		public void WriteRecentTemplates(int objectType, IEnumerable<ObjectTemplateSelectorItem> templates)
		{
			lock (LogicContext.VaultUserRegistryLock)
			{
				using (var recentKey = OpenVaultUserKey("TemplateDialog", "OT" + objectType, "RecentTemplates"))
				{
					var recent = templates
						.Select(t => t.Serialize())
						.Distinct()
						.Take(6);

					// Note: the writing should be kept to the original formatting that other parts read with - otherwise things will break quite easily.
					var val = string.Join("\r\n", recent);

					recentKey.SetValue("Templates", val, RegistryValueKind.MultiString);
				}
			}
		}

		/// <summary>
		/// The read and the write happen under one lock: existing pairs are parsed, this class's
		/// entry is replaced or added, and every pair is written back. For example, stored "3:10"
		/// updated with class 5, template 12 is saved as the lines "3:10" and "5:12".
		/// </summary>
		public void WriteDefaultTemplate(int objectType, int classId, int templateId)
		{
			lock (LogicContext.VaultUserRegistryLock)
			{
				using (var recentKey = OpenVaultUserKey("TemplateDialog", "OT" + objectType, "RecentTemplates"))
				using (var defaultKey = OpenVaultUserKey("TemplateDialog", "OT" + objectType, "DefaultTemplates"))
				{
					// Get current source
					var unparsedTemplates = (defaultKey.GetValue("OT" + objectType) ?? "").ToString();
					var templates = ParseDefaultTemplates(unparsedTemplates);

					// Update value
					templates[classId] = templateId;

					// Save the data
					var val = string.Join("\r\n", templates.Select(kv => "" + kv.Key + ":" + kv.Value).ToArray());
					defaultKey.SetValue("OT" + objectType, val, RegistryValueKind.MultiString);

				}
			}
		}

		/// <summary>
		/// Lines that do not split into exactly two non-empty colon parts are skipped, and so are
		/// lines whose parts fail int.Parse. A later line for the same class overrides an earlier
		/// one. For example, "3:10\n:5\nx:2" yields {3:10}.
		/// </summary>
		private Dictionary<int, int> ParseDefaultTemplates(string value)
		{
			string[] strTemplates = value.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			var templates = new Dictionary<int, int>();
			foreach (var pair in strTemplates)
			{
				try
				{
					var parts = pair.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length != 2)
					{
						continue; // Only proper parts;
					}
					int classId = int.Parse(parts[0]);
					int defaultTemplateId = int.Parse(parts[1]);
					templates[classId] = defaultTemplateId;
				}
				catch (FormatException) 
				{ 
						// Incorrectly formatted registry data; ignored.
				}				
			}
			return templates;
		}

	}
}
