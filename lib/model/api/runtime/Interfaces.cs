using System;

namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// What a stored link (a favorite or a recent) names, so that its node can be found again.
    /// </summary>
    public interface IBaseLink
    {
        string ConnectionName { get; }
        string ServiceId { get; }
        string NodeId { get; }
        ConnectionType Type { get; }
        CanvasAppType CanvasAppType { get; }
        string Url { get; }
        string DisplayName { get; }
    }

    /// <summary>
    /// A page visited before.
    /// </summary>
    public interface IRecent : IBaseLink
    {
        string Client { get; }
        string User { get; }
        string UserId { get; }
        DateTime LastAccessed { get; }
        int Count { get; }
        string RecentId { get; }
    }

    /// <summary>
    /// A favorite of the user.
    /// </summary>
    public interface IFavorite
    {
        string Uuid { get; }
        string Name { get; }
        string NodeId { get; }
    }
}
