/*
 * Declares a legacy folder entry that exposes a Favorite and a favorite id, both read-only.
 */
using System;
using com.sap.nw.nwbc.runtime.implementation.favorites.Legacy;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    public interface IFolderItem : IFavoriteBaseItem
    {
        String FavoriteId { get; }
        Favorite Favorite { get; }
    }
}
