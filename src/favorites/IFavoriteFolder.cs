/*
 * Declares a favorites folder: an item that holds a collection of child items and can add
 * subfolders and favorites, remove favorites by id, find subfolders by name or id, and carry
 * expanded, hidden and root flags.
 */
namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    public interface IFavoriteFolder : IFavoriteItem
    {
        bool Expanded { get; set; }

        bool Hidden { get; set; }

        IFavoriteFolder AddFolder(string name);

        /// <summary>
        /// Takes a concrete FavoriteItem but returns it as the IFavoriteItem interface.
        /// </summary>
        IFavoriteItem AddFavorite(FavoriteItem favItem);

        bool RemoveFavorite(string favoriteId);

        bool HasFolders { get; }

        bool HasFavoriteItems { get; }

        bool Contains(string folderName);

        IFavoriteFolder GetFolderByName(string name);

        IFavoriteFolder GetFolderById(string folderId);

        bool IsRoot { get; set; }

        FavoriteItemCollection Items { get; }
    }
}
