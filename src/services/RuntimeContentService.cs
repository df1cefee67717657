/*
 * Handles runtime content calls by forwarding them to injected services. The launchpad version
 * goes to the UI callback and the active Fiori connection, and content refreshes go to
 * FederatedRuntime. Unresolvable intents become an error dialog, and favorites, recents and the
 * accessibility flag are read from their managers and settings.
 */
using System;
using System.Linq;
using com.sap.nw.nwbc.fioriruntime.core;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.runtime.implementation.favorites;
using com.sap.nw.nwbc.runtime.implementation.history;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.runtime.implementation.services
{
    public class RuntimeContentService : IRuntimeContentService
    {
        [Inject]
        internal IUiCallbackService UiCallback { get; set; }
        [Inject]
        internal FederatedRuntime FederatedRuntime { get; set; }
        [Inject]
        internal IConnectionService ConnectionService { get; set; }

        /// <summary>
        /// special method which is called when launchpad is loaded into a primary connection
        /// to transfer the launchpad version from javascript to c#-part
        /// </summary>
        /// <param name="versionString">version string in format "2a9e048a9167a42ce6687aa2ce308fb0f43eb079/1.73.1 (2021-10-20 09:25:44)"</param>
        public void GetFlpVersion(string versionString)
        {
            using (new Footprint<Ambits.Runtime>(null, versionString))
            {
                FlpVersion flpVersion = new FlpVersion(versionString);
                // The UI callback is notified first and for every connection type; only a
                // FioriConnection also stores the version.
                UiCallback.OnFlpVersionReceived(flpVersion);
                if (ConnectionService.ActiveConnection is FioriConnection fioriConnection)
                {
                    fioriConnection.FlpVersion = flpVersion;
                }
            }
        }
        public void RefreshSapBrowserCanvas()
        {
            using (new Footprint<Ambits.Runtime>(null, null))
            {
                var con = ConnectionService.ActiveConnection;
                // The refresh is skipped while runtime states are initializing or when no active
                // connection is logged in. ContentChanged itself has no such guard.
                if (!FederatedRuntime.RuntimeStatesBeingInitialized && con != null && con.IsLoggedIn)
                {
                    ContentChanged();
                }
            }
        }

        public void CannotResolveIntent(string intent)
        {
            using (new Footprint<Ambits.Runtime>())
            {
                // Texts are resolved on the calling thread; only showing the dialog, whose single
                // button is OK, goes through UI.Thread.BeginRun.
                var title = Translation.Get(NwbcTextID.SH_MESSAGE_TYPE_ERROR);
                var message = Translation.Get(NwbcTextID.SH_INTENT_NOT_RESOLVABLE, intent);
                var ok = Translation.Get(NwbcTextID.SH_OK_BUTTON);

                UI.Thread.BeginRun((state, p) => UiCallback.ShowError(title, message, ok, new[] { ok }));
            }
        }

        public void ContentChanged()
        {
            using (new Footprint<Ambits.Runtime>())
            {
                FederatedRuntime.ContentChanged();
            }
        }
        public async System.Threading.Tasks.Task<IFavorite[]> GetFavorites()
        {
            return (await FavoritesManager.GetAllActiveFavoriteItems()).ToArray();
        }

        public IRecent[] GetRecentsLru()
        {
            // The recents manager is looked up from RuntimeServices on each call. Both recents
            // methods copy the list into a new array.
            var recentsManager = RuntimeServices.Get<RecentsManager>();
            return recentsManager.GetRecentsLru().ToArray();
        }

        public IRecent[] GetRecentsMfu()
        {
            var recentsManager = RuntimeServices.Get<RecentsManager>();
            return recentsManager.GetRecentsMfu().ToArray();
        }

        public bool IsAccessibilityModeOn()
        {
            bool backendFlag = false;
            if (ConnectionService.ActiveConnection is NwbcConnection nwbcConnection)
            {
                backendFlag = nwbcConnection.Backend.GetSysParamValueT<bool>(SystemInfoParamT.DEF_ACCESSIBILITY_MODE);
            }
            // Either the local keyboard configuration mode or the backend default enables
            // accessibility. A connection that is not an NwbcConnection counts as the backend flag
            // being false.
            return CfgSingleProperty.Get<bool>(CfgEnums.NWBC_KEYBOARD_CONFIGURATION_MODE) || backendFlag;
        }
    }
}
