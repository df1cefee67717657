using System;
using System.Security;

namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// What a stored link (a favorite or a recent) names, so that its node can be found again.
    /// </summary>
    public interface IBaseLink
    {
        string ConnectionName { get; set; }
        string ServiceId { get; set; }
        string NodeId { get; set; }
        ConnectionType Type { get; set; }
        CanvasAppType CanvasAppType { get; set; }
        string Url { get; set; }
        string DisplayName { get; set; }
    }

    /// <summary>
    /// A page visited before.
    /// </summary>
    public interface IRecent : IBaseLink
    {
        string Client { get; set; }
        string UserId { get; set; }
        DateTime LastAccessed { get; set; }
        int Count { get; set; }
        string RecentId { get; set; }
    }

    /// <summary>
    /// What every entry of the system landscape has: its id and name.
    /// </summary>
    public interface ILandscapeItem
    {
        string GUID { get; }
        string Name { get; }
    }

    /// <summary>
    /// A favorite of the user.
    /// </summary>
    public interface IFavorite
    {
        string Uuid { get; }
        string Name { get; set; }
        string NodeId { get; set; }
        CanvasAppType CanvasAppType { get; set; }
        string Url { get; set; }
        ConnectionType Type { get; set; }
        bool IsSystemFavorite { get; set; }
    }

    /// <summary>
    /// The events of the runtimes that the program handles.
    /// </summary>
    public interface IRuntimeEvents
    {
        void EvUserPasswordNeeded(ref string user, ref SecureString password, out bool dataConfirmed);
    }

    /// <summary>
    /// The events of the pages of a session that the program handles.
    /// </summary>
    public interface ISessionContextEvents
    {
    }
}
