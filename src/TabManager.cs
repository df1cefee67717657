using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Xml;
using com.sap.nw.nwbc;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.runtime.implementation
{
    public class TabManager
    {
        internal Dictionary<string, ITab> _currentTabs;

        /// <summary>
        /// Flag indicating if no tabs are stored on the client.
        /// </summary>
        private bool _isInitial;

        private DateTime _lastTimeStamp;

        /// <summary>
        /// Flag used to delay save (it happened to often with too many tab changes)
        /// </summary>
        private bool _saveRequested;

        private static bool _useSimulator;

        private static string _simulatorPath;

        private readonly Connection _simulatorConnection;

        public event EventHandler CurrentTabChanged;

        public TabManager()
        {
            InitTabManager();
        }

        private void InitTabManager()
        {
            _saveRequested = false;

            _isInitial = false;
            _currentTabs = new Dictionary<string, ITab>();
            _lastTimeStamp = DateTime.MinValue;

            LoadTabs();
        }

        public void AddTab(string tabId, Node node, int index)
        {
            using (new Footprint())
            {
                if (!_currentTabs.ContainsKey(tabId))
                {
                    var tab = new Tab { TabId = tabId, Type = TabType.Favorite, SortIndex = index };
                    if (node != null)
                    {
                        // With new URL binding it could happen that NWBC switches to another connection 
                        // for a node. It will then always be in the other connection. So from our point of view
                        // it will only stay in the other connection

                        var actConn = FederatedRuntime.INSTANCE.ActivePrimaryConnection;
                        // The active primary connection wins over the node's own connection so the
                        // tab is saved under the connection in use.
                        var connectionForNode = actConn ?? node.Connection;

                        if (connectionForNode != null)
                        {
                            tab.ConnectionName = connectionForNode.Name;
                            tab.ServiceId = connectionForNode.LandscapeService.GUID;
                            tab.Client = connectionForNode.Client;
                            tab.User = connectionForNode.CurrentUser;

                            if (tab.User.IsSet())
                            {
                                // Only a hash of the lower-cased user name is stored, so the same
                                // user with different casing gets the same id.
                                tab.UserId = tab.User.ToLowerInvariant().Sha512(); // do not allow tab view for other users 
                            }
                        }

                        tab.NodeId = node.Id;
                        tab.Title = node.DisplayName;
                        tab.Url = node.Url;
                        tab.CanvasType = node.CanvAppType;
                    }
                    _currentTabs.Add(tabId, tab);
                }
                else
                {
                    if (node != null)
                    {
                        var tab = GetTab(tabId);

                        var actConn = FederatedRuntime.INSTANCE.ActivePrimaryConnection;
                        var connectionForNode = actConn ?? node.Connection;

                        if (connectionForNode != null)
                        {
                            tab.ConnectionName = connectionForNode.Name;
                            tab.ServiceId = connectionForNode.LandscapeService.GUID;
                            tab.Client = connectionForNode.Client;
                            tab.User = connectionForNode.CurrentUser;

                            if (tab.User.IsSet())
                            {
                                tab.UserId = tab.User.ToLowerInvariant().Sha512(); // do not allow tab view for other users 
                            }
                        }
                    }
                }

                AdaptSortIndexAfterTabAdded(index, tabId);

                SaveTabs();
            }
        }

        public void RemoveTab(string tabId)
        {
            using (new Footprint())
            {
                if (_currentTabs.ContainsKey(tabId))
                {
                    var tab = GetTab(tabId);

                    // Pinned tabs are never removed, only saved again.
                    if (!_currentTabs[tabId].IsPinned)
                    {
                        _currentTabs.Remove(tabId);
                        AdaptSortIndexAfterTabRemoved(tab.SortIndex);
                    }
                }

                SaveTabs();
            }
        }

        public async Task<List<ITab>> GetPinnedTabs(Dictionary<ITab, List<Node>> ambiguousTabs)
        {
            var orderedTabList = SortedTabList;
            var filteredTabs = new List<ITab>();

            var currentConn = FederatedRuntime.INSTANCE.ActivePrimaryConnection;

            foreach (var tab in orderedTabList)
            {
                var clientFitsToCurrentUser = true;
                if (TabFitsToActiveConnection(tab))
                {
                    // currentConn is dereferenced here; TabFitsToActiveConnection can return true
                    // with no active primary connection only in simulator mode.
                    if ((currentConn.Type == ConnectionType.SYSTEM) && tab.Client.IsSet())
                    {
                        clientFitsToCurrentUser = currentConn.Client == tab.Client; // check client

                        // check user (the user id which does not match can't see it => for default (not logged in) user is empty string)
                        if (tab.UserId.IsSet() && currentConn.CurrentUser.IsSet())
                        {
                            var curUserId = currentConn.CurrentUser.ToLowerInvariant().Sha512();
                            clientFitsToCurrentUser = clientFitsToCurrentUser && (curUserId == tab.UserId);
                        }
                    }

                    if (tab.IsPinned && clientFitsToCurrentUser)
                    {
                        filteredTabs.Add(tab);
                    }
                }
            }
            await CheckAndRepairPinnedTabs(filteredTabs, ambiguousTabs);
            return filteredTabs;
        }

        // Check and repair tabs
        //  - to be removed tabs are part of pinned tabs as well but identified by 'QL:' 
        //  - mutable tabs are part of pinned tabs as well (dynamic parts of dynamic nodes)
        internal async Task CheckAndRepairPinnedTabs(List<ITab> tabs, Dictionary<ITab, List<Node>> ambiguousTabs)
        {
            foreach (var tab in tabs)
            {
                // Fallback URL tabs, object-based navigation tabs, dynamic tabs, synthetic tabs,
                // quick info and theme tabs have no fixed menu node and are left unchanged.
                if (!tab.NodeId.StartsWith("QL:") &&
                    !tab.NodeId.StartsWith("OBN:") && 
                    !tab.NodeId.StartsWith("mutable#") && 
                    !tab.NodeId.StartsWith("SYNTH:") &&
                    (tab.Type != TabType.QuickInfo) && 
                    (tab.Type != TabType.Theme))
                {
                    // The service GUID is tried first because connection names can change; the
                    // name is the fallback for tabs saved without a GUID.
                    var connection = FederatedRuntime.INSTANCE.FindConnectionById(tab.ServiceId);

                    if (connection == null)
                    {
                        connection = FederatedRuntime.INSTANCE.FindConnection(tab.ConnectionName);
                    }

                    if (connection != null)
                    {
                        var nodeWithSameID = await connection.FindNode(tab.NodeId);

                        // Tab can be stale, if user has changed connection in security overlay
                        if ((nodeWithSameID != null) && !nodeWithSameID.Matches(tab.CanvasType, tab.Url))
                        {
                            // Reconnect to nodeWithSameID (old node) failed -> now trying a match on url/canvasType within the actual connection
                            var possibleNodes = connection.FindMatchingNodes(tab.CanvasType, tab.Url);
                            if (possibleNodes.Count > 0)
                            {
                                var logEntryString = $"Pinned tab '{tab.Title}': URL didn't match node '{nodeWithSameID.Id}'. ";

                                // Exactly one match is unambiguous and is assigned directly; with
                                // several matches the tab stays unchanged and the caller receives
                                // the candidates in ambiguousTabs.
                                if (possibleNodes.Count == 1)
                                {
                                    // It is clear (only one url/canvasType match) -> reconnect
                                    tab.NodeId = possibleNodes[0].Id;
                                    logEntryString += $"Assigned matching node '{tab.NodeId}'.";
                                }
                                else
                                {
                                    // It is not clear. Several url/canvasType matches found -> tab repair is not done here!
                                    // This case is handled in TabViewModel.cs in ClickTab. We also need to update tab.ServiceId,
                                    // because we did not find nodeWithSameID in our actual connection_
                                    ambiguousTabs.Add(tab, possibleNodes);
                                    logEntryString += @"Found several matching nodes. Let user choose later.";
                                }

                                // Store message for limited html runtime with missing UI version console
                                Log.Warn(logEntryString);
                            }
                            else
                            {
                                // No node can be reconnected -> QL:
                                if (tab.CanvasType == nodeWithSameID.CanvAppType)
                                {
                                    tab.Url = nodeWithSameID.Url;
                                }
                                else
                                {
                                    // Opening URL in QL was wrong, because we facade80 (qlaunch in bc2.0 was ok) and
                                    // there are different sub-archs for the HTA (and other generic) contribution handlers
                                    tab.NodeId = "QL:" + tab.NodeId;

                                    // Store message for limited html runtime with missing UI version console
                                    Log.Warn($"Pinned tab '{tab.Title}': URL didn't match node '{nodeWithSameID.Id}' and no other matching node was found. Falling back to plain URL navigation.");
                                }
                            }
                        }
                        else if (nodeWithSameID == null)
                        {
                            // nodeWithSameID is null, but old node could be in the list now -> old node not found -> Reconnect to nodeWithSameID (old node) failed -> trying a match on url/canvasType within the actual connection
                            var possibleNodes = connection.FindMatchingNodes(tab.CanvasType, tab.Url);

                            if (possibleNodes.Count > 0)
                            {
                                var logEntryString = $"Pinned tab '{tab.Title}': Old node '{tab.NodeId}' not found. ";
                                
                                if (possibleNodes.Count == 1)
                                {
                                    // It is clear (only one url/canvasType match) -> reconnect
                                    tab.NodeId = possibleNodes[0].Id;
                                    logEntryString += $"Assigned matching node '{tab.NodeId}'.";
                                }
                                else
                                {
                                    // It is not clear. Several url/canvasType matches found -> tab repair is not done here!
                                    // This case is handled in TabViewModel.cs in ClickTab. We also need to update tab.ServiceId,
                                    // because we did not find nodeWithSameID in our actual connection_
                                    ambiguousTabs.Add(tab, possibleNodes);
                                    logEntryString += @"Found several matching nodes. Let user choose later.";
                                }

                                // Store message for limited html runtime with missing UI version console
                                Log.Warn(logEntryString);
                            }
                            else
                            {
                                    // The log message is built after the prefix is added, so it
                                    // shows the node id with "QL:".
                                    tab.NodeId = "QL:" + tab.NodeId;
                                    // Store message for limited html runtime with missing UI version console
                                    Log.Warn($"Pinned tab '{tab.Title}': Old node '{tab.NodeId}' not found and no other matching node was found. Falling back to plain URL navigation.");
                            }
                        }
                    }
                }
            }
        }

        public ITab GetTab(string tabId)
        {
            if (_currentTabs.ContainsKey(tabId))
            {
                return _currentTabs[tabId];
            }

            // if there is no tab with given 'tabId' create a tab while Node info will be set later in updateTab of FacadeBCAPI
            var newTab = new Tab { TabId = tabId, SortIndex = _currentTabs.Count };
            _currentTabs.Add(tabId, newTab);
            return newTab;
        }

        public virtual void UpdateTab(ITab tab, bool persist)
        {
            if (tab == null)
            {
                return;
            }

            if (_currentTabs.ContainsKey(tab.TabId))
            {
                // The incoming tab object replaces the stored one but keeps the stored sort index,
                // so position is managed only by this class.
                tab.SortIndex = _currentTabs[tab.TabId].SortIndex;

                var oldTab = _currentTabs[tab.TabId];

                bool sinlgeTabMode = (bool)NwbcConfig.INSTANCE.GetSinglePropertyValue(CfgEnums.TABS_SINGLE_TAB_MODE, false);

                // In single tab mode only a selection of the tab gets changed - not the tab object itself - so it can't be unpinned and gets saved again
                if (sinlgeTabMode && oldTab.IsPinned && !tab.IsPinned)
                {
                    return;
                }
                // Overwritten tab with updated information in FederatedRuntime.UpdateTab
                _currentTabs[tab.TabId] = tab;

                if (persist)
                {
                    MarkForSave();
                }
            }
        }

        public void MoveTab(int newIndex, ITab tab)
        {
            var unsorted = new List<ITab>(_currentTabs.Values);
            if (!unsorted.Contains(tab))
            {
                return;
            }
            // The position is taken in the sorted tab order, the one MoveTab(int, int) moves in.
            unsorted.Sort(new TabIndexComparer());
            var oldIndex = unsorted.IndexOf(tab);
            MoveTab(oldIndex, newIndex);
        }

        public void MoveTab(int oldIndex, int newIndex)
        {
            // no move necessary
            if (oldIndex == newIndex)
            {
                return;
            }

            if (oldIndex < 0 || oldIndex >= _currentTabs.Count)
            {
                return;
            }

            if (newIndex < 0 || newIndex >= _currentTabs.Count)
            {
                return;
            }

            var sorted = new List<ITab>(_currentTabs.Values);
            sorted.Sort(new TabIndexComparer());

            var tab = sorted[oldIndex];
            sorted.Remove(tab);
            sorted.Insert(newIndex, tab);

            // Every tab is renumbered 0..n-1, removing any gaps left by loading.
            for (int i = 0; i < sorted.Count; i++)
            {
                sorted[i].SortIndex = i;
            }

            SaveTabs();
        }

        public void ReOrderTabs(List<string> orderedTabIdList)
        {
            int sortIndex = 0;
            foreach (var tabId in orderedTabIdList)
            {
                if (_currentTabs.ContainsKey(tabId))
                {
                    var tab = _currentTabs[tabId];
                    // Tabs missing from the list keep their old index and may share an index with
                    // a reordered tab.
                    tab.SortIndex = sortIndex;
                    sortIndex++;
                }
            }

            SaveTabs();
        }

        public void CurrentTab(string tabId)
        {
            if (_currentTabs.ContainsKey(tabId))
            {
                var oldCurrentTab = GetCurrentTab();
                if (oldCurrentTab != _currentTabs[tabId])
                {
                    foreach (var tab in _currentTabs.Values)
                    {
                        // Exactly one tab is marked current at a time.
                        tab.Current = (tab.TabId == tabId);
                    }

                    MarkForSave();
                    
                    if (CurrentTabChanged != null)
                    {
                        CurrentTabChanged(this, new EventArgs());
                    }
                }
            }
        }

        public ITab GetCurrentTab()
        {
            foreach (var tab in _currentTabs.Values)
            {
                if (tab.Current)
                {
                    return tab;
                }
            }

            return null;
        }

        public bool HasPinnedTabs()
        {
            // Tab can be stale, if user has changed connection in security overlay
            foreach (var tab in _currentTabs.Values)
            {
                if (TabFitsToActiveConnection(tab))
                {
                    if (tab.IsPinned)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a tab belongs to a currently connected connection; in simulator mode
        /// every tab fits.
        /// </summary>
        private bool TabFitsToActiveConnection(ITab tab)
        {
            if (_useSimulator)
            {
                return true;
            }

            Connection conn=null;

            // TabManager needs to choose its connection without calling FederatedRuntime.INSTANCE.FindConnection() 
            // otherwise FindConnection would cause an endless loop with the tab comparison 
            // simplified version of BasicExtensionMethods.GetConnectionName()

            var currentConn = FederatedRuntime.INSTANCE.ActivePrimaryConnection;


            // check if GUID refers to an existing connection (GUID always stored with tab in case landscape service is not empty)
            var serviceDeleted = false;
            if ((currentConn != null) && (currentConn.LandscapeService != null))
            {
                var storedService = Landscape.Instance.GetServiceById(currentConn.LandscapeService.GUID);
                // A stored service that is only mixed in for this run, not written to the landscape
                // file, sets serviceDeleted, which makes the lookup fall back to matching by
                // connection name.
                if ((storedService != null)&&(!storedService.ToBeSaved))
                {
                    serviceDeleted = true;
                }
            }

            if (tab.ServiceId.IsSet() && !serviceDeleted)
            {
                conn = FederatedRuntime.INSTANCE.FindConnectionById(tab.ServiceId);
            }
            else if ((currentConn != null) && currentConn.Name.Equals(tab.ConnectionName, StringComparison.OrdinalIgnoreCase))
            {
                conn = currentConn;
            }

            if (conn != null && conn.Status.State == ConnectionState.CONNECTED)
            {
                return true;
            }
            
            return false;
        }

        public bool IsInitial
        {
            get
            {
                var conn = FederatedRuntime.INSTANCE.ActivePrimaryConnection;
                // Only reported for HTTP connections; any other connection type always gives
                // false.
                return _isInitial && conn is HttpConnection;
            }
        }

        /// <summary>
        /// Collapses bursts of tab changes into one save after 5000 ms; further requests during the
        /// wait are ignored because the pending save writes the state at that time.
        /// </summary>
        private void MarkForSave()
        {
            if (!_saveRequested)
            {
                _saveRequested = true;

                int delay = 5000;
                UI.Thread.BeginRun(
                    new com.sap.nw.nwbc.uiutil.api.Task((state, args) =>
                        {
                            SaveTabs();
                            // The flag is reset only after the save, so a change made while saving
                            // waits for the next request.
                            _saveRequested = false;
                        }),
                    delay,
                    @"Delay save current tabs (delay:" + delay + ")");
            }
        }

        internal void AdaptSortIndexAfterTabAdded(int index, string tabId)
        {
            var tab = GetTab(tabId); // get tab or create new one
            tab.SortIndex = index;

            foreach (var aTab in _currentTabs.Values)
            {
                // Every other tab at or after the insertion index moves back by one; inserting at
                // 2 into 0,1,2,3 gives the others 0,1,3,4.
                if ((aTab != tab) && (index <= aTab.SortIndex))
                {
                    aTab.SortIndex++;
                }
            }

            // Sort 'm
            SortCurrentTabList();
        }

        internal void AdaptSortIndexAfterTabRemoved(int removedIndex)
        {
            foreach (var tab in _currentTabs.Values)
            {
                // Tabs after the removed position move forward, keeping the indices contiguous
                // when they were before.
                if (tab.SortIndex > removedIndex)
                {
                    tab.SortIndex--;
                }
            }
        }

        internal void SortCurrentTabList()
        {
            var newSortedTabDictionary = SortedTabList;

            // The dictionary is rebuilt in sort order so enumerating Values follows the sort
            // index, which MoveTab(int, ITab) relies on for its position.
            _currentTabs.Clear();
            foreach (var tab in newSortedTabDictionary)
            {
                _currentTabs.Add(tab.TabId, tab);
            }
        }

        public void Reload()
        {
                // #1136147  2014  BCP needs to set canvas tab to active
            // re-set tab's landing page for backward compability
            ValueId vid = NwbcConfig.INSTANCE.GetSingleProperty(CfgEnums.ENTRY_PAGE).ValueId;
            NwbcEntryPage landingPage = (NwbcEntryPage)vid;

            // no search tabs loaded from file so allow showing the search tab to active
            bool searchTabHasToBeActive = true;

            // have all pinned tabs have the correct landing page setting
            foreach (var tab in _currentTabs.Values)
            {
                bool isStartPage = false;
                // Only the first pinned quick info tab survives when the start page is the landing
                // page; every other tab is unpinned before the file is reloaded.
                if ((landingPage == NwbcEntryPage.START_PAGE) && (tab.Type == TabType.QuickInfo) && tab.IsPinned && (searchTabHasToBeActive))
                {
                    isStartPage = true;
                    searchTabHasToBeActive = false;
                }

                tab.IsPinned = isStartPage;
            }

            LoadTabs();

            // Cleared even when LoadTabs set it because no file exists.
            _isInitial = false;
        }

        /// <summary>
        ///     The reLoad parameter is false when calling RemoveSTotals (canvasAppmanger) -> only avoiding reload when
        ///     removing STotals.
        /// </summary>
        /// <param name="reLoad"></param>
        public virtual void SaveTabs(bool reLoad = true)
        {
            using (new Footprint())
            {
                // Do not save during broken initialization
                if (!_useSimulator && !FederatedRuntime.INSTANCE.IsStarted)
                {
                    Log.Verbose("Skip writing tab file, because there is no active connection found");
                    return;
                }

                // Always reload to prevent overwriting changes done meanwhile by another NWBC instance (synchronizes to be removed tabs,
                // other tabs opened meanwhile). The save inside the reload if newer file content is detected by timestamp.
                if (reLoad)
                {
                    // Reloading before writing merges tabs written by other instances since the
                    // last load; with clear set to false the in-memory tabs are kept and only
                    // missing pinned tabs are added.
                    LoadTabs(false);
                }

                var filename = FilenameServiceUuid;

                try
                {
                    var doc = new XmlDocument();
                    var root = doc.CreateElement("tabs");
                    doc.AppendChild(root);

                    root.SetAttribute("version", "2.0");

                    // The timestamp written here becomes _lastTimeStamp, so the reload triggered
                    // by the next save skips this instance's own file unless another instance
                    // wrote a later one.
                    _lastTimeStamp = DateTime.Now;

                    root.SetAttribute("timestamp", _lastTimeStamp.ToString("yyyyMMdd_HHmmss"));

                    var orderedTabList = SortedTabList;

                    var tabCount = orderedTabList.ToList().Count;
                    foreach (var tab in orderedTabList)
                    {
                        // Tabs that do not belong to a connected connection are dropped from the
                        // file, so a save while a connection is down removes that connection's
                        // tabs from disk.
                        if (TabFitsToActiveConnection(tab))
                        {
                            var child = doc.CreateElement("tab");

                            root.AppendChild(child);

                            child.SetAttribute("id", tab.TabId);
                            child.SetAttribute("connection", tab.ConnectionName);
                            child.SetAttribute("serviceId", tab.ServiceId);
                            child.SetAttribute("client", tab.Client);
                            child.SetAttribute("userId", tab.UserId);
                            child.SetAttribute("nodeId", tab.NodeId);

                            child.SetAttribute("title", tab.Title);
                            child.SetAttribute("isCustomTitle", tab.IsCustomTitle.ToString());
                            if (tab.IsCustomTitle && tab.CustomTitle.IsSet())
                            {
                                child.SetAttribute("customTitle", tab.CustomTitle);
                            }

                            var url = tab.Url;
                            URLTools.RemoveSessionParams(ref url);
                            //  Remove sessionid and sapinstance information from url before saving to tab file.
                            child.SetAttribute("url", url);

                            if (tab.Postbody.IsSet())
                            {
                                // The post body is not a URL, so it is wrapped in a dummy URL for
                                // the session parameter removal and the prefix is cut off again;
                                // this relies on the removal never touching the prefix itself.
                                var prefix = @"http://dummy/dummy?";
                                var completeUrl = prefix + tab.Postbody;
                                URLTools.RemoveSessionParams(ref completeUrl);
                                // The prefix stripped url utilities don't qualify criteria for url check - just adding and removing fake url
                                completeUrl = completeUrl.Substring(prefix.Length);
                                
                                child.SetAttribute("postbody", completeUrl);
                            }

                            child.SetAttribute("favicon", tab.IconPath);
                            child.SetAttribute("type", tab.Type.ToString());
                            child.SetAttribute("canvastype", tab.CanvasType.ToString());
                            child.SetAttribute("pinned", tab.IsPinned.ToString());
                            child.SetAttribute("current", tab.Current.ToString());
                        }
                    }

                    // Any completed file write ends the initial state, even when no tab was
                    // written.
                    _isInitial = false; // This flag is relevant for FRT only but it gets set in startup phase and only this method does make sense for FRT

                    // FileMode.Create truncates the file, so an exception inside Save leaves an
                    // empty or partial tab file rather than the previous content.
                    using (var fs = new FileStream(filename, FileMode.Create))
                    using (var sw = new StreamWriter(fs))
                    {
                        try
                        {
                            doc.Save(sw);

                            sw.Flush();
                            sw.Close();
                        }
                        catch (Exception e)
                        {
                            Log.LogException(e, @"Failed to save settings.");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Failed to persist tabs");
                }

                SendTabsChangedCmd(true);
            }
        }

        public virtual void LoadTabs(bool clear = true)
        {
            using (new Footprint())
            {
                string oldfilename = GetCorrectEncodedFilenameOrOld(FilenameServiceName, OldFilename);
                string newfilename = FilenameServiceUuid;

                try
                {
                    if (!File.Exists(newfilename) && !File.Exists(oldfilename))
                    {
                        _isInitial = true;
                        return;
                    }

                    // Without a file for the service GUID the name-based file is read instead; the
                    // next save writes under the GUID-based name.
                    if (!File.Exists(newfilename) && File.Exists(oldfilename))
                    {
                        //// Migrate from old runtime, when we don't have a UUID yet
                        newfilename = oldfilename;
                        //// File will be move/save to new format on shutdown, after we are sure to know the UUID
                    }

                    using (var fs = new FileStream(newfilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs))
                    {
                        var doc = new XmlDocument();
                        doc.Load(sr);
                        sr.Close();
                        fs.Close();

                        XmlNode tabCollection = doc.SelectSingleNode(@"/tabs");

                        if (tabCollection == null)
                        {
                            return;
                        }

                        // Tabs are kept when the first tab in memory belongs to the active
                        // landscape service, so a reload after a service change starts from an
                        // empty list.
                        if (clear && !IsSameSystem())
                        {
                            _currentTabs.Clear();
                        }

                        if (tabCollection.Attributes != null)
                        {
                            XmlAttribute version = tabCollection.Attributes["version"];

                            //// Never load session specific tabfiles from old versions
                            if (version.Value == "2.0")
                            {
                                // File is newer, if timestamp changed
                                string timestamp = tabCollection.Attributes["timestamp"].Value;
                                // The stored timestamp has one-second resolution, so two saves
                                // within the same second by different instances compare as equal
                                // and the second file content is not merged.
                                DateTime foo = DateTime.ParseExact(timestamp, "yyyyMMdd_HHmmss", null);
                                var fooCheck = DateTime.Compare(_lastTimeStamp, foo);
                                _lastTimeStamp = foo;

                                // A file timestamp that is not newer than the last one seen skips
                                // parsing; _lastTimeStamp is still moved to the file's value
                                // first, so a later save compares against it.
                                if (fooCheck >= 0)
                                {
                                    // File has a newer or same timestamp -> no need to synch it here again
                                    return;
                                }
                            }
                            else
                            {
                                return;
                            }
                        }
                        ParseTabsFromXml(tabCollection);
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Failed to load tabs");
                }
            }
        }

        private void ParseTabsFromXml(XmlNode tabCollection)
        {
            int index = 0; // used for custom sorted tabs to ignore the deleted indices pinned to them

            foreach (XmlNode node in tabCollection.ChildNodes)
            {
                string tabId = node.GetAttribute("id");
                string connection = node.GetAttribute("connection");
                string conGuid = node.GetAttribute("serviceId");
                string client = node.GetAttribute("client");
                string user = node.GetAttribute("user");
                string userId = node.GetAttribute("userId");
                string nodeId = node.GetAttribute("nodeId");
                string title = node.GetAttribute("title");
                string isCustomTitle = node.GetAttribute("isCustomTitle");
                string customTitle = node.GetAttribute("customTitle");
                string url = node.GetAttribute("url");
                string postbody = node.GetAttribute("postbody");
                string favicon = node.GetAttribute("favicon");
                string type = node.GetAttribute("type");
                string canvasType = node.GetAttribute("canvastype");
                string pinned = node.GetAttribute("pinned");
                string current = node.GetAttribute("current");

                // Files that store the plain user name get the hashed id derived the same way as
                // in AddTab: lower-cased, then SHA-512.
                if (user.IsSet() && !userId.IsSet())
                {
                    userId = user.ToLowerInvariant().Sha512(); // do not allow tab view for other users 
                }

                // Convert.ToBoolean throws on a missing or malformed attribute; the exception
                // reaches the catch in LoadTabs and stops parsing of the remaining tabs.
                bool isPinned = Convert.ToBoolean(pinned);

                if (string.IsNullOrEmpty(canvasType))
                {
                    canvasType = CanvasAppType.UNKNOWN.ToString();
                }

                // from file tab was not added from connection with current active system
                bool correctConn = _useSimulator || connection == FederatedRuntimeUtil.ActivePrimaryConnectionName;

                // first condition ensures that there is no harm using this information when removing tabs in UI5
                // otherwise default tabs would be added to the normal bar with the first condition
                if (isPinned && correctConn)
                {
                    // if tab has been started from same sys load data from file and
                    // add tab in any case - it might be an HTTP where no pinned information had been setup before
                    var tab = new Tab
                                {
                                    TabId = tabId,
                                    ConnectionName = connection,
                                    ServiceId = conGuid,
                                    Client = client != null ? client : "",
                                    User = user,
                                    UserId = userId,
                                    NodeId = nodeId,
                                    Title = title,
                                    Url = url != null ? url : "",
                                    Postbody = postbody,
                                    IconPath = favicon,
                                    Type = (TabType)Enum.Parse(typeof(TabType), type),
                                    CanvasType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), canvasType),
                                    IsPinned = true,
                                    SortIndex = index,
                                    Current = Convert.ToBoolean(current),
                                    IsCustomTitle = Convert.ToBoolean(isCustomTitle),
                                };
                    if (tab.IsCustomTitle)
                    {
                        tab.CustomTitle = customTitle;
                    }
                    if (!_currentTabs.ContainsKey(tabId))
                    {
                        _currentTabs.Add(tabId, tab);
                    }
                    else if (tab.IsPinned)
                    {
                        // If already available (should not be the case) - set to pinned
                        ITab tmpTab = _currentTabs[tabId];
                        tmpTab.IsPinned = tab.IsPinned;
                    }
                }
                // The index advances for every element, including skipped ones, so loaded tabs
                // keep their stored relative order with gaps; for example pinned tabs at positions
                // 0 and 3 get sort indices 0 and 3.
                index++;
            }
        }

        /// <summary>
        ///     Deletes all tab files
        /// </summary>
        /// <param name="completeFolder">
        ///     flag which determines to be deleted items
        ///     - true => delete the whole folder
        ///     - false => delete the current tab file(s)
        /// </param>
        public static bool DeleteTabFiles(bool completeFolder)
        {
            bool retVal = true;
            try
            {
                if (completeFolder)
                {
                    var folderPath = TabsFolderPath;

                    if (Directory.Exists(folderPath))
                    {
                        Directory.Delete(folderPath, true); // second parameter is recursive -> deletes all subfolders
                    }
                }
                else
                {
                    var currentFile = FilenameServiceUuid;
                    if (File.Exists(currentFile))
                    {
                        File.Delete(currentFile);
                    }

                    var currentOldFile = FilenameServiceName;
                    if (File.Exists(currentOldFile))
                    {
                        File.Delete(currentOldFile);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Delete tab files");
                retVal = false;
            }
            return retVal;
        }

        private bool IsSameSystem()
        {
            // this methods help to distinguish if this is the first startup since the migration to the GUID or
            // if config has changed in GUI which is a kind of system change
            if (_currentTabs.Count > 0)
            {
                // Only the first tab is checked; the tabs are assumed to share one service.
                var firstValue = _currentTabs.FirstOrDefault().Value;
                {
                    if (firstValue.ServiceId == FederatedRuntime.INSTANCE.ActivePrimaryConnection.LandscapeService.GUID)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static string TabsFolderPath
        {
            get
            {
                if (_useSimulator)
                {
                    return _simulatorPath;
                }
                else
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SAP\NWBC\Tabs");
                }
            }
        }

        /// <summary>
        /// Send the tabUpdated cmd to re-load the tabs in all instances or spread TAB_CHANGED to other runtimes
        /// This is mainly to handle edit tab/delete All
        /// </summary>
        /// <param name="toSender"></param>
        private static void SendTabsChangedCmd(bool toSender)
        {
            if (FederatedRuntime.INSTANCE != null)
            {  // In bc daemon it believes a runtime exists but actually it is still starting
                FederatedRuntime.INSTANCE.SendPersistedDataChangedCmd(PersistedDataType.TABS, RefreshDataState.SAVED, toSender);
            }
        }

        /// <summary>
        ///     filename with "_NWBC" for the name based saves tabs
        /// </summary>
        internal static string FilenameServiceName
        {
            get
            {
                string filename;
                if (!_useSimulator)
                {
                    filename = FederatedRuntimeUtil.PathAndEncodedFileName(FederatedRuntimeUtil.ActivePrimaryConnectionName, @"SAP\NWBC\Tabs", "_NWBC", ".tabs");
                }
                else
                {
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SAP\NWBC\Tabs");
                    if (_simulatorPath.IsSet())
                    {
                        path = _simulatorPath;
                    }
                    filename = Path.Combine(path, "Test_Name_SAPBC.tabs");
                }
                return filename;
            }
        }
        /// <summary>
        ///     filename with "_SAPBC" for the GUID based saves tabs
        /// </summary>
        internal static string FilenameServiceUuid
        {
            get
            {
                string filename;
                if (!_useSimulator)
                {
                    filename = FederatedRuntimeUtil.PathAndEncodedFileName(FederatedRuntime.INSTANCE.ActivePrimaryConnection.LandscapeService.GUID, @"SAP\NWBC\Tabs", "_SAPBC", ".tabs");
                }
                else
                {
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SAP\NWBC\Tabs");
                    if (_simulatorPath.IsSet())
                    {
                        path = _simulatorPath;
                    }
                    filename = Path.Combine(path, "Test_UUID_SAPBC.tabs");
                }
                return filename;
            }
        }

        internal string OldFilename
        {
            get
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SAP\NWBC\Tabs");
                string sysId = "Unknown";
                var actConnName = FederatedRuntimeUtil.ActivePrimaryConnectionName;
                if (!string.IsNullOrEmpty(actConnName))
                {
                    sysId = actConnName;
                }
                var invalid = Path.GetInvalidFileNameChars();
                int index = sysId.IndexOfAny(invalid);
                if (index > -1)
                {
                    sysId = sysId.Substring(0, index);
                }
                sysId = sysId + "_NWBC.tabs";

                Directory.CreateDirectory(directory);
                sysId = Path.Combine(directory, sysId);
                return sysId;
            }
        }

        public static string GetCorrectEncodedFilenameOrOld(string filename, string oldFilename)
        {
            // using new filename as long as we don't return the old one
            var retVal = filename;

            // The old name is used only while the new file does not exist yet.
            if (File.Exists(oldFilename) && !File.Exists(filename))
            {
                retVal = oldFilename;
            }
            return retVal;
        }

        internal IEnumerable<ITab> SortedTabList
        {
            get
            {
                var orderedList = new List<ITab>(_currentTabs.Values);
                orderedList.Sort(new TabIndexComparer());
                return orderedList;
            }
        }

        internal TabManager(bool useSimulator, string xmlRecents, string sysId, string client, string user, string path)
        {
            _lastTimeStamp = DateTime.MinValue;
            _currentTabs = new Dictionary<string, ITab>();

            // These fields are static, so creating a simulator instance switches every TabManager
            // and the static file paths to simulator mode.
            _useSimulator = useSimulator;
            _simulatorPath = path;

            // The shared synthetic web connection is changed in place, so every user of it sees
            // the simulator's system id and client.
            _simulatorConnection = SyntheticRuntime.WEB_CONNECTION;
            _simulatorConnection.SystemId = sysId;
            _simulatorConnection.Name = sysId;
            _simulatorConnection.Client = client;
            SimulatorLoadTabsFromString(xmlRecents);
        }

        internal void SimulatorLoadTabsFromString(string xmlTabs)
        {
            if (_useSimulator && !string.IsNullOrEmpty(xmlTabs))
            {
                XmlParserContext context = new XmlParserContext(null, null, null, XmlSpace.None);
                using (XmlTextReader xmlreader = new XmlTextReader(xmlTabs, XmlNodeType.Document, context))
                {
                    // External entities and DTDs are not resolved when the simulator parses its
                    // XML string.
                    xmlreader.XmlResolver = null;
                    var doc = new XmlDocument();
                    doc.Load(xmlreader);

                    XmlNode tabCollection = doc.SelectSingleNode(@"/tabs");
                    // previously existing tab file (for this sys id) could be removed for simulator testing -> only some write tab file will create it
                    if (tabCollection == null)
                    {
                        return;
                    }
                    ParseTabsFromXml(tabCollection);
                }
            }
        }
    }
}
