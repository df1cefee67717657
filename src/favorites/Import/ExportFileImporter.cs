using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Import
{
    /// <summary>
    ///     Imports a favorites file in the format the favorites manager saves (SAPBCFavorites):
    ///     the folders and items of its selections and of its web favorites, each item joined to
    ///     its Favorite record by favoriteId.
    /// </summary>
    internal class ExportFileImporter : IFavoritesImporter
    {
        private readonly string _path;

        internal ExportFileImporter(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Returns false when the file is missing or cannot be read; errors are logged, not thrown.
        /// </summary>
        public async Task<bool> Import(Folder parent)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    Log.Verbose("Favorites file to import not found: ", _path);
                    return false;
                }

                var document = new XmlDocument();
                document.Load(_path);

                var favorites = new Dictionary<string, XmlNode>();
                foreach (XmlNode favorite in document.SelectNodes("/SAPBCFavorites/Favorites/Favorite"))
                {
                    favorites[favorite.GetAttribute("uuid")] = favorite;
                }

                foreach (XmlNode container in document.SelectNodes("/SAPBCFavorites/Selections/Selection | /SAPBCFavorites/WebFavorites"))
                {
                    ImportItems(container, parent, favorites);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.LogException(e, "ExportFileImport");
            }

            return false;
        }

        private static void ImportItems(XmlNode container, IFolder folder, Dictionary<string, XmlNode> favorites)
        {
            foreach (XmlNode child in container.ChildNodes)
            {
                XmlNode record;
                if (child.Name == "Folder")
                {
                    // a folder of a name the folder already holds joins that one
                    ImportItems(child, folder.AddFolder(child.GetAttribute("name")) ?? folder.GetFolderByName(child.GetAttribute("name")), favorites);
                }
                else if ((child.Name == "Item" || child.Name == "WebFavItem") && favorites.TryGetValue(child.GetAttribute("favoriteId") ?? "", out record))
                {
                    CanvasAppType canvasAppType;
                    ConnectionType type;
                    Enum.TryParse(record.GetAttribute("clientType"), out canvasAppType);
                    Enum.TryParse(record.GetAttribute("type"), out type);
                    folder.AddFavorite(new Favorite
                    {
                        Uuid = Guid.NewGuid().ToString(),
                        Name = record.GetAttribute("name"),
                        NodeId = record.GetAttribute("nodeId"),
                        Url = record.GetAttribute("url"),
                        CanvasAppType = canvasAppType,
                        Type = type,
                        IsUsed = true,
                    });
                }
            }
        }
    }
}
