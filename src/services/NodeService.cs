/*
 * Builds and locates navigation nodes for whichever connection the injected connection service
 * currently reports as active. Fixed pages (index, new tab, SAP GUI, Easy Access and Fiori new
 * tab) are synthesized only when the active connection has the matching type, and are null
 * otherwise. Lookups ask the connection's backend first and can fall back to the client's
 * persisted favorites and recents. The tree getters wrap backend trees under a virtual root that
 * has no connection. Both injected properties must be set before any member is used, since they
 * are dereferenced without null checks.
 */
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.fioriruntime.core;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.runtime.implementation.favorites;
using com.sap.nw.nwbc.runtime.implementation.history;
using com.sap.nw.nwbc.sapguiruntime.core;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit.Ambits;
using com.sap.nw.nwbc.util.trace.trail;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.runtime.implementation.services
{
    public class NodeService : INodeService
    {
        /// <summary>
        /// Used only to supply the federated virtual root; no other member reads it.
        /// </summary>
        [Inject]
        internal FederatedRuntime FederatedRuntime
        {
            get;
            set;
        }

        /// <summary>
        /// Read again on every call, so each member sees the connection that is active at that
        /// moment rather than one captured earlier.
        /// </summary>
        [Inject]
        internal IConnectionService ConnectionService
        {
            get;

            set;
        }

        #region INodeService Implementation

        public Node IndexPageNode
        {
            get
            {
                // We can only create an index page node if the active connection is NWBC
                var nwbcConnection = ConnectionService.ActiveConnection as NwbcConnection;

                // Any other connection type, or no connection, yields null. A new node is built on
                // each read, so callers get distinct instances.
                if (nwbcConnection != null)
                {
                    // Create and return the index page node
                    string nodeText = Translation.Get(NwbcTextID.SH_INDEX_PAGE);
                    string nodeUrl = ContentNodeEnum.GetString(ContentNode.IndexPage);
                    // The fourth argument here is a view model type name, not a web address; the
                    // default new tab node uses the same pattern.
                    var node = new MutableNode(nwbcConnection, nodeText, nodeUrl, "com.sap.nw.nwbc.core.implementation.TabbedBrowsing.ViewModels.IndexPageViewModel", CanvasAppType.UNKNOWN | CanvasAppType.WEB);

                    return node;
                }

                return null;
            }
        }

        public Node EmptyGuiPageNode
        {
            get
            {
                // We can only create an SAP GUI page node if the active connection is SAPGUI
                var sapGuiConnection = ConnectionService.ActiveConnection as SapGuiConnection;
                if (sapGuiConnection != null)
                {
                    // Create and return the SAPGUI page node
                    string nodeText = "SAP GUI";
                    string nodeUrl = ContentNodeEnum.GetString(ContentNode.EmptyGui);
                    // Without a configured URL the node falls back to a fixed default host, so the
                    // URL below can still be built.
                    Uri systemUrl = sapGuiConnection.Url.IsSet() ? new Uri(sapGuiConnection.Url) : new Uri("https://www.default-portal.example");
                    string sysIdStr = sapGuiConnection.SystemId.IsSet() ? ";~sysid=" + sapGuiConnection.SystemId : "";
                    string url = systemUrl.AbsoluteUri + "sap/bc/gui/sap/its/webgui" + sysIdStr + ";~service=3131";
                    var node = new MutableNode(sapGuiConnection, nodeText, nodeUrl, url, CanvasAppType.SAPGUI | CanvasAppType.WEBGUI);

                    return node;
                }

                return null;
            }
        }

        public Node EasyAccessPageNode
        {
            get
            {
                // We can only create an easy access page node if the active connection is NWBC
                var nwbcConnection = ConnectionService.ActiveConnection as NwbcConnection;
                // Needs both an NWBC connection and the NWBC_HOTKEY_SWITCH_NWBC setting; if either
                // is missing the property yields null.
                bool nwbcSwitch = CfgSingleProperty.Get<bool>(CfgEnums.NWBC_HOTKEY_SWITCH_NWBC);
                if (nwbcConnection != null && nwbcSwitch)
                {
                    // Create and return the SAPGUI page node
                    string nodeText = "SAP GUI";
                    string nodeUrl = ContentNodeEnum.GetString(ContentNode.EasyAccess);

                    // MENU ALERT : SAP System dependent navigation of menu item in SAPGUI..!?
                    Uri systemUrl = nwbcConnection.Url.IsSet() ? new Uri(nwbcConnection.Url) : new Uri("https://www.default-portal.example");
                    // Built from three backend system parameters plus the connection's system id,
                    // client and language. For example, service "S/", path "P", system "ABC",
                    // default service "D", client "100" and language "EN" give
                    // "S/P;~sysid=ABC;~service=D?~transaction=SMEN&sap-client=100&sap-language=EN",
                    // which is then appended to the system URL's AbsoluteUri.
                    string transKeyStr = nwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.P_APPLET_SERVICE) + nwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.P_APPLET_PATH) + ";~sysid=" + nwbcConnection.SystemId +
                        ";~service=" + nwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.P_APPLET_DEFAULTSMP) + "?~transaction=SMEN&sap-client=" + nwbcConnection.Client + "&sap-language=" + nwbcConnection.Language;

                    string url = systemUrl.AbsoluteUri + transKeyStr;

                    var node = new MutableNode(nwbcConnection, nodeText, nodeUrl, url, CanvasAppType.SAPGUI | CanvasAppType.WEBGUI);

                    return node;
                }

                return null;
            }
        }

        public Node NewFioriPageNode
        {
            get
            {
                // We can only create an Native Fiori page node if the active connection is FIORI
                var fioriConnection = ConnectionService.ActiveConnection as FioriConnection;
                if (fioriConnection != null)
                {

                    // Create and return the Fiori page node
                    string nodeText = Translation.Get(NwbcTextID.SH_NEWTAB_PAGE);
                    string nodeUrl = ContentNodeEnum.GetString(ContentNode.NewTabFiori);

                    // The node opens the connection's own URL as it is, so a null or empty Url is
                    // passed through unchanged.
                    string url = fioriConnection.Url;

                    var node = new MutableNode(fioriConnection, nodeText, nodeUrl, url, CanvasAppType.FIORI | CanvasAppType.UI5);
                    return node;
                }

                return null;
            }
        }

        public Node NewTabPageNode
        {
            get
            {
                // We can only create a new tab page node if the active connection is NWBCs
                var nwbcConnection = ConnectionService.ActiveConnection as NwbcConnection;
                if (nwbcConnection != null)
                {
                    // Create and return the new tab page node
                    string nodeText = Translation.Get(NwbcTextID.SH_NEWTAB_PAGE);
                    string nodeUrl = ContentNodeEnum.GetString(ContentNode.NewTab);

                    MutableNode node;
                    // Display rules count only for a landscape service of type
                    // LandscapeServiceNwbc; any other service type means false.
                    bool useDisplayRules = (nwbcConnection.LandscapeService is LandscapeServiceNwbc &&
                                            ((LandscapeServiceNwbc)nwbcConnection.LandscapeService).UseDisplayRules);
                    // A landscape-based connection with display rules opens its own URL as a
                    // launchpad node with a fixed id. Every other NWBC connection gets the
                    // built-in new tab view model.
                    if (nwbcConnection.Type.Equals(ConnectionType.ISLANDSCAPEBASED) && useDisplayRules)
                    {
                        node = new MutableNode(nwbcConnection, nodeText, "__URL_NAV_PAGE__", nwbcConnection.Url, CanvasAppType.LAUNCHPAD | CanvasAppType.WEB);
                    }
                    else
                    {
                        node = new MutableNode(nwbcConnection, nodeText, nodeUrl, "com.sap.nw.nwbc.core.implementation.TabbedBrowsing.ViewModels.NewTabPageViewModel", CanvasAppType.UNKNOWN | CanvasAppType.WEB);
                    }

                    return node;
                }

                return null;
            }
        }

        public Node FederatedVirtualRoot
        {
            get
            {
                // Delegates straight to the federated runtime and does not depend on the active
                // connection.
                return FederatedRuntime.VirtualRoot;
            }
        }

        /// <summary>
        /// Asks only the active connection's backend; no connection and no match both give null.
        /// </summary>
        public async Task<Node> FindNodeById(string nodeId)
        {
            Connection nwbcConnection = ConnectionService.ActiveConnection;
            if (nwbcConnection != null)
            {
                Node node = await nwbcConnection.Backend.FindNode(nodeId);
                if (node != null)
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Find Node by Id in client if client owns.
        /// 
        /// The value of preventHistory indicates whether this navigation should be added to the history list.
        /// If the node is found in the client then don't add it to history since we're dealing with native client nodes.
        /// </summary>
        public async Task<KeyValuePair<bool, Node>> FindClientNode(string nodeId)
        {
            // Returned as the pair's Key; true tells the caller not to record this navigation in
            // history.
            bool preventHistory = true;
            if (!nodeId.IsSet())
            {
                // An id that IsSet rejects returns no node, with history still suppressed.
                return new KeyValuePair<bool, Node>(preventHistory, null);
            }

            // Each built-in page id maps to its property. That property returns null when the
            // active connection has the wrong type, and the pair still carries true.
            if (nodeId == ContentNodeEnum.GetString(ContentNode.IndexPage))
            {
                return new KeyValuePair<bool, Node>(preventHistory, IndexPageNode);
            }

            if (nodeId == ContentNodeEnum.GetString(ContentNode.NewTab))
            {
                return new KeyValuePair<bool, Node>(preventHistory, NewTabPageNode);
            }

            if (nodeId == ContentNodeEnum.GetString(ContentNode.EasyAccess))
            {
                return new KeyValuePair<bool, Node>(preventHistory, EasyAccessPageNode);
            }

            // From here on a found node is a real navigation target, so history is allowed; a miss
            // also returns false.
            preventHistory = false;

            // check favorites
            IList<FavoriteItem> favoriteList = await FavoritesManager.GetAllActiveFavoriteItems();
            // Active favorites are checked first, and the first one with a matching NodeId wins.
            // Its node is fetched by favorite id, not by node id.
            foreach (FavoriteItem favoritem in favoriteList)
            {
                if (favoritem.NodeId == nodeId)
                {
                    return new KeyValuePair<bool, Node>(preventHistory, await FavoritesManager.GetNode(favoritem.Id));
                }
            }

            // and then recents
            RecentsManager recentsManager = RuntimeServices.Get<RecentsManager>();

            // The Mfu list is searched before the Lru list, so a node id found in both is resolved
            // from the Mfu entry. Each match is cast to Recent, so matching entries must be of
            // that concrete type.
            foreach (IRecent recent in recentsManager.GetRecentsMfu())
            {
                if (recent.NodeId == nodeId)
                {
                    return new KeyValuePair<bool, Node>(preventHistory, await ((Recent)recent).CreateNode());
                }
            }

            foreach (IRecent recent in recentsManager.GetRecentsLru())
            {
                if (recent.NodeId == nodeId)
                {
                    return new KeyValuePair<bool, Node>(preventHistory, await ((Recent)recent).CreateNode());
                }
            }

            return new KeyValuePair<bool, Node>(preventHistory, null);
        }

        /// <summary>
        /// Searches the active backend first. Only when that finds nothing and searchEntireClient
        /// is true does it fall back to FindClientNode, and then it discards the history flag.
        /// </summary>
        public async Task<Node> GetNavigationNode(string nodeId, bool searchEntireClient)
        {
            // Ask the connection first
            Connection nwbcConnection = ConnectionService.ActiveConnection;
            if (nwbcConnection != null)
            {
                Node node = await nwbcConnection.Backend.FindNode(nodeId);
                if (node != null)
                {
                    return node;
                }
            }

            // Search entire persisted client else return what we have found looking in active connection NODEs
            if (searchEntireClient)
            {
                // Look at all favorites in the persisted client
                Task<KeyValuePair<bool, Node>> result = FindClientNode(nodeId);
                return (await result).Value;
            }

            return null;
        }

        public async Task<Node> GetPersonalizationTree()
        {
            // Collected separately so that a failing backend call leaves the list empty while the
            // virtual root below is still returned.
            var children = new List<Node>();
            Connection nwbcConnection = ConnectionService.ActiveConnection;
            if (nwbcConnection != null)
            {
                try
                {
                    children.AddRange(CheckTopLevelConsistency(await nwbcConnection.Backend.GetTree(BackendTreeType.Personalization)));
                }
                catch (Exception e)
                {
                    // Any exception is logged and swallowed, so callers see an empty tree rather
                    // than an error.
                    Log<Ambits.Runtime>.LogException(e, "Failed to get personalization tree from connection: " + nwbcConnection.Name);
                }
            }

            // The root belongs to no connection, and its name only marks it as virtual. The
            // backend's top-level nodes become its children.
            var node = new MutableNode(SyntheticRuntime.NO_CONNECTION, "$$Virtual Personalization Root$$");
            node.Change.Children.AddRange(children);
            return node;
        }

        /// <summary>
        /// Follows the same pattern as the personalization tree but reads the menu tree; top-level
        /// nodes that already have a parent are dropped before they are attached.
        /// </summary>
        public async Task<Node> GetMenuTree()
        {
            var children = new List<Node>();
            Connection nwbcConnection = ConnectionService.ActiveConnection;
            if (nwbcConnection != null)
            {
                try
                {
                    children.AddRange(CheckTopLevelConsistency(await nwbcConnection.Backend.GetTree(BackendTreeType.Menu)));
                }
                catch (Exception e)
                {
                    Log<Ambits.Runtime>.LogException(e, "Failed to get menu tree from connection: " + nwbcConnection.Name);
                }
            }

            var node = new MutableNode(SyntheticRuntime.NO_CONNECTION, "$$Virtual Menu Root$$");
            node.Change.Children.AddRange(children);
            return node;
        }

        /// <summary>
        /// Same pattern again for the help tree; an empty or failed backend result gives a root
        /// with no children.
        /// </summary>
        public async Task<Node> GetHelpTree()
        {
            var children = new List<Node>();
            Connection nwbcConnection = ConnectionService.ActiveConnection;
            if (nwbcConnection != null)
            {
                try
                {
                    children.AddRange(CheckTopLevelConsistency(await nwbcConnection.Backend.GetTree(BackendTreeType.Help)));
                }
                catch (Exception e)
                {
                    Log<Ambits.Runtime>.LogException(e, "Failed to get help tree from connection: " + nwbcConnection.Name);
                }
            }

            var node = new MutableNode(SyntheticRuntime.NO_CONNECTION, "$$Virtual Help Root$$");
            node.Change.Children.AddRange(children);
            return node;
        }

        /// <summary>
        /// Attempt to match sapUrl with a node. 
        /// I.e. if you have a DEV favorite that is identical to the sapUrl, we use the DEV favorite instead of 
        /// creating a new node, the only update the new node with the sapUrl.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="sapNwbcUrlStr"></param>
        /// <returns></returns>
        public async Task<Node> ResolveNavigationUrl(Connection connection, string sapNwbcUrlStr)
        {
            // The footprint traces the input URL and is disposed on every exit, including the
            // early return of a backend node.
            using (Footprint<Ambits.Runtime> footprint = new Footprint<Ambits.Runtime>(null, "sapUrl=", sapNwbcUrlStr))
            {
                // Starting values
                string resolvedUrl = null;
                // These defaults hold when the backend is not asked or fails: UNKNOWN type,
                // REPLACE mode, and no node id or resolved URL.
                CanvasAppType nodeType = CanvasAppType.UNKNOWN;
                LsapiNavMode mode = LsapiNavMode.REPLACE;
                string nodeId = null;

                Connection nwbcConnection = ConnectionService.ActiveConnection;
                // The backend is consulted only for an active NWBC connection whose state is
                // CONNECTED; otherwise the defaults above go straight to the fallback node.
                if (nwbcConnection != null && nwbcConnection.Type == ConnectionType.NWBC && nwbcConnection.Status.State == ConnectionState.CONNECTED)
                {
                    try
                    {
                        ResolvingResult guess = await nwbcConnection.Backend.ResolveNwbcUrl(sapNwbcUrlStr);
                        resolvedUrl = guess.ResolvedUrl;
                        nodeType = guess.NodeType;
                        mode = guess.Mode;
                        // These values are kept even when no node is found, so the fallback node
                        // below uses the backend's type, mode, id and URL.
                        nodeId = guess.NodeId;

                        // If backend returns a node of completely different url, just return it as is..
                        var runtimeNode = guess.FoundNode;
                        if (runtimeNode != null)
                        {
                            // When a resolved URL is set, a new MutableNode is built from the
                            // found node and given that URL; without one, the found node is
                            // returned as it is.
                            if (resolvedUrl.IsSet())
                            {
                                // Clone node if we have another URL
                                runtimeNode = new MutableNode(runtimeNode);
                                ((MutableNode)runtimeNode).Change.Url = resolvedUrl;
                            }
                            return runtimeNode;
                        }
                    }
                    catch (NwbcException e)
                    {
                        // Only NwbcException is ignored here, which leaves the defaults in place;
                        // any other exception propagates out of the method.
                        DebugUtil.IgnoreException(e, "ResolveNwbcUrl: " + sapNwbcUrlStr);
                    }
                }

                // Create a node with at least valid URL: the given address when none was resolved
                var node = new MutableNode(connection, "Business Client", nodeId, resolvedUrl.IsSet() ? resolvedUrl : sapNwbcUrlStr, nodeType);
                node.Change.NavigationMode = mode;
                // The logged url part is blank when no URL was resolved and the given address was
                // used.
                footprint.SetResult("type=" + nodeType.ToString() + ", mode=" + mode.ToString() + ", nodeId=" + nodeId + ", url=" + resolvedUrl);
                return node;
            }
        }

        /// <summary>
        /// Returns a new list, empty for null input, holding only the nodes whose Parent is null;
        /// each rejected node is logged as an error and skipped.
        /// </summary>
        private IEnumerable<Node> CheckTopLevelConsistency(IEnumerable<Node> toplevelNodes)
        {
            var children = new List<Node>();
            if (toplevelNodes != null)
            {
                foreach (Node child in toplevelNodes)
                {
                    if (child.Parent != null)
                    {
                        Log<Ambits.Runtime>.Error("Top-level node returns non-null parent: ", child, " Parent: ", child.Parent);
                        continue;
                    }

                    children.Add(child);
                }
            }

            return children;
        }
        #endregion
    }

}
