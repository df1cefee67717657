/*
 * Identifies a service together with its client and user, and lets a favorite be added to it,
 * returning the resulting folder item.
 */
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    public interface ISelection
    {
        string Uuid { get; }
        string ServiceId { get; }
        string ServiceName { get; }
        string Client { get; }
        string User { get; }
        string UserId { get; }
        IFolderItem AddFavorite(IFavorite favorite);
    }
}
