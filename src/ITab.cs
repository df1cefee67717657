/*
 * Describes one tab's state: the connection, service, client and user it belongs to, what it shows
 * and how, whether it is pinned or current, and its place among other tabs.
 */
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation
{
    public interface ITab
    {
        string ConnectionName { get; set; }

        string ServiceId { get; set; }

        string Client { get; set; }

        string User { get; set; }

        string UserId { get; set; }
        
        string NodeId { get; set; }
        string Title { get; set; }
        /// <summary>
        /// Title, CustomTitle and IsCustomTitle are independent settable members; the interface
        /// itself does not link them, so keeping them consistent is up to implementations.
        /// </summary>
        string CustomTitle { get; set; }

        string Url { get; set; }

        string Postbody { get; set; }

        string IconPath { get; set; }

        TabType Type { get; set; }

        CanvasAppType CanvasType { get; set; }

        bool IsPinned { get; set; }

        int SortIndex { get; set; }

        bool Current { get; set; }

        string TabId { get; set; }

        bool IsCustomTitle { get; set; }
    }
}
