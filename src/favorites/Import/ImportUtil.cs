using System;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Import
{
    /// <summary>
    ///     Utilities for creating web favorite folder items
    /// </summary>
    internal static class ImportUtil
    {
        /// <summary>
        ///     Creates a <see cref="FolderItem" /> based on the input arguments
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="url">The url</param>
        /// <param name="parent">The parent element</param>
        /// <returns></returns>
        internal static IFolderItem CreateWebFavoriteFolderItem(string name, string url, Folder parent)
        {
            // Each call generates fresh GUIDs, so importing the same url twice yields two distinct
            // favorites rather than one.
            FolderItem item = new FolderItem
            {
                Favorite = new Favorite
                {
                    Uuid = Guid.NewGuid().ToString(),
                    Name = name,
                    Type = ConnectionType.URL,
                    Url = url,
                    NodeId = "QL:",
                    IsUsed = true,
                    CanvasAppType = CanvasAppType.HTML | CanvasAppType.HTMLnWeb
                },
                IsWebFavorite = true,
                InternalParent = parent,
                Uuid = Guid.NewGuid().ToString()
            };
            // The item's FavoriteId and the web favorite's FavoriteId must both equal
            // Favorite.Uuid to tie the three records together.
            item.FavoriteId = item.Favorite.Uuid;
            // FolderId is read from parent.Uuid, so parent must be non-null and already carry its
            // Uuid.
            item.WebFavItem = new WebFavorite
            {
                Uuid = Guid.NewGuid().ToString(),
                FavoriteId = item.Favorite.Uuid,
                FolderId = parent.Uuid,
                FolderItemId = Guid.NewGuid().ToString()
            };

            return item;
        }

        /// <summary>
        ///     Creates a <see cref="Folder" /> based on the input arguments
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="parent">The parent element</param>
        /// <returns></returns>
        internal static IFolder CreateWebFavoriteFolder(string name, Folder parent)
        {
            // The folder only points at its parent here; the caller still has to add it to the
            // parent's items.
            return new Folder
            {
                Name = name,
                IsWebFavorite = true,
                InternalParent = parent,
                Uuid = Guid.NewGuid().ToString()
            };
        }

        /// <summary>
        ///     Creates favorite folder or folder item in <paramref name="root" /> based on <paramref name="rootNode" />.
        /// </summary>
        /// <param name="rootNode">Used as the pattern for creating new folders / folder items</param>
        /// <param name="root">The root folder</param>
        internal static async Task CreateEasyAccessFavorites(Node rootNode, IFolder root)
        {
            // A node counts as a folder only if it has children, so a node without children
            // becomes a plain favorite.
            bool rootNodeHasChildren = await rootNode.HasChildren();
            if (rootNodeHasChildren)
            {
                // Root node has children, this means it's a folder. Create a new favorite folder with the name of the node
                // A sibling folder of the same name takes the node's content too.
                IFolder folder = root.AddFolder(rootNode.DisplayName) ?? root.GetFolderByName(rootNode.DisplayName);

                // get the children of the node
                foreach (Node childNode in await rootNode.GetChildren())
                {
                    // check if the node has children
                    bool hasGrandchildren = await childNode.HasChildren();
                    // Child folders recurse with the new folder as root, so the nesting depth
                    // follows the source tree.
                    if (hasGrandchildren)
                    {
                        // if there are children, this is a folder.
                        // call the method again to create the folder inside the newly created folder and handle any new child folders
                        await CreateEasyAccessFavorites(childNode, folder);
                    }
                    else
                    {
                        // No children means we need to make a new node
                        Favorite newFavorite = await FavoritesManager.CreateFavorite(childNode, null);
                        // A null result from CreateFavorite is skipped without logging, and the
                        // remaining children are still processed.
                        if (newFavorite != null)
                        {
                            folder.AddFavorite(newFavorite);
                        }
                    }
                }
            }
            else
            {
                // create a favorite
                Favorite newFavorite = await FavoritesManager.CreateFavorite(rootNode, null);
                if (newFavorite != null)
                {
                    root.AddFavorite(newFavorite);
                }
            }
        }
    }
}
