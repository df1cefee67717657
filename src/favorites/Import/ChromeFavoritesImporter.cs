/*
 * Imports Chrome's JSON bookmarks file into the favorites folder tree as web favorites. Import
 * checks that the file exists, reads it and passes the text to GetAllRoots, which creates one
 * folder for each entry under "roots". ParseItems then rebuilds the nested folders and URL entries
 * recursively. Any exception is logged and turned into a false result.
 */
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.util.trace;
using System.Web.Script.Serialization;
using System.Collections;
using System.IO;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Import
{
    class ChromeFavoritesImporter : IFavoritesImporter
    {
        private readonly string _path;

        internal ChromeFavoritesImporter(string path)
        {
            // The full file path is fixed at construction by joining the given directory with the
            // file name "Bookmarks".
            _path = Path.Combine(path, FileName);
        }

        /// <summary>
        /// Returns false when the file is missing or anything throws. It returns true once parsing
        /// finishes, even if the file had no "roots" key and nothing was added.
        /// </summary>
        public async Task<bool> Import(Folder parent)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    Log.Verbose("Chrome favorites file not found.");
                    return false;
                }

                var jsonData = File.ReadAllText(_path);
                GetAllRoots(jsonData, parent);
                return true;
            }
            catch (Exception e)
            {
                Log.LogException(e, "ChromeFavImport");
            }

            return false;
        }

        private static void GetAllRoots(string jsondata, Folder parent)
        {
            using (new Footprint())
            {
                // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and
                // arrays into ArrayList, which is why the casts below use those types.
                var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(jsondata);
                if (!json.ContainsKey(RootsKey))
                {
                    return;
                }

                Dictionary<string, object> items = json[RootsKey] as Dictionary<string, object>;
                if (items == null)
                {
                    return;
                }

                foreach (var item in items)
                {
                    Dictionary<string, object> rootItm = item.Value as Dictionary<string, object>;
                    if (rootItm == null)
                    {
                        return;
                    }

                    // A root without a "name" key throws KeyNotFoundException, which Import
                    // catches.
                    var folderName = rootItm[NameKey].ToString();
                    parent.IsWebFavorite = true;
                    var folderItem = ImportUtil.CreateWebFavoriteFolder(folderName, parent) as Folder;
                    // The folder is added before its children are inspected. It is removed again
                    // when its "children" value is empty or not an array. A root with no
                    // "children" key at all stays as an empty folder.
                    parent.Items.Add(folderItem);
                    //Parse favorites one level down. The immediate childrens are always folders inside a root folder(In Chrome's schema)
                    foreach (var data in rootItm)
                    {
                        if (data.Key.Equals(ChildrenKey))
                        {
                            // The null-conditional cast yields null for a non-array value, and
                            // null compared with 0 is false, so that case takes the removal path.
                            if ((data.Value as ArrayList)?.Count > 0)
                            {
                                var folderData = data.Value as ArrayList;
                                ParseItems(folderData, folderItem); //start processing with rootfolder
                                break;
                            }
                            parent.Items.Remove(folderItem);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Entries whose type is "folder" become subfolders filled by recursion, and entries whose
        /// type is "url" become items. Any other type and any non-object entry is ignored. Nested
        /// folders are kept even when empty.
        /// </summary>
        private static void ParseItems(ArrayList data, Folder parent)
        {
            foreach (var item in data)
            {
                if (item is Dictionary<string, object> itemObj)
                {
                    var jsonObjName = itemObj[NameKey].ToString();
                    var jsonObjType = itemObj[TypeKey].ToString();
                    if (jsonObjType.Equals(FolderKey))
                    {
                        var childerenData = itemObj[ChildrenKey] as ArrayList;
                        var folderItem = ImportUtil.CreateWebFavoriteFolder(jsonObjName, parent) as Folder;
                        parent.Items.Add(folderItem);
                        ParseItems(childerenData, folderItem); // recursion of the function until url type is found
                    }
                    else if (jsonObjType.Equals(UrlIndicator))
                    {
                        // "url" serves both as the type value and as the key that holds the
                        // address.
                        var url = itemObj[UrlIndicator].ToString();
                        var webItem = ImportUtil.CreateWebFavoriteFolderItem(jsonObjName, url, parent);
                        parent.Items.Add(webItem);
                    }
                }
            }
        }

        private const string RootsKey = "roots";
        private const string ChildrenKey = "children";
        private const string TypeKey = "type";
        private const string FolderKey = "folder";
        private const string UrlIndicator = "url";
        private const string NameKey = "name";
        private const string FileName = "Bookmarks";
    }
}
