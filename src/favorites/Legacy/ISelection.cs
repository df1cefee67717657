/*
 * Declares read-only service, client and user identifiers, and one operation that takes an
 * IFavorite and returns a legacy IFolderItem for it.
 */
using System;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.runtime.implementation.favorites.Legacy;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    public interface ISelection
    {
        String Uuid { get; }
        String ServiceId { get; }
        String ServiceName { get; }
        String Client { get; }
        String User { get; }
        String UserId { get; }

        IFolderItem AddFavorite(IFavorite favorite);
    }
}
