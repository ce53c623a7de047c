/*
 * Handles an upload frame request in which the type parameter chooses one of three uploads:
 * storing loose files, adding files to an object version, or replacing one file in it. On a GET
 * request it only checks the type. On a POST it passes the request context through
 * RestHandlerFactory to a REST path and exposes the result through public properties. A store
 * upload fills FileUpload. An add or replace HTML-encodes the returned version's title and file
 * names and serializes it to JSON, along with any duplicate file IDs from an add, and a failed
 * call shows a localized error and hides the file input instead.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Structs;
using PRIVITOR;
using Newtonsoft.Json;

namespace GARTANO
{
    public class UploadFrame : Page
    {
        protected HtmlHead Head1;
        protected HtmlGenericControl errorText;
        protected HtmlInputFile file;

        /// <summary>
        /// The type of upload
        /// </summary>
        private enum UploadType
        {
            Store,
            Add,
            Replace
        }

        /// <summary>
        /// Gets the files being uploaded
        /// </summary>
        public UploadInfo[] FileUpload { get; protected set; }

        /// <summary>
        /// Gets the serialized version of the object
        /// </summary>
        public string SerializedObjectVersion { get; protected set; }

        /// <summary>
        /// Gets the upload type
        /// </summary>
        public string UploadTypeParameter { get; protected set; }

        /// <summary>
        /// Gets the index of the upload frame
        /// </summary>
        public int Index { get; protected set; }
		
		/// <summary>
		/// Specifies whether only one file was specified to multi file upload control
		/// </summary>
		public bool IsSingleFile{ get; set; }

        /// <summary>
        /// JSON array of file IDs that an add upload reported as failed duplicates; stays null for
        /// store and replace uploads and for failed adds.
        /// </summary>
        public string SerializedduplicateFiles { get; set; }

        /// <summary>
        /// Handles the Load event of the Page control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            UploadTypeParameter = Request["type"];
			// Convert.ToBoolean yields false when the parameter is absent, but throws
			// FormatException for text that is not a boolean word.
			IsSingleFile = Convert.ToBoolean(Request["isSingleFile"]);
            // A missing or empty type defaults to a store upload.
            if (string.IsNullOrEmpty(UploadTypeParameter))
            {
                UploadTypeParameter = "store";
            }

            // Lower-casing makes the match case-insensitive, so "Replace" and "REPLACE" both
            // select a replace upload.
            UploadTypeParameter = UploadTypeParameter.ToLower();

            UploadType uploadType;
            switch (UploadTypeParameter)
            {
                case "store":
                    uploadType = UploadType.Store;
                    break;
                case "add":
                    uploadType = UploadType.Add;
                    break;
                case "replace":
                    uploadType = UploadType.Replace;
                    break;
                // Any other type value aborts the request before anything is read or uploaded.
                default:
                    throw new ArgumentException("Bad upload type argument");
            }

            // Only POST requests upload anything; other methods leave every result property at its
            // default.
            if (Request.HttpMethod.ToUpper() == "POST")
            {
                var factory = new RestHandlerFactory();

                if (uploadType == UploadType.Store)
                {
                    // The store service may answer with one UploadInfo or an array; ValueType
                    // tells which, and a single result is wrapped in a one-element array so
                    // FileUpload is an array in both cases.
                    var result = (Union) factory.GetObject("/filesws", "POST", this.Context, SerializedType.Xml);
                    Type t = result.ValueType;

                    if (t.IsArray)
                    {
                        FileUpload = (UploadInfo[]) result.Value;
                    }
                    else
                    {
                        FileUpload = new UploadInfo[1];
                        FileUpload[0] = (UploadInfo) result.Value;
                    }
                }
                else
                {
                    // All three values are required; GetQueryString throws if any is missing or
                    // empty, before any REST call is made.
                    string objectType = GetQueryString("objectType");
                    string objectId = GetQueryString("objectID");
                    string objectVersion = GetQueryString("objectVersion");

                    string url;
                    string method;
                    // Example: objectType 0, objectID 12 and objectVersion 3 give POST
                    // /objects/0/12/3/files for an add; a replace with fileID 7 gives PUT
                    // /objects/0/12/3/files/7.
                    if (uploadType == UploadType.Add)
                    {
                        url = string.Format("/objects/{0}/{1}/{2}/files", objectType, objectId, objectVersion);
                        method = "POST";
                    }
                    else
                    {
                        // fileID is read here, outside the try block, so a missing fileID on a
                        // replace throws instead of showing the error text.
                        string fileId = GetQueryString("fileID");
                        url = string.Format("/objects/{0}/{1}/{2}/files/{3}", objectType, objectId, objectVersion, fileId);
                        method = "PUT";
                    }

                    ObjectVersion objectVersionResult = null;
                    List<string> duplicateFileId = null;
                    try
                    {
                        if (uploadType == UploadType.Add)
                        {
                            url = string.Format("/objects/{0}/{1}/{2}/files", objectType, objectId, objectVersion);
                            method = "POST";
                            duplicateFileId = new List<string>();
                            // An add returns an ExtendedObjectVersion, which also lists files
                            // rejected as duplicates; those IDs are copied into duplicateFileId.
                            var extendedObjectVersionResult = (ExtendedObjectVersion)factory.GetObject(url, method, this.Context, SerializedType.Xml);
                            duplicateFileId = extendedObjectVersionResult.DuplicateFilesUploadFailed.ToList();
                            objectVersionResult = extendedObjectVersionResult;
                        }
                        else
                        {
                            var fileId = GetQueryString("fileID");
                            url = string.Format("/objects/{0}/{1}/{2}/files/{3}", objectType, objectId, objectVersion, fileId);
                            method = "PUT";
                            objectVersionResult = (ObjectVersion)factory.GetObject(url, method, this.Context, SerializedType.Xml);
                        }
                    }
                    catch (Exception)
                    {
                        //upload failure
                        errorText.InnerText = HttpUtility.HtmlDecode(I18n.GetString("Alerts.OperationFailed"));
                        // After any failure from the REST call, objectVersionResult stays null, so
                        // the block below is skipped and both serialized properties remain null.
                        file.Visible = false;
                    }

                    if (null != objectVersionResult)
                    {
                        // Title and file names are HTML-encoded before serialization, so the JSON
                        // carries already-encoded text.
                        objectVersionResult.Title = HttpUtility.HtmlEncode(objectVersionResult.Title);

                        foreach (var objectFile in objectVersionResult.Files)
                        {
                            objectFile.Name = HttpUtility.HtmlEncode(objectFile.Name);
                        }

                        // Serialize
                        var writer = new StringWriter();
                        var jsonSerializer = RestHandlerFactory.GetJsonSerializer();
                        var jsonWriter = new JsonTextWriter(writer);
                        // Output is indented unless the Minified app setting is true; a missing
                        // setting counts as false.
                        if (!Convert.ToBoolean(ConfigurationManager.AppSettings["Minified"]))
                        {
                            jsonWriter.Formatting = Formatting.Indented;
                        }
                        jsonSerializer.Serialize(jsonWriter, objectVersionResult);
                        SerializedObjectVersion = writer.ToString();

                        // Non-null only for an add; the duplicate list gets its own writer, so the
                        // Indented setting applied above does not carry over to it.
                        if (duplicateFileId != null)
                        {
                            writer = new StringWriter();
                            jsonWriter = new JsonTextWriter(writer);
                            jsonSerializer.Serialize(jsonWriter, duplicateFileId);
                            SerializedduplicateFiles = writer.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the query string.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The queryString parameter.</returns>
        protected string GetQueryString(string key)
        {
            // Request[key] looks in the query string, form, cookies and server variables, so the
            // value may also come from a posted form field.
            var str = Request[key];
            // An empty value counts as missing, and the exception message names the key.
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentException(string.Format("The parameter '{0}' must be set.", key));
            }
            return str;
        }
    }
}
