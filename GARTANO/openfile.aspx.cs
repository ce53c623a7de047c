using CyviRelAPI;
using PRIVITOR.RestFilters;
using PRIVITOR.Utils;
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.UI;
using PRIVITOR;
using Utils = PRIVITOR.Utils;

namespace GARTANO {
	/// <summary>
	/// Nimisavmulle lisatty Content-Length HTTP headeri, jotta Download Manager pystyy nayttamaan ajanarvioinnin.
	/// </summary>
	public class openfile : Page {
		private MivaLia.LogicContext LogicContext {
			get { return MivaLia.LogicContext.Acquire(Context); }
		}

		public openfile() {
			this.Load += new EventHandler(Page_Load);
			this.Init += new EventHandler(Page_Init);
		}

		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent() {
		}

		private void Page_Init(object sender, EventArgs e) {
			InitializeComponent();
		}

		private void Page_Load(object sender, EventArgs e) {
			Response.Expires = -200000;

			if(!LogicContext.IsLoggedOnToVault) {
				AutoLoginFilter.TryPerformAutoLogin( MethodSecurity.Vault, LogicContext );
			}

			// Support "Automatic" from Web Server Windows Authentication
			string allowwindowslogin = Request["allowwindowslogin"];
			if(allowwindowslogin != "false" && !LogicContext.IsLoggedOnToVault) {
				if(LogicContext.Settings.SystemLevel.WindowsSSO == "UseAutomatically") {
					string currenturl = Utils.Helper.GetRedirectableParamsForURL( Request, false );
					Response.Redirect( "WindowsLogin.aspx?openfile=true&" + currenturl );
				}
			}

			Vault vault = Utils.Helper.GetVault(LogicContext, Request, Response, true);
			try {
				FileVer fileVer = null;
				ObjID objId = null;
				ObjVer objVer = null;
				// Read the values from the request.
				//     If the client has defined all the IDs, use those.
				if(!string.IsNullOrEmpty(Request.QueryString["fileid"]) && !string.IsNullOrEmpty(Request.QueryString["filever"])) {
					fileVer = new FileVer();
					fileVer.ID = int.Parse(Request.QueryString["fileid"]);
					fileVer.Version = int.Parse(Request.QueryString["filever"]);
					// If the client has defined all, don't ask.
					if(!string.IsNullOrEmpty(Request.QueryString["objtype"]) && !string.IsNullOrEmpty(Request.QueryString["docid"])) {
						objId = new ObjID();
						objId.SetIDs(int.Parse(Request.QueryString["objtype"]), int.Parse(Request.QueryString["docid"]));
					} else {
						objId = vault.ObjectFileOperations.GetObjIDOfFile(fileVer.ID);
					}
					objVer = new ObjVer();
					if(!string.IsNullOrEmpty(Request.QueryString["docver"])) {
						objVer.SetObjIDAndVersion(objId, int.Parse(Request.QueryString["docver"]));
					} else {
						objVer.SetObjIDAndVersion(objId, -1);
					}
				}

					// Fetch the document ID from the GET parameters. Do not assume the fileid (=docid) to be equal to the current object.
				if(null == objId) {
					if(!string.IsNullOrEmpty(Request.QueryString["fileid"])) {
						try {
							string fileId = Request.QueryString["fileid"];
							objId = vault.ObjectFileOperations.GetObjIDOfFile(int.Parse(fileId));
						} catch(COMException ex) {
							WebAccessException.ThrowFromCOMException(ex);
						}
					} else {
						// Parse the object from the request.
						objId = Helper.ParseObjIDFromRequest(Request);
					}
					if(null == objId)
						throw new ArgumentException("Insufficient arguments. Cannot resolve correct object");
				}

				if(null == fileVer) {
					// Determine which version to open.
					if(!string.IsNullOrEmpty(Request.QueryString["docver"])) {
						objVer = new ObjVer();
						objVer.SetObjIDAndVersion(objId, int.Parse(Request.QueryString["docver"]));
					} else {
						objVer = new ObjVer();
						objVer.SetObjIDAndVersion(objId, -1);
					}
				}

				// Get the object info
				bool isLatestVersion = objVer.Version == -1;
				ObjectVersion objVersion = vault.ObjectOperations.GetObjectInfo(objVer, isLatestVersion, false);

				// Find a single file by ID or fail if is a multi-file object.
				ObjectFile file = null;
				if(!string.IsNullOrEmpty(Request.QueryString["fileid"])) {
					int fileId = int.Parse(Request.QueryString["fileid"]);
					foreach(ObjectFile oFile in objVersion.Files) {
						if(oFile.FileVer.ID == fileId) {
							file = oFile;
						}
					}
				} else {
					if(objVersion.SingleFile) {
						file = objVersion.Files[1];
					} else {
						throw new ArgumentException("MFD requires file id specified");
					}
				}

				// Check if the file exists
				if(null == file) {
					throw new FileNotFoundException("File not found.");
				}
				fileVer = file.FileVer;

				// Calculate the fileName.
				string fileName = file.Title + "." + file.Extension;

				// If the info is a single object, the title and extension case is different.
				if(objVersion.SingleFile) {
					fileName = objVersion.Title + "." + file.Extension;
				}

				// Calculate the fileSize.
				long fileSize = 0L;
				try {
					fileSize = vault.ObjectFileOperations.GetFileSize(fileVer);
				} catch {
					// This is because we are not getting the latest fileversion for latest version of file.
					try {
						fileVer = vault.ObjectFileOperations.GetLatestFileVersion(fileVer.ID, false);
						fileSize = vault.ObjectFileOperations.GetFileSize(fileVer);
					} catch {
						fileSize = 0L;
					}
				}

				bool showopendialog = true;
				if(Request.QueryString["showopendialog"] == "0") {
					showopendialog = false;
				}

				fileName = Utils.Helper.EncodeDocumentFileName(fileName);
				fileName = fileName.Replace(";", "_");
				if(showopendialog) {
					Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");
				} else {
					Response.AppendHeader("Content-Disposition", "inline; filename=\"" + fileName + "\"");
				}
				Response.ContentType = "application/octet-stream";

				// Let the client know the file size.
				Response.AppendHeader("Content-Length", fileSize.ToString());

				// Create a download session
				FileDownloadSession sess = null;
				int downloadId = 0;
				try {
					if(fileSize > 0L) {
						sess = vault.ObjectFileOperations.DownloadFileInBlocks_Begin(fileVer.ID, fileVer.Version);
						fileSize = sess.FileSize;
						downloadId = sess.DownloadID;
					}
				} catch(COMException ex) {
					WebAccessException.ThrowFromCOMException(ex);
				}
				// Fetch the bytes.
				int blocksize = 960 * 1024; // 960 KB = 983 040
				byte[] fileContent = null;
				long completed = 0L;
				long offset = 0L;
				while(fileSize > completed && downloadId != 0) {
					fileContent = (byte[])vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(downloadId, blocksize, offset);
					offset += Information.UBound(fileContent, 1) + 1;
					completed += Information.UBound(fileContent, 1) + 1;
					Response.BinaryWrite(fileContent);
					Response.Flush();
				}

				Response.End();
			} finally {
				if(vault != LogicContext.Vault) {
					vault.LogOutSilent();
				}
			}
		}
	}
}
