/*
 * Serves a script calling MFNamespace('GARTANO.Icons', {...}) that maps icon names to paths
 * resolved by Icons. The output holds an Extensions object from Icons.GetIcons, then one object
 * per category in the static icons table. ProcessRequest builds the text with a StringBuilder and
 * an IconWriter and stores it in the static mJSON through the JSON property. Later requests in the
 * process reuse that text without rebuilding it.
 */
using GARTANO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace NORRARIA.js
{
    public class IconsJs : System.Web.IHttpHandler
    {
        /// <summary>
        /// Maps a category name to its icon names. Each key is both the object name in the output
        /// and the folder passed as BasePath when resolving a path.
        /// </summary>
        public static Dictionary<string, List<string>> icons = new Dictionary<string, List<string>>();

        static IconsJs()
        {
            icons["Listing"] = new List<string>
            {
                "VaultMounting", "CommonViewFolder", "UserViewFolder",
                "CommonOverlappingViewFolder", "UserOverlappingViewFolder",
                "PropertyFolder", "TraditionalFolder", "MultiFileDocument",
                "DocumentCollection", "Default",
                "IconDoneAssignment", "IconUndoneAssignment",
                "IconDoneAssignment48", "IconUndoneAssignment48",
                "RelationshipsFrom", "RelationshipsTo", "RelationshipsFromAndTo",
                "CommonViewFolder48", "UserViewFolder48",
                "CommonOverlappingViewFolder48", "UserOverlappingViewFolder48",
                "PropertyFolder48", "TraditionalFolder48", "IconFavoritesView48",
                "MultiFileDocument48", "DocumentCollection48", "WorkflowStates",
                "IconFavoritesView", 
                "ArrowDown", "ArrowUp", "ArrowDownWhite", "ArrowUpWhite"
            };

            icons["Overlays"] = new List<string>
            {
                "CheckedOutCurrent", "CheckedOutOther", "PreviousVersion", "Pending",
                "CheckedOutCurrentGIF", "CheckedOutOtherGIF", "PreviousVersionGIF", "PendingGIF",
                "CheckedOutCurrent48c32", "CheckedOutOther48c32", "PreviousVersion48c32", "Pending48c32"
            };

            icons["Commands"] = new List<string>
            {
                "Assignments", "CheckIn", "CheckOut", "History", "Properties", "Delete", "Refresh",
                "UndoCheckOut", "AddValue", "SetFilter", "AddRemove", "RemoveProperty",
                "Checked", "MakeCopy", "LogOut"
            };

            icons["Expand_Collapse"] = new List<string>
            {
                "FilesandRelatedObjectsCollapsed", "FilesandRelatedObjectsExpanded",
                "FilesOnlyCollapsed", "FilesOnlyExpanded",
                "RelatedObjectsCollapsed", "RelatedObjectsExpanded",
                "IconFilesAndRelatedObjectsCollapsed", "IconFilesAndRelatedObjectsExpanded",
                "IconOnlyRelatedObjectsCollapsed", "IconOnlyRelatedObjectsExpanded", "Throbber"
            };

            icons["CommandsNew"] = new List<string>
            {
                "mf_add", "mf_advanced", "mf_assigned_to_me", "mf_comments", "mf_document_default",
                "mf_favorites", "mf_open", "mf_properties", "mf_recent_by_me", "mf_relationship", 
                "mf_remove", "mf_search", "mf_vault", "mf_workflow",
                // Widgets
                "mf_assigned_to_me_wp", "mf_favorites_wp", "mf_recent_by_me_wp", "mf_search_wp",
                // Properties
                "mf_complete", "mf_files", "mf_member", "mf_subobjects"
            };
        }

        /// <summary>
        /// Static, so the cached script is shared by every handler instance even though IsReusable
        /// is false.
        /// </summary>
        private static string mJSON = "";
        public string JSON
        {
            get { var res = ""; lock (mJSON) { res = mJSON; } return res; }
            set { lock (mJSON) { mJSON = value; } }
        }

        private class IconWriter
        {
            private StringBuilder builder;
            private string indent;

            /// <summary>
            /// indentCount spaces start each icon line; ProcessRequest passes 8, which nests the
            /// entries two levels inside the call.
            /// </summary>
            public IconWriter(StringBuilder builder, int indentCount)
            {
                this.builder = builder;
                this.indent = new string(' ', indentCount);
                BasePath = "";
            }

            public void WriteIcon(string name)
            {
                WriteIcon(name, false);
            }

            public void WriteIcon(string name, bool last)
            {
                // Writes name: 'path', where the path comes from Icons.GetIconPath on BasePath
                // combined with the name. For example, BasePath Overlays and name Pending resolve
                // Overlays\Pending on Windows, and an empty BasePath leaves the name unchanged.
                builder.Append(indent).Append(name).Append(": '")
                    .Append(Icons.GetIconPath(Path.Combine(BasePath, name))).Append("'");
                // Leaving out the comma after the last entry keeps the object literal free of a
                // trailing comma.
                if (!last) builder.Append(",");
                builder.AppendLine();
            }

            public string BasePath
            {
                get;
                set;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            var res = this.JSON;
            // Builds only while no cached text has been stored, so concurrent first requests can
            // each build and store it.
            if (res == "")
            {
                var sb = new StringBuilder();
                IconWriter w = new IconWriter(sb, 8);


                sb.AppendLine("MFNamespace('GARTANO.Icons', {");
                sb.AppendLine("    Extensions: {");
                // comma is true only before the first pair, so each later pair is preceded by a
                // comma and a line break; keys a and b give 'a': ..., then 'b': ... on the next
                // line.
                bool comma = true;
                foreach (var icon in Icons.GetIcons(context, "Extensions"))
                {
                    if (!comma) sb.AppendLine(",");
                    sb.Append(string.Format("        '{0}': '{1}'", icon.Key, icon.Value));
                    comma = false;
                }
                // Ends the last pair's line, or leaves an empty line when no extensions came back.
                sb.AppendLine();
                sb.AppendLine("    }");

                foreach (var cat in icons)
                {
                    // Every category is prefixed with a comma because the Extensions object always
                    // comes before it, even when it is empty.
                    sb.Append(",    ");
                    sb.Append(cat.Key);
                    sb.AppendLine(": {");
                    w.BasePath = cat.Key;
                    for (int i = 0; i < cat.Value.Count; ++i)
                        w.WriteIcon(cat.Value[i], i + 1 == cat.Value.Count);
                    sb.AppendLine("    }");
                }
                sb.AppendLine("});");

                // The cached text is built from this first request's context, and later requests
                // get it unchanged.
                this.JSON = sb.ToString();
                res = sb.ToString();
            }

            context.Response.ContentType = "text/plain";
            context.Response.Write(res);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
