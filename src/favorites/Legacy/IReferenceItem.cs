/*
 * Declares a legacy reference record that holds favorite, folder and folder-item ids alongside a
 * Folders collection.
 */
using System;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    public interface IReferenceItem
    {
        String Uuid { get; set; }
        String FavoriteId { get; set; }
        String FolderId { get; set; }
        String FolderItemId { get; set; }

        FavoriteBaseItemCollection Folders { get; }
    }
}
