using System;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.tabs
{
    /// <summary>
    /// Representation of a tab.
    /// </summary>
    public interface ITab
    {
        /// <summary>
        /// Gets/Sets the id of the service on which the tab lies.
        /// </summary>
        String ServiceId { get; set; }

        /// <summary>
        /// Gets/Sets the node id to which the tab is associated.
        /// </summary>
        String NodeId { get; set; }

        /// <summary>
        /// Gets/Sets the title to be used as the tabs default title.
        /// </summary>
        String Title { get; set; }

        /// <summary>
        /// Gets/Sets the title to be used as user defined title for the tab.
        /// </summary>
        String CustomTitle { get; set; }

        /// <summary>
        /// Gets/Sets the URL used for navigating inside a tab.
        /// </summary>
        String Url { get; set; }

        /// <summary>
        /// Gets/Sets the content which must be send on startup.
        /// </summary>
        String Postbody { get; set; }

        /// <summary>
        /// Gets/Sets the icon path used for this tab.
        /// </summary>
        String IconPath { get; set; }

        /// <summary>
        /// Gets/Sets the base64 encoded content of the icon file, which is used by the external
        /// image service to bypass CSP.
        /// </summary>
        String IconBase64 { get; set; }

        /// <summary>
        /// Gets/Sets the type of the tab.
        /// </summary>
        TabType Type { get; set; }
        
        /// <summary>
        /// Gets/Sets the canvas application type of the tab.
        /// </summary>
        CanvasAppType CanvasType { get; set; }

        /// <summary>
        /// Gets/Sets the pinned state of the tab.
        /// </summary>
        Boolean IsPinned { get; set; }

        /// <summary>
        /// Gets/Sets the index for the place of the tab in the sorting of the tabs.
        /// </summary>
        int SortIndex { get; set; }

        /// <summary>
        /// Gets/Sets if the tab is the current tab.
        /// </summary>
        Boolean Current { get; set; }

        /// <summary>
        /// Gets/Sets the Id of the tab.
        /// </summary>
        String TabId { get; set; }

        /// <summary>
        /// Gets/Sets if the title is custom or if it has to be updated.
        /// </summary>
        Boolean IsCustomTitle { get; set; }

        /// <summary>
        /// Gets/Sets the index of the shell window which contains the tab.
        /// </summary>
        int ShellWindowIndex { get; set; }

        /// <summary>
        /// Gets/Sets if the URL has to be updated when switching to this tab.
        /// </summary>
        Boolean NeedUrlUpdate { get; set; }
    }
}
