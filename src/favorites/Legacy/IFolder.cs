/*
 * Extends the legacy base item with folder behavior: a child collection, creation of subfolders
 * and favorite entries, removal by favorite id, lookup of subfolders by name or id, and expanded,
 * hidden and root flags.
 */
using System;
using com.sap.nw.nwbc.runtime.implementation.favorites.Legacy;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    public interface IFolder : IFavoriteBaseItem
    {
        bool Expanded { get; set; }
        bool Hidden { get; set; }

        IFolder AddFolder(String name);
        IFolderItem AddFavorite(Favorite favorite);
        bool RemoveFavorite(String favoriteId);
        
        bool HasFolders { get; }
        bool HasFolderItems { get; }
        bool Contains(String folderName);
        
        IFolder GetFolderByName(String name);
        IFolder GetFolderById(String folderId);

        bool IsRoot { get; set; }

        FavoriteBaseItemCollection Items { get; }
    }
}
