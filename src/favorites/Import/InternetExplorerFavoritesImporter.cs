using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Import
{
    /// <summary>
    ///     Imports web favorites from Internet Explorer
    /// </summary>
    internal class InternetExplorerFavoritesImporter : IFavoritesImporter
    {
        private readonly string _path;

        internal InternetExplorerFavoritesImporter(string path)
        {
            _path = path;
        }

        /// <summary>
        ///     Imports the IE favorites into the provided parent folder
        /// </summary>
        /// <param name="parent">The target folder the import process will create new favorites in.</param>
        /// <returns>true for success, false for failure</returns>
        public Task<bool> Import(Folder parent)
        {
            // Any IO or parse exception is logged and reported as false. Items attached before the
            // failure remain in parent.
            try
            {
                AttachAllItems(_path, parent);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "IeFavImport");
            }

            return Task.FromResult(false);
        }

        /// <summary>
        ///     Tries to read all the .url files and sub folders in the provided path
        /// </summary>
        /// <param name="path">Path to search</param>
        /// <param name="parent">Where to attach any new favorites or folders</param>
        private static void AttachAllItems(string path, Folder parent)
        {
            using (new Footprint())
            {
                string[] favorites = Directory.GetFiles(path, "*.url");
                string[] folders = Directory.GetDirectories(path);
                // The target folder itself is flagged as a web favorite, including the root folder
                // passed to Import.
                parent.IsWebFavorite = true;

                if (favorites.Any())
                {
                    ProcessFavorites(favorites, parent);
                }

                if (folders.Any())
                {
                    // All subfolders are created first. The loop below then finds each one again
                    // among parent.Items and maps it back to its directory by name.
                    ProcessFolders(folders, parent);
                    // recursive
                    foreach (IFavoriteBaseItem baseItem in from p in parent.Items where p.IsFolder select p)
                    {
                        Folder newFolder = baseItem as Folder;
                        // Folder names are taken from directory names, so combining one with the
                        // current path rebuilds the directory to descend into.
                        string newPath = Path.Combine(path, baseItem.Name);
                        AttachAllItems(newPath, newFolder);
                    }
                }
            }
        }

        /// <summary>
        ///     Create folder items based on the paths
        /// </summary>
        /// <param name="paths">A list of paths</param>
        /// <param name="parent">The target folder to create the new item(s) in</param>
        private static void ProcessFavorites(string[] paths, Folder parent)
        {
            foreach (string path in paths)
            {
                // The file name without its extension becomes the display name, so "News.url"
                // gives "News".
                string fileName = Path.GetFileNameWithoutExtension(path);
                // A file without a URL= line still yields a favorite, with an empty url.
                string url = ParseUrl(path);
                IFolderItem item = ImportUtil.CreateWebFavoriteFolderItem(fileName, url, parent);
                parent.Items.Add(item);
            }
        }

        /// <summary>
        ///     Create folders based on the paths
        /// </summary>
        /// <param name="paths">A list of paths</param>
        /// <param name="parent">The target folder to create the new item(s) in</param>
        private static void ProcessFolders(string[] paths, Folder parent)
        {
            foreach (string path in paths)
            {
                IFolder folder = ImportUtil.CreateWebFavoriteFolder(new DirectoryInfo(path).Name, parent);
                parent.Items.Add(folder);
            }
        }

        /// <summary>
        ///     Parses the url from a .url file
        /// </summary>
        /// <param name="path">The path to parse</param>
        /// <returns>The url, or an empty string if nothing is found</returns>
        private static string ParseUrl(string path)
        {
            string url = string.Empty;
            using (StreamReader reader = new StreamReader(path))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only the first line starting with URL= counts, matched case-insensitively.
                    // Any later URL= lines are ignored.
                    if (line.StartsWith("URL=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // For example, "URL=about:blank" gives "about:blank". A bare "URL=" leaves
                        // url empty but still ends the search.
                        if (line.Length > 4)
                        {
                            url = line.Substring(4);
                        }

                        break;
                    }
                }
            }

            return url;
        }
    }
}
