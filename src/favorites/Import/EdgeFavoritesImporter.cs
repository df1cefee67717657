using System.Runtime.CompilerServices;

using com.sap.nw.nwbc.util.trace;
using System;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Import
{
    using System.IO;

    internal class EdgeFavoritesImporter : IFavoritesImporter
    {
        private readonly string _path;
        private const string FileName = "Bookmarks";

        /// <summary>
        /// path is the folder; the Bookmarks file name is appended here.
        /// </summary>
        internal EdgeFavoritesImporter(string path) { _path = Path.Combine(path, FileName); }

        /// <summary>
        /// Contains no await, so it runs synchronously and the returned task is already complete.
        /// The result is false when the file is missing or anything throws, and true otherwise.
        /// </summary>
        public async Task<bool> Import(FavoriteFolder importFolder, FavoriteFolder secondImportFolder = null)
        {
            try
            {
                // Not all PCs has this installed, but those that do must have it in specified
                // location. Blow out if not.
                if (!File.Exists(_path))
                {
                    Log.Verbose("Edge favorites file not found.");
                    return false;
                }

                // Get the JSON blob as a string.
                var fileContents = File.ReadAllText(_path);

                // Copy all of the favorites from the file into RUNTIME favorite folders.
                ImportUtil.GetAllRoots(fileContents, importFolder);

                return true;
            }

            catch (Exception ex)
            {
                // Parse and read failures are logged and reported as false instead of being
                // rethrown.
                Log.LogException(ex, "EdgeFavImport");
                return false;
            }
        }
    }
}
