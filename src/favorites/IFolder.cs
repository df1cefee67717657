/*
 * Folder node of the favorites tree: it holds child Items, creates subfolders and favorites, looks
 * up children by name or id, and carries expanded, hidden and root flags.
 */
namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    public interface IFolder : IFavoriteBaseItem
    {
        bool Expanded { get; set; }
        bool Hidden { get; set; }

        IFolder AddFolder(string name);

        IFolderItem AddFavorite(Favorite favorite);

        bool RemoveFavorite(string favoriteId);

        bool HasFolders { get; }
        bool HasFolderItems { get; }

        bool Contains(string folderName);

        IFolder GetFolderByName(string name);

        IFolder GetFolderById(string folderId);
        bool IsRoot { get; set; }

        FavoriteBaseItemCollection Items { get; }
    }
}
