/*
 * Converts between a slash-separated folder path and a FolderDefs collection, in both directions,
 * and derives a view settings ID from a FolderDefs. The static constructor builds one parser tree
 * for all calls and fills the propertyTypes map that its DictionaryNode was given. ToFolderDefs
 * runs that tree over a normalized path, reads the "levels" list it fills, and adds one FolderDef
 * per parsed level in path order. ToPath does the reverse and writes one segment per definition.
 * ExtractViewParametersFromFolderPath scans the definitions from the right and stops at the first
 * view, traditional folder or search folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ParserTree;
using CyviRelAPI;
using MivaLia;

namespace PRIVITOR
{
    public static class FolderDefConverter
    {
        /// <summary>
        /// Kind of a parsed path level, stored under the "type" key by the parser; ToFolderDefs
        /// switches on it to pick the FolderDef setter.
        /// </summary>
        private enum FolderDefType
        {
            View,
            PropertyFolder,
            TraditionalFolder
        }

        /// <summary>
        /// Lower-case data type character mapped to its boxed MFDataType; the property folder
        /// branch of the grammar looks up a level's first character here and stores the match under
        /// "dataType".
        /// </summary>
        private static Dictionary<char, object> propertyTypes = new Dictionary<char, object>();

        private static Tree pathParser;

        static FolderDefConverter()
        {
            // The path must begin with '/' and may end there; otherwise each level is added to the
            // "levels" list as one dictionary that CombineNode builds from the "type", "id",
            // "dataType" and "value" entries. A property folder's "value" is a list of string
            // segments, not a single string.
            pathParser = new Tree(new IParserNode[] {
                new CharNode('/', new IParserNode[] {
                    new MatchNode(new IParserNode[] {
                        new Leaf(),
                        new CollectionNode<Dictionary<string, object>>("levels", "level",
                            new SequentialNode(true, new IParserNode[] {
                                new MatchNode(new IParserNode[] {
                                    // v[id]/ - view
                                    new CharNode('v', "type", FolderDefType.View, true, new IParserNode[] {
                                        new IntegerNode("id", new IParserNode[] {
                                            new SequentialNode(new IParserNode[] { new CharNode('/', new IParserNode[0]) })
                                        })
                                    }),
                                    // y[id]/ - traditional folder
                                    new CharNode('y', "type", FolderDefType.TraditionalFolder, true, new IParserNode[] {
                                        new IntegerNode("id", new IParserNode[] {
                                            new SequentialNode(new IParserNode[] { new CharNode('/', new IParserNode[0]) })
                                        })
                                    }),
                                    // [type][value] - property folder
                                    new DictionaryNode(propertyTypes, "dataType", true, new IParserNode[] {
                                        new ValueNode("type", FolderDefType.PropertyFolder,
                                            new FindNode('/', "valueSegment", true, new IParserNode[] {
                                                new StackNode<string>("value", "valueSegment", new IParserNode[] {
                                                    new CollectionNode<string>("value", "valueSegment",
                                                        new CharNode('/', new IParserNode[] {
                                                            new ValueNode("valueSegment", "/",
                                                                new StackNode<string>("value", "valueSegment", new IParserNode[] {
                                                                    new FindNode('/', "valueSegment", true, new IParserNode[0])
                                                                }))
                                                        }))
                                                })
                                            }))
                                    })
                                }),
                                new CombineNode("level", new List<string> { "type", "id", "dataType", "value" })
                            }))
                    })
                })
            });

            // Runs after the tree is built but before any Parse call, so the map is complete when
            // paths are parsed; keys are lower-cased, and if two data types share a character the
            // later enum value wins.
            foreach (MFDataType dataType in Enum.GetValues(typeof(MFDataType)))
            {
                char typeChar = DataTypeCharMapping.GetDataType(dataType);
                propertyTypes[Char.ToLower(typeChar)] = dataType;
            }
        }

        /// <summary>
        /// Converts the path to FolderDefs.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        /// <remarks>Currently supported folder definitions.
        ///   V[id]/   - View
        ///   Y[id]/   - Traditional folder
        ///   [type][value] - property folder definition</remarks>
        public static FolderDefs ToFolderDefs(string path)
        {
            FolderDefs result = new FolderDefsClass();

            //Add leading '/', strip duplicates
            while (path.StartsWith("/"))
                path = path.Substring(1);
            // Collapses any run of leading slashes into one, e.g. "//v5/" becomes "v5/" and then
            // "/v5/"; a path without a leading slash gets one.
            path = '/' + path;

            //If root, ie. /_tempsearch, just let it be "". It will list current view root
            if (path == "/_tempsearch")
            {
                // "/" parses to no levels, so a temporary search path gives an empty FolderDefs.
                path = "/";
            }

            //Add the existing levels - root to prepare for reference resolution
            Dictionary<string, object> variables = new Dictionary<string, object>();
            // The parser appends level dictionaries to this list, and the code after Parse casts
            // this same entry back, so it has to be present before parsing.
            variables["levels"] = new List<Dictionary<string, object>>();

            //Now parse

            string ret = pathParser.Parse(path, variables);
            // A non-empty return is input the grammar could not consume, so the path is rejected
            // with that remainder in the message.
            if (ret.Length > 0)
                throw new ArgumentException(string.Format("Bad path {0}. Unexpected {1}", path, ret));

            List<Dictionary<string, object>> pathLevels = (List<Dictionary<string, object>>)variables["levels"];
            //Ok, add the levels sequentially to foldersDefs
            foreach (Dictionary<string, object> level in pathLevels)
            {
                //Create folder def
                FolderDef folderDef = new FolderDefClass();
                FolderDefType folderType = (FolderDefType)level["type"];
                switch (folderType)
                {
                    case FolderDefType.View:
                        folderDef.SetView((int)level["id"]);
                        break;
                    case FolderDefType.TraditionalFolder:
                        folderDef.SetTraditionalFolder((int)level["id"]);
                        break;
                    case FolderDefType.PropertyFolder:
                    // Any type other than view or traditional folder falls through here and needs
                    // both "dataType" and "value" in the level.
                    default:
                        //Workaround: API doesn't support unicode strings. We have to do that manually for the time being.
                        MFDataType dataType = (MFDataType)level["dataType"];
                        List<string> valueSegments = (List<string>)level["value"];
                        // The segments are joined in order and URI-decoded only after joining,
                        // then converted to a typed value of the level's data type.
                        StringBuilder builder = new StringBuilder(valueSegments.Count);
                        foreach (string v in valueSegments)
                        {
                            builder.Append(v);
                        }
                        string value = builder.ToString();
                        value = TypedValueConverter.DecodeURIPart(value);
                        folderDef.SetPropertyFolder(TypedValueConverter.ToValue(value, dataType));
                        break;
                }
                // Each level adds a folderDef of its own.
                result.Add(-1, folderDef);
            }

            return result;
        }

        /// <summary>
        /// Converts the FolderDefs to path string representation.
        /// </summary>
        /// <param name="defs">The FolderDefs object.</param>
        /// <returns>The string presentation of foldedefs (ie. /Vid//Yid/[type]valuelist).</returns>
        public static string ToPath(FolderDefs defs)
        {
            // Each definition adds exactly one segment, so the count is known in advance.
            List<string> segments = new List<string>(defs.Count);
            foreach (FolderDef def in defs)
            {
                switch (def.FolderDefType)
                {
                    case MFFolderDefType.MFFolderDefTypeViewFolder:
                        // Prefixing a char to a string concatenates, so view 12 becomes "V12".
                        segments.Add('V' + def.View.ToString());
                        break;
                    case MFFolderDefType.MFFolderDefTypeTraditionalFolder:
                        segments.Add('Y' + def.TraditionalFolder.ToString());
                        break;
                    case MFFolderDefType.MFFolderDefTypePropertyFolder:
                        try
                        {
                            string propertyFolder = TypedValueConverter.ToString(def.PropertyFolder);
                            propertyFolder = TypedValueConverter.EncodeURIPart(propertyFolder);
                            // The data type character is added before the encoded value; a
                            // KeyNotFoundException from the mapping or the conversion is rethrown
                            // as NotImplementedException naming the data type.
                            segments.Add(DataTypeCharMapping.GetDataType(def.PropertyFolder.DataType) + propertyFolder);
                        }
                        catch (KeyNotFoundException e)
                        {
                            throw new NotImplementedException("Data type: " + def.PropertyFolder.DataType.ToString(), e);
                        }
                        break;
                    default:
                        // Any other folder definition type, such as a search folder, cannot be
                        // written as a path and throws.
                        throw new NotImplementedException(def.FolderDefType.ToString());
                }
            }

            // Segments are joined without a leading or trailing slash, e.g. view 5 followed by
            // traditional folder 3 gives "V5/Y3".
            return String.Join("/", segments.ToArray());
        }

        /// <summary>
        /// Extracts the view parameters from FolderDefs object, especially from the last folder definitions.
        /// </summary>
        /// <param name="context">The logical context object.</param>
        /// <param name="folderDefs">The folder defs.</param>
        /// <param name="viewSettingsID">The view settings ID.</param>
        /// <param name="viewLevelExpression">The view level expression.</param>
        /// <param name="levelDefinition">The level definition.</param>
        public static void ExtractViewParametersFromFolderPath(LogicContext context, FolderDefs folderDefs, out string viewSettingsID, out ExpressionEx viewLevelExpression, out string levelDefinition)
        {
            // These defaults stay when no view is found; an empty ID is replaced by "_vaultroot"
            // at the end.
            viewSettingsID = "";
            viewLevelExpression = null;
            levelDefinition = string.Empty;
            PropertyDefs propertyDefs = context.Vault.PropertyDefOperations.GetPropertyDefs();
            ObjTypes objectTypes = new ObjTypesClass();
            
            //Here we take the right-most folder definition that is a View. If it has levels, we take the levels as well
            //Traditional folders and non-existent root show all views
            for (int fCount = folderDefs.Count; fCount > 0; fCount--)
            {
                if (folderDefs[fCount].FolderDefType == MFFolderDefType.MFFolderDefTypeViewFolder)
                {
                    viewSettingsID = "V" + folderDefs[fCount].View.ToString();

                    View currentView = context.Vault.ViewOperations.GetView(folderDefs[fCount].View);

                    if (currentView.Levels != null)
                    {
                        // One plus the number of definitions after the view, i.e. the view level
                        // being shown: with four definitions and the view at position 2,
                        // levelIndex is 3; with the view last, it is 1.
                        int levelIndex = folderDefs.Count - fCount + 1;
                        if (levelIndex < 1)
                            throw new IndexOutOfRangeException();

                        // A levelIndex beyond the view's levels means the path goes deeper than
                        // the view defines, and the ID just gets "D".
                        if (levelIndex <= currentView.Levels.Count)
                        {
                            viewLevelExpression = currentView.Levels[levelIndex];

                            // The names used in the level text come from value lists for a
                            // property value expression and from object types for an object type
                            // expression; otherwise the empty ObjTypesClass is used.
                            if (viewLevelExpression.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue)
                            {
                                objectTypes = context.Vault.ValueListOperations.GetValueLists();
                            }
                            else if (viewLevelExpression.Expression.Type ==MFExpressionType.MFExpressionTypeObjectType)
                            {
                                objectTypes = context.Vault.ObjectTypeOperations.GetObjectTypes();
                            }

                            levelDefinition = viewLevelExpression.Expression.GetExpressionAsText(propertyDefs, objectTypes);

                            // A level that shows neither NULL folder contents nor matching objects
                            // leaves the loop with the plain "V<id>" ID; otherwise "D" is added,
                            // e.g. view 12 at the end with matching objects shown gives "V12D".
                            if (!currentView.Levels[levelIndex].ShowNULLFolderContentsOnThisLevel && !currentView.Levels[levelIndex].ShowMatchingObjectsOnThisLevel)
                            {
                                //This view level in the current does not need a _defnodisp version
                                break;
                            }

                            viewSettingsID += "D";

                        }
                        else
                        {
                            viewSettingsID += "D";
                        }
                    }
                    else
                    {
                        // A view with no levels also gets the "D" ID.
                        viewSettingsID += "D";
                    }
                    // Ends the scan after the right-most view, whichever branch set the ID.
                    break;
                }
                else if (folderDefs[fCount].FolderDefType == MFFolderDefType.MFFolderDefTypeTraditionalFolder)
                {
                    viewSettingsID = "_tradfolder";
                    break;
                }
                else if (folderDefs[fCount].FolderDefType == MFFolderDefType.MFFolderDefTypeSearchFolder)
                {
                    viewSettingsID = "_searchfolder";
                    break;
                }
                else
                {
                    //No action needed for other types (propery folders)                 
                }
            }
            // Reached for empty FolderDefs or one that holds only property folders.
            if (viewSettingsID.Length == 0)
                viewSettingsID = "_vaultroot";

        }
    }
}
