/*
 * Keeps an in-memory dictionary of tabs, keyed by tab ID, for the active connection and mirrors it
 * into the SQLite store through SqliteWrapper. Methods that change tabs (AddTab, RemoveTab,
 * UpdateTab, MoveTab, ReOrderTabs, CurrentTab) edit the dictionary and then call MarkForSaveToDB.
 * That call either writes at once or delays the write with a five-second debounce timer, whose
 * callback runs PersistTabsToDB on the UI thread. PersistTabsToDB writes Tabs rows in tab order
 * and creates the linked Urls, Nodes and FavIcons rows through CreateRecordFromTab. LoadTabsFromDB
 * and GetPinnedTabs read pinned rows back, convert them with ConvertTabRecord and relink their
 * nodes with CheckAndRepairPinnedTabs, while closed tabs and aborted sessions are read from the
 * ClosedTabs and Sessions tables so they can be restored. The static MigrateTabs imports pinned
 * tabs once from XML ".tabs" files and records that in the Migrations table and a log file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.runtime.implementation.history;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.sqlite.DataRecords;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.uiutil.api;
using Task = System.Threading.Tasks.Task;
using UiTask = com.sap.nw.nwbc.uiutil.api.Task;

namespace com.sap.nw.nwbc.runtime.implementation.tabs
{
    public class TabManager
    {
        /// <summary>
        /// Keyed by tab ID. SortCurrentTabList rebuilds it in tab order, and both GetCurrentTab and
        /// IsSameSystem depend on the order in which it enumerates.
        /// </summary>
        internal Dictionary<string, ITab> _currentTabs;
        /// <summary>
        /// LoadTabsFromDB sets this to true. It is cleared when pinned tabs or closed sessions
        /// exist, by Reload, and after PersistTabsToDB gets past its connection checks. Callers
        /// read it through IsInitial.
        /// </summary>
        private bool _isInitial;
        private bool _saveRequested;
        /// <summary>
        /// Null while no delayed save is pending. It is a single-shot timer, and it is read and
        /// replaced only under _debounceLock, both here and in its own callback.
        /// </summary>
        private Timer _debounceTimer;
        /// <summary>
        /// Quiet period in milliseconds. A delayed save runs only after this long without another
        /// delayed save request.
        /// </summary>
        private const int DebounceDelayMs = 5000;
        private readonly object _debounceLock = new object();

        /// <summary>
        /// When set, MarkForSaveToDB saves at once with no timer, PersistTabsToDB skips the
        /// primary-connection check, and GetAbortedSessionTabs leaves the aborted session open.
        /// </summary>
        internal static bool _isUnitTest = false;
        /// <summary>
        /// Folder under the roaming application data that holds the legacy ".tabs" files.
        /// MigrateTabs scans it and RemovePinnedTabs deletes it.
        /// </summary>
        internal static string _tabsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP\\NWBC\\Tabs");
        public static bool LogOffStarted = false;
        private static bool isConnectionValid = false;

        /// <summary>
        /// Raised by CurrentTab, and only when the selection moves to a different tab object.
        /// </summary>
        public event EventHandler CurrentTabChanged;

        public TabManager()
        {
            // Returns before the tabs are loaded, because the load inside runs asynchronously and
            // is not awaited.
            InitTabManager();
        }

        private void InitTabManager()
        {
            _saveRequested = false;
            _isInitial = false;
            _currentTabs = new Dictionary<string, ITab>();
            // Each time the store reports a valid connection, a delayed save is scheduled so that
            // tab changes made while saving was skipped get written.
            SqliteWrapper.Instance.ConnectionStateChanged += OnConnectionStateChanged;
            // The lambda is invoked and not awaited. The constructor resumes at the first await in
            // LoadTabsFromDB, so the dictionary may still be empty right after construction.
            new Action(async () =>
            {
                await LoadTabsFromDB(true);
            }).Invoke();
        }

        /// <summary>
        /// Clears the tabs and the flags and stops listening to store connection changes. Rows
        /// already written to the database are not touched.
        /// </summary>
        public void Dispose()
        {
            _saveRequested = false;
            _isInitial = false;
            _currentTabs.Clear();
            SqliteWrapper.Instance.ConnectionStateChanged -= OnConnectionStateChanged;
        }

        /// <summary>
        /// PersistTabsToDB returns early while the store connection is invalid. This handler
        /// schedules a delayed save once the connection becomes valid again.
        /// </summary>
        private void OnConnectionStateChanged()
        {
            if (SqliteWrapper.Instance.IsValidConnection)
            {
                MarkForSaveToDB(true);
            }
        }

        /// <summary>
        /// A new ID gets a Standard tab filled from the node. An existing ID with a node only gets
        /// its window index and ServiceId refreshed. An existing ID with a null node changes only
        /// its position. In every case the tab is placed at index, the tabs after it are shifted,
        /// and a delayed save is scheduled.
        /// </summary>
        public void AddTab(string tabId, Node node, int index, int shellWindowIndex = 0)
        {
            using (new Footprint())
            {
                if (!_currentTabs.ContainsKey(tabId))
                {
                    Tab newTab = new Tab() { TabId = tabId, Type = TabType.Standard, SortIndex = index };
                    if (node != null)
                    {
                        // The active connection is preferred, and the node's own connection is
                        // used only when no connection is active. A tab with neither connection
                        // keeps ServiceId unset.
                        Connection connection = RuntimeServices.Connections.ActiveConnection ?? node.Connection;
                        if (connection != null)
                        {
                            newTab.ServiceId = ((ILandscapeItem)connection.LandscapeService).GUID;
                        }
                        newTab.NodeId = node.Id;
                        newTab.Title = node.DisplayName;
                        newTab.Url = node.Url;
                        newTab.CanvasType = node.CanvAppType;
                    }
                    // Makes the first save create the Urls, Nodes and FavIcons rows for this tab
                    // instead of reusing row IDs.
                    newTab.NeedUrlUpdate = true;
                    newTab.ShellWindowIndex = shellWindowIndex;
                    _currentTabs.Add(tabId, newTab);
                }
                else if (node != null)
                {
                    // GetTab finds the entry here because ContainsKey was true, so no placeholder
                    // tab is created.
                    ITab existingTab = GetTab(tabId);
                    existingTab.ShellWindowIndex = shellWindowIndex;
                    Connection connection = RuntimeServices.Connections.ActiveConnection ?? node.Connection;
                    if (connection != null)
                    {
                        existingTab.ServiceId = ((ILandscapeItem)connection.LandscapeService).GUID;
                    }
                }
                Log<Ambits.Runtime>.Verbose(string.Format("Added tab {0} to current tabs list. Current tab count = {1}", tabId, _currentTabs.Count));
                // Runs for existing IDs too, so calling AddTab again with a known ID moves that
                // tab to index.
                AdaptSortIndexAfterTabAdded(index, tabId);
                MarkForSaveToDB(true);
            }
        }

        /// <summary>
        /// A pinned tab stays in memory and in the Tabs table, yet the method still returns true
        /// and schedules a save. An unpinned tab is removed, the tabs after it are shifted down, it
        /// is copied into ClosedTabs if requested, and its Tabs row is deleted. For an ID that is
        /// not in memory, only the UserClose flag of an existing closed record is updated. The
        /// result is always true.
        /// </summary>
        public async Task<bool> RemoveTab(string tabId, bool addToClosedTabs = true, bool userClose = false)
        {
            using (new Footprint())
            {
                if (_currentTabs.ContainsKey(tabId))
                {
                    // Taken before the removal because its SortIndex and ShellWindowIndex are
                    // needed afterwards.
                    ITab tab = GetTab(tabId);
                    if (!_currentTabs[tabId].IsPinned)
                    {
                        _currentTabs.Remove(tabId);
                        AdaptSortIndexAfterTabRemoved(tab.SortIndex);
                        if (addToClosedTabs)
                        {
                            // The closed record is copied from the last persisted Tabs row, not
                            // from the in-memory tab. A tab that was never saved, for example one
                            // without a URL, therefore leaves no closed record.
                            TabsRecord tabRecord = await SqliteWrapper.Instance.Tabs.GetTabRecordForTabId(tabId);
                            if (tabRecord != null)
                            {
                                ClosedTabsRecord closedTabRecord = new ClosedTabsRecord()
                                {
                                    TabId = tabId,
                                    SessionId = tabRecord.SessionId,
                                    UrlId = tabRecord.UrlId,
                                    NodeId = tabRecord.NodeId,
                                    Type = tabRecord.Type,
                                    Selected = tabRecord.Selected,
                                    SortIndex = tabRecord.SortIndex,
                                    UserClose = userClose,
                                    ShellWndIndex = tab.ShellWindowIndex,
                                    Timestamp = DateTime.UtcNow
                                };
                                await SqliteWrapper.Instance.ClosedTabs.Insert(closedTabRecord, false);
                            }
                        }
                        // The Tabs row is deleted even when addToClosedTabs is false.
                        await SqliteWrapper.Instance.Tabs.Delete("TabId", tabId);
                    }
                    Log<Ambits.Runtime>.Verbose(string.Format("Removed tab {0} from current tabs list. Current tab count = {1}", tabId, _currentTabs.Count));
                }
                else
                {
                    // Handles a tab that has already left memory, for example one already moved to
                    // ClosedTabs with UserClose false. Its flag is rewritten only when it differs
                    // from userClose.
                    ClosedTabsRecord closedTabRecord = await SqliteWrapper.Instance.ClosedTabs.GetClosedTabRecordForTabId(tabId);
                    if (closedTabRecord != null && closedTabRecord.UserClose != userClose)
                    {
                        closedTabRecord.UserClose = userClose;
                        await SqliteWrapper.Instance.ClosedTabs.Update(closedTabRecord, true);
                    }
                }
                MarkForSaveToDB(true);
                return true;
            }
        }

        /// <summary>
        /// Replaces the stored tab object with the given one while keeping the stored SortIndex. An
        /// unknown tab ID is ignored. A change to a pin or an icon is saved at once, any other
        /// change is delayed, and when persist is false nothing is scheduled.
        /// </summary>
        public virtual void UpdateTab(ITab tab, bool persist, string propertyName = "")
        {
            if (tab == null)
            {
                return;
            }
            if (_currentTabs.ContainsKey(tab.TabId))
            {
                // Copied before the replacement so that an update cannot reorder tabs. Only
                // AddTab, MoveTab, ReOrderTabs and the removal shift change the order.
                tab.SortIndex = _currentTabs[tab.TabId].SortIndex;
                ITab oldTab = _currentTabs[tab.TabId];
                // Detected from the propertyName the caller passes, not by comparing the old and
                // new values.
                bool isPinnedChange = propertyName.IsSet() && propertyName == "IsPinned";
                bool keepPinnedTabs = CfgSingleProperty.Get<bool>(CfgEnums.PreventUnpinTabs);
                // When the PreventUnpinTabs setting is on, an update that would unpin a pinned tab
                // is dropped entirely, together with any other field changes it carries.
                if (keepPinnedTabs && oldTab.IsPinned && !tab.IsPinned)
                {
                    return;
                }
                _currentTabs[tab.TabId] = tab;
                bool isIconChange = propertyName.IsSet() && (propertyName == "IconSource" || propertyName == "IconPath");
                if (persist)
                {
                    // MarkForSaveToDB takes the inverse. A pin or icon change calls it with false,
                    // which cancels any pending timer and saves at once.
                    bool persistImmediately = isPinnedChange | isIconChange;
                    MarkForSaveToDB(!persistImmediately);
                }
            }
        }

        /// <summary>
        /// Returns an empty list when the store connection is invalid. Otherwise it reads the
        /// pinned rows for connectionId and turns each valid row into a tab. New IDs are added to
        /// the dictionary, while tabs already in memory only get IsPinned set. The repair pass
        /// fills ambiguousTabs with tabs that match several nodes.
        /// </summary>
        public async Task<List<ITab>> GetPinnedTabs(Dictionary<ITab, List<Node>> ambiguousTabs, long connectionId = 0L)
        {
            List<ITab> pinnedTabs = new List<ITab>();
            if (SqliteWrapper.Instance.IsValidConnection)
            {
                isConnectionValid = true;
                Dictionary<string, TabsRecord> pinnedTabRecords = await SqliteWrapper.Instance.Tabs.GetPinnedTabsForActiveConnection(connectionId);
                Log<Ambits.Runtime>.Verbose(string.Format("Found {0} pinned tab(s) for active connection and user", pinnedTabRecords.Count));
                foreach (TabsRecord tabRecord in pinnedTabRecords.Values)
                {
                    // A row whose Url or Node key is not positive cannot be restored. It is
                    // unpinned in the database and left out of the result, which lets later
                    // cleanup remove it.
                    if (tabRecord.UrlId <= 0L || tabRecord.NodeId <= 0L)
                    {
                        Log.Verbose("Found a tab with ID " + tabRecord.TabId + " which has an invalid UrlId or NodeId (ID == 0). Unpin tab immediately so that this useless tab gets removed later");
                        tabRecord.Pinned = false;
                        await SqliteWrapper.Instance.Tabs.Update(tabRecord, true);
                    }
                    else
                    {
                        ITab pinnedTab = await ConvertTabRecord(tabRecord);
                        pinnedTabs.Add(pinnedTab);
                        if (!_currentTabs.ContainsKey(pinnedTab.TabId))
                        {
                            _currentTabs.Add(pinnedTab.TabId, pinnedTab);
                        }
                        else if (pinnedTab.IsPinned)
                        {
                            ITab currentTab = _currentTabs[pinnedTab.TabId];
                            // Only the pin flag is merged into the tab already in memory. Title,
                            // URL and the other fields read from the database are discarded for
                            // that tab.
                            currentTab.IsPinned = pinnedTab.IsPinned;
                        }
                    }
                }
                // The repair changes the objects in pinnedTabs. For new IDs these are the same
                // objects now held in _currentTabs, but for IDs that were already present they are
                // separate copies.
                await CheckAndRepairPinnedTabs(pinnedTabs, ambiguousTabs);
            }
            return pinnedTabs;
        }

        /// <summary>
        /// Needs an active connection, because its LandscapeService GUID is read at once. The
        /// method looks for an aborted session for that service and returns its tabs in stored
        /// order, keeping only tabs with a canvas type and a URL. It then marks the session closed,
        /// so its tabs are offered only once.
        /// </summary>
        public async Task<List<ITab>> GetAbortedSessionTabs()
        {
            List<ITab> abortedTabs = new List<ITab>();
            Connection activeConnection = RuntimeServices.Connections.ActiveConnection;
            LogonSessionsRecord abortedSessionRecord = await SqliteWrapper.Instance.Sessions.FindAbortedSessionForServiceId(((ILandscapeItem)activeConnection.LandscapeService).GUID);
            if (abortedSessionRecord != null)
            {
                Log<Ambits.Runtime>.Verbose("Found aborted session (Id = " + abortedSessionRecord.SessionId + ") for " + activeConnection.Name + " => Open = '1' AND Closed = '0' AND ProcessAlive = '0'");
                IList<TabsRecord> sessionTabRecords = await SqliteWrapper.Instance.Tabs.GetSortedTabsForSession(abortedSessionRecord.SessionId, true);
                if (sessionTabRecords.Count > 0)
                {
                    Log<Ambits.Runtime>.Verbose(string.Format("Found {0} open tab(s) which can be restored", sessionTabRecords.Count));
                    foreach (TabsRecord tabRecord in sessionTabRecords)
                    {
                        ITab tab = await ConvertTabRecord(tabRecord);
                        // Tabs without a canvas type or URL cannot be reopened. They are logged
                        // and left out, and the session is closed anyway.
                        if (tab != null && tab.CanvasType != CanvasAppType.None && tab.Url.IsSet())
                        {
                            abortedTabs.Add(tab);
                        }
                        else
                        {
                            Log.Warn(string.Format("The tab with ID ({0}) cannot be restored because some of the attributes are invalid or not useable to restore => CanvasType = {1}, Url = {2}", tab.TabId, tab.CanvasType, tab.Url));
                        }
                    }
                }
                // Under unit tests the session stays open, so the same aborted session can be read
                // again.
                if (!_isUnitTest)
                {
                    abortedSessionRecord.Open = false;
                    abortedSessionRecord.Closed = true;
                    bool updated = await SqliteWrapper.Instance.Sessions.Update(abortedSessionRecord, true);
                    if (updated)
                    {
                        Log<Ambits.Runtime>.Verbose("Set Open = '0' for aborted session (Id = " + abortedSessionRecord.SessionId + ") after reading the tabs");
                    }
                }
            }
            return abortedTabs;
        }

        /// <summary>
        /// Each unpinned in-memory tab that has a persisted Tabs row gets a ClosedTabs record with
        /// UserClose false. The store then cleans up Tabs, ClosedTabs and Sessions and prunes
        /// expired records. The in-memory dictionary is left unchanged, and the result is always
        /// true.
        /// </summary>
        public async Task<bool> CleanupTabsAfterSessionClosed()
        {
            foreach (ITab tab in _currentTabs.Values)
            {
                if (!tab.IsPinned)
                {
                    // The closed records are built from Tabs rows, so this loop has to run before
                    // Tabs.CleanUp below.
                    TabsRecord tabRecord = await SqliteWrapper.Instance.Tabs.GetTabRecordForTabId(tab.TabId);
                    if (tabRecord != null)
                    {
                        ClosedTabsRecord closedTabRecord = new ClosedTabsRecord()
                        {
                            TabId = tab.TabId,
                            SessionId = tabRecord.SessionId,
                            UrlId = tabRecord.UrlId,
                            NodeId = tabRecord.NodeId,
                            Type = tabRecord.Type,
                            Selected = tabRecord.Selected,
                            SortIndex = tabRecord.SortIndex,
                            UserClose = false,
                            ShellWndIndex = tab.ShellWindowIndex,
                            Timestamp = DateTime.UtcNow
                        };
                        await SqliteWrapper.Instance.ClosedTabs.Insert(closedTabRecord, false);
                    }
                }
            }
            await SqliteWrapper.Instance.Tabs.CleanUp();
            await SqliteWrapper.Instance.ClosedTabs.RemoveNotSessionClosedRelatedTabs();
            await SqliteWrapper.Instance.Sessions.TryDeleteClosedSession();
            int maxRetentionDays = CfgSingleProperty.Get<int>(CfgEnums.HistoryMaxRetentionDays);
            // Cutoff is now minus the configured days. For example, a setting of 30 keeps only
            // sessions newer than 30 days before this call.
            DateTime maxHistoryDateTime = DateTime.Now.AddDays(maxRetentionDays * -1);
            Log<Ambits.Runtime>.Verbose(string.Format("TabManager: current max retention time = {0} days => MaxHistoryDateTime: {1}", maxRetentionDays, maxHistoryDateTime.Date));
            int deletedSessions = await SqliteWrapper.Instance.Sessions.DeleteExpiredRecords(maxHistoryDateTime);
            Log<Ambits.Runtime>.Verbose(string.Format("TabManager: Deleted {0} session records which were older than the max retention time", deletedSessions));
            // Runs after the expired sessions are deleted, so closed tabs of sessions removed just
            // above count as orphaned.
            int deletedClosedTabs = await SqliteWrapper.Instance.ClosedTabs.CleanUp();
            Log<Ambits.Runtime>.Verbose(string.Format("TabManager: Deleted {0} closed tab records which were orphaned (no existing session, connection or user)", deletedClosedTabs));
            return true;
        }

        /// <summary>
        /// Maps session ID to that session's restorable closed tabs, for at most
        /// LimitForMaxSessionsPerConnection closed sessions of the active connection. Sessions with
        /// no closed records are left out.
        /// </summary>
        public async Task<Dictionary<string, List<ITab>>> GetRecentlyClosedTabs()
        {
            Dictionary<string, List<ITab>> recentTabs = new Dictionary<string, List<ITab>>();
            IList<LogonSessionsRecord> sessionRecords = await SqliteWrapper.Instance.Sessions.GetClosedSessionsForActiveConnection(SqliteWrapper.Instance.Sessions.LimitForMaxSessionsPerConnection, true);
            foreach (LogonSessionsRecord sessionRecord in sessionRecords)
            {
                IList<ClosedTabsRecord> closedTabRecords = await SqliteWrapper.Instance.ClosedTabs.GetRecentSessionTabs(sessionRecord.SessionId);
                if (closedTabRecords.Count > 0)
                {
                    List<ITab> tabList = new List<ITab>();
                    foreach (ClosedTabsRecord closedTabRecord in closedTabRecords)
                    {
                        ITab tab = await ConvertClosedTabRecord(closedTabRecord);
                        // A record whose connection, URL or node row is gone converts to null and
                        // is deleted at once. A session whose records all fail this way still
                        // appears, with an empty list.
                        if (tab != null)
                        {
                            tabList.Add(tab);
                        }
                        else
                        {
                            Log.Warn("The closed tab with ID (" + closedTabRecord.TabId + ") cannot be restored because some of the attributes cannot be found in the related DB tables anymore. We directly remove this record from the closed tabs table.");
                            await SqliteWrapper.Instance.ClosedTabs.Delete(closedTabRecord);
                        }
                    }
                    recentTabs.Add(sessionRecord.SessionId, tabList);
                }
            }
            return recentTabs;
        }

        /// <summary>
        /// Never returns null. An unknown ID adds a placeholder tab at the end: with three tabs, it
        /// gets SortIndex 3. The placeholder has no URL, so PersistTabsToDB skips it until the URL
        /// is filled in, and a later AddTab with this ID takes the branch for existing tabs.
        /// </summary>
        public ITab GetTab(string tabId)
        {
            if (_currentTabs.ContainsKey(tabId))
            {
                return _currentTabs[tabId];
            }
            Tab dummyTab = new Tab() { TabId = tabId, SortIndex = _currentTabs.Count, NeedUrlUpdate = true };
            _currentTabs.Add(tabId, dummyTab);
            Log<Ambits.Runtime>.Verbose(string.Format("Added new dummy tab with ID = {0} in current tabs list (called from TabbedViewModel). Current tab count = {1}", tabId, _currentTabs.Count));
            return dummyTab;
        }

        /// <summary>
        /// oldIndex and newIndex are positions in tab order, not tab IDs, and an equal or
        /// out-of-range position does nothing. After the move, every tab is renumbered 0..n-1. For
        /// example, order A,B,C,D with MoveTab(0,2) becomes B,C,A,D.
        /// </summary>
        public void MoveTab(int oldIndex, int newIndex)
        {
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
            List<ITab> tabs = new List<ITab>(_currentTabs.Values);
            tabs.Sort(new TabIndexComparer());
            ITab movedTab = tabs[oldIndex];
            tabs.Remove(movedTab);
            tabs.Insert(newIndex, movedTab);
            // Renumbering every tab also closes any gaps or duplicates left in SortIndex. The
            // dictionary itself is not re-sorted here.
            for (int i = 0; i < tabs.Count; i++)
            {
                tabs[i].SortIndex = i;
            }
            MarkForSaveToDB(true);
        }

        /// <summary>
        /// Numbers the listed tabs 0,1,2... in list order, and unknown IDs do not use up a number.
        /// For example, [C, X, A] with X unknown gives C=0 and A=1. Tabs that are not listed keep
        /// their old SortIndex.
        /// </summary>
        public void ReOrderTabs(List<string> orderedTabIdList)
        {
            int sortIndex = 0;
            foreach (string tabId in orderedTabIdList)
            {
                if (_currentTabs.ContainsKey(tabId))
                {
                    ITab tab = _currentTabs[tabId];
                    tab.SortIndex = sortIndex;
                    sortIndex++;
                }
            }
            MarkForSaveToDB(true);
        }

        /// <summary>
        /// Marks exactly the tab with the given ID as current and clears the flag on every other
        /// tab, then schedules a save and raises CurrentTabChanged. An unknown ID, or the tab that
        /// is already current, changes nothing.
        /// </summary>
        public void CurrentTab(string tabId)
        {
            if (_currentTabs.ContainsKey(tabId))
            {
                ITab currentTab = GetCurrentTab();
                // Compares object references. GetCurrentTab returns null when no tab is current,
                // so the first selection always counts as a change.
                if (currentTab != _currentTabs[tabId])
                {
                    foreach (ITab tab in _currentTabs.Values)
                    {
                        tab.Current = tab.TabId == tabId;
                    }
                    MarkForSaveToDB(true);
                    CurrentTabChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Returns the first tab with Current set, in dictionary order, or null if there is none.
        /// </summary>
        public ITab GetCurrentTab()
        {
            foreach (ITab tab in _currentTabs.Values)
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
            foreach (ITab tab in _currentTabs.Values)
            {
                if (tab.IsPinned)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsInitial
        {
            get
            {
                // True only while the last load found neither pinned tabs nor closed sessions and
                // no save has run since then, and only when the active connection is an
                // NwbcConnection.
                return _isInitial && RuntimeServices.Connections.ActiveConnection is NwbcConnection;
            }
        }

        /// <summary>
        /// Unpins every in-memory tab except the first pinned index-page tab, and keeps that one
        /// only when the configured entry page is the index page. It then reloads the pinned tabs,
        /// and GetPinnedTabs pins again every tab whose row is still pinned in the database. A save
        /// is scheduled only when an index-page tab was kept.
        /// </summary>
        public async Task Reload()
        {
            NwbcEntryPage entryPage = (NwbcEntryPage)NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.EntryPage).ValueId;
            bool isFirstIndexPage = true;
            foreach (ITab tab in _currentTabs.Values)
            {
                bool keepPinned = false;
                if (entryPage == NwbcEntryPage.IndexPage && tab.Type == TabType.IndexPage && tab.IsPinned && isFirstIndexPage)
                {
                    keepPinned = true;
                    isFirstIndexPage = false;
                }
                tab.IsPinned = keepPinned;
            }
            // With clear true, the dictionary is emptied first when the first tab belongs to
            // another service than the active connection.
            await LoadTabsFromDB(true);
            _isInitial = false;
            if (!isFirstIndexPage)
            {
                MarkForSaveToDB(true);
            }
        }

        /// <summary>
        /// Works on the database and the legacy folder, not on any in-memory tabs. A pinned row
        /// whose session is still open or whose process is alive is only unpinned, and every other
        /// pinned row is deleted. On an exception, rows handled before it stay changed and the
        /// result is false.
        /// </summary>
        public static async Task<bool> RemovePinnedTabs()
        {
            using (new Footprint())
            {
                bool successfullyDeleted = true;
                try
                {
                    IList<TabsRecord> pinnedTabRecords = await SqliteWrapper.Instance.Tabs.GetAllPinnedTabs();
                    foreach (TabsRecord tabRecord in pinnedTabRecords)
                    {
                        LogonSessionsRecord sessionRecord = await SqliteWrapper.Instance.Sessions.GetRecordForSessionId(tabRecord.SessionId);
                        // A row with no session record is treated like one from a finished session
                        // and is deleted.
                        if (sessionRecord != null && (sessionRecord.Open || sessionRecord.ProcessAlive))
                        {
                            tabRecord.Pinned = false;
                            await SqliteWrapper.Instance.Tabs.Update(tabRecord, true);
                            continue;
                        }
                        await SqliteWrapper.Instance.Tabs.Delete(tabRecord);
                    }
                    if (Directory.Exists(_tabsFolder))
                    {
                        // Recursive delete of the legacy ".tabs" folder, including the migration
                        // log that MigrateTabs checks.
                        Directory.Delete(_tabsFolder, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "Delete tab files");
                    successfullyDeleted = false;
                }
                return successfullyDeleted;
            }
        }

        /// <summary>
        /// With delayPersist, the first call starts a single-shot timer and each later call within
        /// the window pushes the deadline back: calls at 0 s, 3 s and 4 s lead to one save at about
        /// 9 s. Without delayPersist, any pending timer is dropped and the save starts at once on
        /// the calling thread.
        /// </summary>
        private void MarkForSaveToDB(bool delayPersist = true)
        {
            lock (_debounceLock)
            {
                if (_isUnitTest)
                {
                    // The returned task is not awaited. Only the synchronous part of
                    // PersistTabsToDB runs under the lock, which is released at its first await.
                    PersistTabsToDB(true);
                    return;
                }
                if (delayPersist)
                {
                    if (_debounceTimer != null)
                    {
                        // A due time of DebounceDelayMs with an infinite period keeps the timer
                        // single-shot and counts the delay again from this call.
                        _debounceTimer.Change(DebounceDelayMs, Timeout.Infinite);
                        return;
                    }
                    // The callback clears the timer under the same lock before it saves, so a
                    // request that comes in while the save is running creates a fresh timer. The
                    // save runs on the UI thread, which changes the tabs.
                    _debounceTimer = new Timer((object _) =>
                    {
                        lock (_debounceLock)
                        {
                            _debounceTimer?.Dispose();
                            _debounceTimer = null;
                        }
                        UI.Thread.BeginRun(new UiTask(async (TaskState ts, object[] p) =>
                        {
                            await PersistTabsToDB(true);
                        }));
                    }, null, DebounceDelayMs, Timeout.Infinite);
                    return;
                }
                _debounceTimer?.Dispose();
                _debounceTimer = null;
                // Starts the save now. The pending delayed save was disposed above, so it will not
                // run a second time.
                PersistTabsToDB(true);
            }
        }

        /// <summary>
        /// Returns false without writing while no primary connection exists (except under unit
        /// tests) or while the store connection is invalid. Otherwise it inserts or updates a Tabs
        /// row for each tab that has a URL, in tab order. Removed tabs are not handled here;
        /// RemoveTab deletes their rows.
        /// </summary>
        internal async Task<bool> PersistTabsToDB(bool reLoad = true)
        {
            using (new Footprint())
            {
                if (!_isUnitTest && RuntimeServices.Connections.PrimaryConnection == null)
                {
                    Log.Verbose("Skip writing tab file, because there is no active connection found");
                    return false;
                }
                if (!SqliteWrapper.Instance.IsValidConnection)
                {
                    Log.Verbose("Skip writing tabs to DB, because no valid connection (service, client, user) available");
                    return false;
                }
                IEnumerable<ITab> sortedTabs = SortedTabList;
                foreach (ITab tab in sortedTabs)
                {
                    // A tab without a URL is skipped and keeps NeedUrlUpdate, so it is written in
                    // full once a URL is set.
                    if (!tab.Url.IsSet())
                    {
                        Log.Verbose(string.Format("Skipped to persist tab because URL is empty or null {0}", tab));
                    }
                    else
                    {
                        TabsRecord existingTabRecord = await SqliteWrapper.Instance.Tabs.GetTabRecordForTabId(tab.TabId);
                        // A row already owned by another connection stops the whole loop, so no
                        // later tab is written in this pass, yet the method still returns true.
                        if (existingTabRecord != null && existingTabRecord.ConnectionId != SqliteWrapper.Instance.ActiveConnectionId)
                        {
                            break;
                        }
                        TabsRecord tabRecord = await CreateRecordFromTab(tab, existingTabRecord);
                        if (existingTabRecord == null)
                        {
                            await SqliteWrapper.Instance.Tabs.Insert(tabRecord, false);
                        }
                        else
                        {
                            // Keeps the primary key so that Update overwrites the existing row
                            // instead of adding a new one.
                            tabRecord.Id = existingTabRecord.Id;
                            await SqliteWrapper.Instance.Tabs.Update(tabRecord, true);
                        }
                        // Later saves of this tab reuse the stored Url and Node IDs instead of
                        // looking them up again.
                        tab.NeedUrlUpdate = false;
                    }
                }
                _isInitial = false;
                return true;
            }
        }

        /// <summary>
        /// Needs an active connection and at least one Connections row for its service GUID and
        /// client, and otherwise returns false with the tabs untouched. Then, for each such row, it
        /// merges that connection's pinned tabs into the dictionary and decides _isInitial. The
        /// result is true even when nothing was found.
        /// </summary>
        internal async Task<bool> LoadTabsFromDB(bool clear = true)
        {
            using (new Footprint())
            {
                Connection activeConnection = RuntimeServices.Connections.ActiveConnection;
                if (activeConnection == null)
                {
                    Log.Verbose("Skip loading tabs from DB, because no active connection available");
                    return false;
                }
                string serviceId = ((ILandscapeItem)activeConnection.LandscapeService).GUID;
                IList<ConnectionsRecord> connectionRecords = await SqliteWrapper.Instance.Connections.GetListOfRecordsForServiceId(serviceId, activeConnection.Client);
                if (connectionRecords.Count == 0)
                {
                    return false;
                }
                // The dictionary is emptied only when its first tab belongs to another service.
                // Tabs of the same system survive a reload, and an empty dictionary makes
                // IsSameSystem false, so Clear runs on nothing.
                if (clear && !IsSameSystem())
                {
                    _currentTabs.Clear();
                }
                _isInitial = true;
                // Once any iteration clears _isInitial, it stays false. For example, with two rows
                // where the first has two pinned tabs, the result is false whatever the second
                // holds.
                foreach (ConnectionsRecord connectionRecord in connectionRecords)
                {
                    Dictionary<ITab, List<Node>> ambiguousTabs = new Dictionary<ITab, List<Node>>();
                    List<ITab> pinnedTabs = await GetPinnedTabs(ambiguousTabs, connectionRecord.Id);
                    if (activeConnection is NwbcConnection)
                    {
                        // A limit of 1 is enough here because only the existence of any closed
                        // session matters. The query does not depend on connectionRecord.
                        IList<LogonSessionsRecord> closedSessions = await SqliteWrapper.Instance.Sessions.GetClosedSessionsForActiveConnection(1, true);
                        if (pinnedTabs.Count > 0 || closedSessions.Count > 0)
                        {
                            _isInitial = false;
                        }
                    }
                    else
                    {
                        // Other connection types are never in the initial state.
                        _isInitial = false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Sets the tab to index and moves every other tab at or after index up by one. For
        /// example, tabs at 0,1,2 plus a new tab at 1 give 0,1(new),2,3. The dictionary is then
        /// rebuilt in that order. An unknown tabId first gets a placeholder from GetTab.
        /// </summary>
        internal void AdaptSortIndexAfterTabAdded(int index, string tabId)
        {
            ITab addedTab = GetTab(tabId);
            addedTab.SortIndex = index;
            foreach (ITab tab in _currentTabs.Values)
            {
                if (tab != addedTab && index <= tab.SortIndex)
                {
                    tab.SortIndex++;
                }
            }
            SortCurrentTabList();
        }

        /// <summary>
        /// Called after the tab has been taken out of the dictionary. Every tab after removedIndex
        /// moves down by one: removing 1 from 0,1,2,3 leaves 0,1,2.
        /// </summary>
        internal void AdaptSortIndexAfterTabRemoved(int removedIndex)
        {
            foreach (ITab tab in _currentTabs.Values)
            {
                if (tab.SortIndex > removedIndex)
                {
                    tab.SortIndex--;
                }
            }
        }

        internal void SortCurrentTabList()
        {
            // SortedTabList returns a list built before Clear runs. A lazily evaluated sequence
            // would be emptied by the Clear below.
            IEnumerable<ITab> sortedTabs = SortedTabList;
            _currentTabs.Clear();
            foreach (ITab tab in sortedTabs)
            {
                _currentTabs.Add(tab.TabId, tab);
            }
        }

        /// <summary>
        /// A fresh sorted copy on each read, ordered by TabIndexComparer. Later changes to the
        /// dictionary do not affect a list already returned.
        /// </summary>
        internal IEnumerable<ITab> SortedTabList
        {
            get
            {
                List<ITab> tabs = new List<ITab>(_currentTabs.Values);
                tabs.Sort(new TabIndexComparer());
                return tabs;
            }
        }

        /// <summary>
        /// Compares the ServiceId of the first tab in dictionary order with the GUID of the active
        /// connection, so an active connection is required when tabs exist. An empty dictionary
        /// returns false.
        /// </summary>
        private bool IsSameSystem()
        {
            if (_currentTabs.Count > 0)
            {
                ITab firstTab = _currentTabs.FirstOrDefault().Value;
                if (firstTab.ServiceId == ((ILandscapeItem)RuntimeServices.Connections.ActiveConnection.LandscapeService).GUID)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Leaves out tabs whose NodeId carries one of the listed prefixes, content nodes, and
        /// plain URL tabs. For each other tab, the node is looked up on its connection. A node that
        /// exists and matches is kept. Otherwise the tab is relinked to a single node that matches
        /// its canvas type and URL, or added to ambiguousTabs when several nodes match. Failing
        /// that, it gets the node's URL or falls back to URL navigation with the "QL:" prefix. All
        /// changes are made in memory only.
        /// </summary>
        internal async Task CheckAndRepairPinnedTabs(List<ITab> tabs, Dictionary<ITab, List<Node>> ambiguousTabs)
        {
            foreach (ITab tab in tabs)
            {
                if (!tab.NodeId.StartsWith("QL:") && !tab.NodeId.StartsWith("OBN:") && !tab.NodeId.StartsWith("mutable#") && !tab.NodeId.StartsWith("SYNTH:") && !tab.NodeId.StartsWith("WPF:") && !ContentNodeEnum.IsEqual(tab.NodeId) && tab.CanvasType != CanvasAppType.Url)
                {
                    Connection connection = RuntimeServices.Connections.FindConnectionById(tab.ServiceId);
                    // A tab whose ServiceId names no known connection is left unchanged.
                    if (connection != null)
                    {
                        Node node = await connection.Backend.FindNode(tab.NodeId);
                        if (node != null)
                        {
                            if (!node.Matches(tab.CanvasType, tab.Url))
                            {
                                List<Node> matchingNodes = connection.Backend.FindMatchingNodes(tab.CanvasType, tab.Url);
                                if (matchingNodes.Count > 0)
                                {
                                    string message = "Pinned tab '" + tab.Title + "': URL didn't match node '" + node.Id + "'. ";
                                    if (matchingNodes.Count == 1)
                                    {
                                        tab.NodeId = matchingNodes[0].Id;
                                        message = message + "Assigned matching node '" + tab.NodeId + "'.";
                                    }
                                    else
                                    {
                                        ambiguousTabs.Add(tab, matchingNodes);
                                        message += "Found several matching nodes. Let user choose later.";
                                    }
                                    Log.Warn(message);
                                }
                                else if (tab.CanvasType == node.CanvAppType)
                                {
                                    tab.Url = node.Url;
                                }
                                else
                                {
                                    // With the "QL:" prefix the tab is treated as plain URL
                                    // navigation, and the next repair pass skips it.
                                    tab.NodeId = "QL:" + tab.NodeId;
                                    Log.Warn("Pinned tab '" + tab.Title + "': URL didn't match node '" + node.Id + "' and no other matching node was found. Falling back to plain URL navigation.");
                                }
                            }
                        }
                        else
                        {
                            List<Node> matchingNodes = connection.Backend.FindMatchingNodes(tab.CanvasType, tab.Url);
                            if (matchingNodes.Count > 0)
                            {
                                string message = "Pinned tab '" + tab.Title + "': Old node '" + tab.NodeId + "' not found. ";
                                if (matchingNodes.Count == 1)
                                {
                                    tab.NodeId = matchingNodes[0].Id;
                                    message = message + "Assigned matching node '" + tab.NodeId + "'.";
                                }
                                else
                                {
                                    ambiguousTabs.Add(tab, matchingNodes);
                                    message += "Found several matching nodes. Let user choose later.";
                                }
                                Log.Warn(message);
                            }
                            else
                            {
                                tab.NodeId = "QL:" + tab.NodeId;
                                Log.Warn("Pinned tab '" + tab.Title + "': Old node '" + tab.NodeId + "' not found and no other matching node was found. Falling back to plain URL navigation.");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a tab from a Tabs row joined with the Connections, Urls, FavIcons and Nodes rows.
        /// A missing linked row only leaves its fields unset, for example CanvasType stays None, so
        /// the method never returns null. Enum.Parse throws when the stored Type or CanvasAppType
        /// string is not a known name.
        /// </summary>
        internal async Task<ITab> ConvertTabRecord(TabsRecord tabRecord)
        {
            Tab tab = new Tab();
            tab.TabId = tabRecord.TabId;
            tab.Type = (TabType)Enum.Parse(typeof(TabType), tabRecord.Type);
            tab.CanvasType = CanvasAppType.None;
            tab.IsPinned = tabRecord.Pinned;
            tab.Current = Convert.ToBoolean(tabRecord.Selected);
            // The custom title flag is derived from whether the stored custom title is set.
            tab.IsCustomTitle = tabRecord.CustomTitle.IsSet();
            tab.CustomTitle = tabRecord.CustomTitle;
            ConnectionsRecord connectionRecord = await SqliteWrapper.Instance.Connections.GetRecordForConnection(tabRecord.ConnectionId);
            if (connectionRecord != null)
            {
                tab.ServiceId = connectionRecord.ServiceId;
            }
            UrlsRecord urlRecord = await SqliteWrapper.Instance.Urls.GetRecordForUrl(tabRecord.UrlId, false);
            if (urlRecord != null)
            {
                tab.Title = urlRecord.Title;
                tab.Url = urlRecord.Url;
                tab.CanvasType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), urlRecord.CanvasAppType);
                tab.Postbody = urlRecord.Postbody;
                FavIconsRecord favIconRecord = await SqliteWrapper.Instance.FavIcons.GetRecordForId(urlRecord.FavIconId);
                if (favIconRecord != null)
                {
                    tab.IconPath = favIconRecord.IconPath;
                }
            }
            // The row holds the numeric key of the Nodes row. The tab receives that row's NodeId
            // string.
            NodesRecord nodeRecord = await SqliteWrapper.Instance.Nodes.GetRecordForNodeById(tabRecord.NodeId);
            if (nodeRecord != null)
            {
                tab.NodeId = nodeRecord.NodeId;
            }
            return tab;
        }

        /// <summary>
        /// Stricter than ConvertTabRecord: it returns null when the connection, URL or node row is
        /// missing, and GetRecentlyClosedTabs then deletes the record. A restored closed tab is
        /// never pinned and has no custom title, and its icon comes from the favicon fields joined
        /// into the URL row.
        /// </summary>
        internal async Task<ITab> ConvertClosedTabRecord(ClosedTabsRecord closedTabRecord)
        {
            Tab tab = new Tab();
            tab.TabId = closedTabRecord.TabId;
            tab.Type = (TabType)Enum.Parse(typeof(TabType), closedTabRecord.Type);
            tab.CanvasType = CanvasAppType.None;
            tab.IsPinned = false;
            tab.Current = Convert.ToBoolean(closedTabRecord.Selected);
            tab.IsCustomTitle = false;
            tab.CustomTitle = "";
            ConnectionsRecord connectionRecord = await SqliteWrapper.Instance.Connections.GetRecordForConnection(closedTabRecord.ConnectionId);
            if (connectionRecord != null)
            {
                tab.ServiceId = connectionRecord.ServiceId;
            }
            else
            {
                return null;
            }
            UrlsRecord urlRecord = await SqliteWrapper.Instance.Urls.GetRecordForUrl(closedTabRecord.UrlId, true);
            if (urlRecord != null)
            {
                tab.Title = urlRecord.Title;
                tab.Url = urlRecord.Url;
                tab.CanvasType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), urlRecord.CanvasAppType);
                tab.Postbody = urlRecord.Postbody;
                tab.IconPath = urlRecord.sJoinedFavIconPath;
                tab.IconBase64 = urlRecord.sJoinedFavIconBase64;
            }
            else
            {
                return null;
            }
            NodesRecord nodeRecord = await SqliteWrapper.Instance.Nodes.GetRecordForNodeById(closedTabRecord.NodeId);
            if (nodeRecord != null)
            {
                tab.NodeId = nodeRecord.NodeId;
            }
            else
            {
                return null;
            }
            return tab;
        }

        /// <summary>
        /// When the tab needs a URL update, this method finds or creates the FavIcons, Urls and
        /// Nodes rows and links their IDs. Otherwise it reuses the Url and Node IDs of the existing
        /// row. It returns an unsaved TabsRecord, and the caller chooses between Insert and Update.
        /// </summary>
        private async Task<TabsRecord> CreateRecordFromTab(ITab tab, TabsRecord existingTabRecord)
        {
            UrlsRecord urlRecord = new UrlsRecord();
            NodesRecord nodeRecord = new NodesRecord();
            FavIconsRecord favIconRecord = new FavIconsRecord();
            if (tab.NeedUrlUpdate)
            {
                if (tab.IconPath.IsSet() || tab.IconBase64.IsSet())
                {
                    string iconPath = tab.IconPath;
                    string iconBase64 = tab.IconBase64;
                    if (iconPath.IsSet())
                    {
                        if (Uri.IsWellFormedUriString(iconPath, UriKind.Absolute))
                        {
                            Uri iconUri = new Uri(iconPath);
                            iconPath = iconUri.GetLeftPart(UriPartial.Path);
                        }
                        favIconRecord = await SqliteWrapper.Instance.FavIcons.GetRecordForIconPath(iconPath);
                    }
                    else if (iconBase64.IsSet())
                    {
                        favIconRecord = await SqliteWrapper.Instance.FavIcons.GetRecordForBase64(iconBase64);
                    }
                    if (favIconRecord == null)
                    {
                        FavIconsRecord newFavIconRecord = new FavIconsRecord();
                        newFavIconRecord.Base64 = iconBase64.IsSet() ? iconBase64 : "";
                        newFavIconRecord.IconPath = iconPath.IsSet() ? iconPath : "";
                        // A path that is not an absolute URI is stored as a resource key, and any
                        // Base64 for it is dropped below.
                        newFavIconRecord.IsResourceKey = iconPath.IsSet() && !Uri.IsWellFormedUriString(iconPath, UriKind.Absolute);
                        newFavIconRecord.Timestamp = DateTime.UtcNow;
                        if (newFavIconRecord.IsResourceKey && newFavIconRecord.Base64.IsSet())
                        {
                            newFavIconRecord.Base64 = "";
                        }
                        await SqliteWrapper.Instance.FavIcons.Insert(newFavIconRecord, false);
                        favIconRecord = newFavIconRecord;
                    }
                    else
                    {
                        // The existing row is updated with the new values, including the
                        // resource-key flag. A value that is not set never overwrites a stored
                        // one.
                        favIconRecord.IsResourceKey = iconPath.IsSet() && !Uri.IsWellFormedUriString(iconPath, UriKind.Absolute);
                        if (iconBase64.IsSet() && favIconRecord.Base64 != iconBase64)
                        {
                            favIconRecord.Base64 = iconBase64;
                        }
                        if (iconPath.IsSet() && favIconRecord.IconPath != iconPath)
                        {
                            favIconRecord.IconPath = iconPath;
                        }
                        if (favIconRecord.IsResourceKey && favIconRecord.Base64.IsSet())
                        {
                            favIconRecord.Base64 = "";
                        }
                        await SqliteWrapper.Instance.FavIcons.Update(favIconRecord, true);
                    }
                }
                urlRecord.UserId = SqliteWrapper.Instance.ActiveUserId;
                urlRecord.ConnectionId = SqliteWrapper.Instance.ActiveConnectionId;
                urlRecord.FavIconId = favIconRecord != null ? favIconRecord.Id : -1L;
                urlRecord.Url = tab.Url;
                urlRecord.Title = tab.Title;
                urlRecord.CanvasAppType = tab.CanvasType.ToString();
                urlRecord.Hidden = false;
                urlRecord.Unbound = false;
                urlRecord.VisitCount = 1L;
                urlRecord.ProofSample = "";
                urlRecord.Postbody = "";
                urlRecord.Param = "";
                urlRecord.Timestamp = DateTime.UtcNow;
                if (tab.Postbody.IsSet())
                {
                    string dummyUrlPrefix = "http://dummy/dummy?";
                    string postbody = dummyUrlPrefix + tab.Postbody;
                    UrlTools.RemoveSessionParams(ref postbody);
                    postbody = postbody.Substring(dummyUrlPrefix.Length);
                    urlRecord.Postbody = postbody;
                }
                // TryAddUrl returns the record to use, which can be an existing row. Its Id, not
                // the Id of the record built above, links the node and the tab.
                urlRecord = await HistoryManager.TryAddUrl(urlRecord, tab.NodeId, false);
                nodeRecord = await SqliteWrapper.Instance.Nodes.GetRecordForNode(urlRecord.Id, false, false);
                if (nodeRecord == null)
                {
                    // A Nodes row is created only when none exists for this URL row yet.
                    NodesRecord newNodeRecord = new NodesRecord(urlRecord.Id, tab.NodeId, false);
                    newNodeRecord.UserId = SqliteWrapper.Instance.ActiveUserId;
                    newNodeRecord.ConnectionId = SqliteWrapper.Instance.ActiveConnectionId;
                    newNodeRecord.Unbound = false;
                    newNodeRecord.Timestamp = DateTime.UtcNow;
                    await SqliteWrapper.Instance.Nodes.Insert(newNodeRecord, false);
                    nodeRecord = newNodeRecord;
                }
            }
            else if (existingTabRecord != null)
            {
                urlRecord.Id = existingTabRecord.UrlId;
                nodeRecord.Id = existingTabRecord.NodeId;
            }
            return new TabsRecord()
            {
                TabId = tab.TabId,
                ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
                UserId = existingTabRecord != null ? existingTabRecord.UserId : SqliteWrapper.Instance.ActiveUserId,
                SessionId = SqliteWrapper.Instance.SessionId,
                UrlId = urlRecord.Id,
                NodeId = nodeRecord.Id,
                CustomTitle = tab.CustomTitle.IsSet() ? tab.CustomTitle : "",
                Pinned = tab.IsPinned,
                Type = tab.Type.ToString(),
                Selected = tab.Current,
                SortIndex = tab.SortIndex,
                Timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Runs the import from ".tabs" files once. It returns false when the migration record and
        /// the Tabs table both exist, when the folder is missing, or when a migration log is
        /// already there. It returns true after scanning the folder, even when no tab was imported.
        /// The migration record is written in every case except a missing folder.
        /// </summary>
        public static async Task<bool> MigrateTabs()
        {
            using (new Footprint())
            {
                MigrationsRecord migrationRecord = await SqliteWrapper.Instance.Migrations.GetRecordForTableName(SqliteWrapper.Instance.Tabs.Table);
                if (migrationRecord != null && SqliteWrapper.Instance.Tabs.TableExists)
                {
                    Log<Ambits.Runtime>.Infrastructure("Migration Record and tabs table found in SQLite database. Migration already done.");
                    return false;
                }
                string migrationFile = Path.Combine(_tabsFolder, "__migrationLog.txt");
                if (Directory.Exists(_tabsFolder))
                {
                    List<string> listOfTabFiles = Directory.EnumerateFiles(_tabsFolder, "*.tabs", SearchOption.TopDirectoryOnly).ToList();
                    // The log file counts as proof of an earlier migration. Only the missing
                    // database record is added, and no file is read again.
                    if (File.Exists(migrationFile))
                    {
                        Log<Ambits.Runtime>.Verbose("Migration of pinned tabs already done.");
                        if (migrationRecord == null)
                        {
                            migrationRecord = new MigrationsRecord(SqliteWrapper.Instance.Tabs.Table);
                            await SqliteWrapper.Instance.Migrations.Insert(migrationRecord, false);
                        }
                        return false;
                    }
                    Log<Ambits.Runtime>.Infrastructure(string.Format("Do migration of {0} tab files.", listOfTabFiles.Count()));
                    int countOfAllPinnedTabs = 0;
                    string migrationLog = "";
                    foreach (string tabFile in listOfTabFiles)
                    {
                        FileInfo fileInfo = new FileInfo(tabFile);
                        migrationLog = migrationLog + fileInfo.FullName + "\n";
                        using (FileStream fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (StreamReader streamReader = new StreamReader(fs))
                            {
                                XmlDocument tabDocument = new XmlDocument();
                                // With no resolver, external entities and DTD references in the
                                // file are not fetched.
                                tabDocument.XmlResolver = null;
                                tabDocument.Load(streamReader);
                                // The document is already held in memory. Closing the reader and
                                // the stream here releases the file before File.Delete below.
                                streamReader.Close();
                                fs.Close();
                                bool deleteFile = true;
                                XmlNode tabCollection = tabDocument.SelectSingleNode("/tabs");
                                if (tabCollection != null && tabCollection.Attributes != null)
                                {
                                    XmlAttribute versionAttribute = tabCollection.Attributes["version"];
                                    // Only version "2.0" files are parsed. Files of any other
                                    // version, or without a tabs root, are deleted unread.
                                    if (versionAttribute.Value == "2.0")
                                    {
                                        ParseResult parseResult = await ParseTabsAndAddToDb(tabCollection);
                                        migrationLog += parseResult.Log;
                                        migrationLog += string.Format("\n\nCount of merged tabs: {0}", parseResult.Count);
                                        countOfAllPinnedTabs += parseResult.Count;
                                        // A file is kept only when at least one of its tabs was
                                        // imported.
                                        deleteFile = parseResult.Count <= 0;
                                    }
                                }
                                if (deleteFile)
                                {
                                    migrationLog = migrationLog + "\n\nDelete tab file " + tabFile;
                                    File.Delete(tabFile);
                                }
                                migrationLog += "\n\n-------------------------------------\n\n";
                            }
                        }
                    }
                    if (countOfAllPinnedTabs > 0)
                    {
                        Log<Ambits.Runtime>.Infrastructure(string.Format("Successfully migrated {0} pinned tabs. Created log file {1}", countOfAllPinnedTabs, migrationFile));
                        File.WriteAllText(migrationFile, migrationLog + string.Format("Migration done\nTimestamp: {0}\nCount of all merged tabs: {1}", DateTime.Now, countOfAllPinnedTabs));
                    }
                    else if (listOfTabFiles.Count == 0)
                    {
                        Log<Ambits.Runtime>.Infrastructure("Tabs folder is empty. No migration needed. Create log file");
                        File.WriteAllText(migrationFile, migrationLog + string.Format("No tabs found - no migration needed.\nTimestamp: {0}", DateTime.Now));
                    }
                    else
                    {
                        Log<Ambits.Runtime>.Verbose("No pinned tabs were found or something went wrong. We migrated 0 pinned tabs");
                    }
                    migrationRecord = new MigrationsRecord(SqliteWrapper.Instance.Tabs.Table);
                    await SqliteWrapper.Instance.Migrations.Insert(migrationRecord, false);
                    // ParseTabsAndAddToDb sets these shared IDs for each tab, so they are reset
                    // here to keep them from leaking into later store operations.
                    SqliteWrapper.Instance.ActiveConnectionId = -1L;
                    SqliteWrapper.Instance.ActiveUserId = -1L;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Imports each pinned child element as a Tabs row, with its Url, Node and FavIcon rows. A
        /// tab is skipped when it is not pinned, when its ID already exists, or when its service,
        /// client or user is missing or unknown, and each skip is noted in the log. The result
        /// holds the number of tabs inserted and the log text.
        /// </summary>
        private static async Task<ParseResult> ParseTabsAndAddToDb(XmlNode tabCollection)
        {
            int counter = 0;
            string migrationLog = "";
            string timestampstring = tabCollection.Attributes["timestamp"].Value;
            foreach (XmlNode tabNode in tabCollection.ChildNodes)
            {
                string id = tabNode.GetAttribute("id");
                string connection = tabNode.GetAttribute("connection");
                string serviceId = tabNode.GetAttribute("serviceId");
                string client = tabNode.GetAttribute("client");
                string user = tabNode.GetAttribute("user");
                string userHash = tabNode.GetAttribute("userId");
                string nodeId = tabNode.GetAttribute("nodeId");
                string title = tabNode.GetAttribute("title");
                string isCustomTitle = tabNode.GetAttribute("isCustomTitle");
                string customTitle = tabNode.GetAttribute("customTitle");
                string url = tabNode.GetAttribute("url");
                string postbody = tabNode.GetAttribute("postbody");
                string favicon = tabNode.GetAttribute("favicon");
                string type = tabNode.GetAttribute("type");
                string canvastype = tabNode.GetAttribute("canvastype");
                string pinned = tabNode.GetAttribute("pinned");
                string current = tabNode.GetAttribute("current");
                // Every tab takes the timestamp of the whole file, parsed with the fixed pattern
                // yyyyMMdd_HHmmss. A value in another form throws a FormatException.
                DateTime timestamp = DateTime.ParseExact(timestampstring, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                migrationLog = migrationLog + "\n  id = " + id;
                migrationLog = migrationLog + "\n  connection = " + connection;
                migrationLog = migrationLog + "\n  serviceId = " + serviceId;
                migrationLog = migrationLog + "\n  client = " + client;
                migrationLog = migrationLog + "\n  nodeId = " + nodeId;
                migrationLog = migrationLog + "\n  title = " + title;
                migrationLog = migrationLog + "\n  isCustomTitle = " + isCustomTitle;
                migrationLog = migrationLog + "\n  customTitle = " + customTitle;
                migrationLog = migrationLog + "\n  url = " + url;
                migrationLog = migrationLog + "\n  favicon = " + favicon;
                migrationLog = migrationLog + "\n  type = " + type;
                migrationLog = migrationLog + "\n  canvastype = " + canvastype;
                migrationLog = migrationLog + "\n  pinned = " + pinned;
                migrationLog = migrationLog + "\n  current = " + current;
                migrationLog = migrationLog + "\n  userHash = " + userHash;
                migrationLog += string.Format("\n  timestamp (UTC) = {0}", timestamp);
                migrationLog += "\n  ....\n";
                // Convert.ToBoolean accepts only "True" or "False" in any casing. Any other text
                // throws, and an empty value counts as false.
                bool isPinned = Convert.ToBoolean(pinned);
                if (!isPinned)
                {
                    migrationLog += "Skip tab => it is not pinned.\n";
                    continue;
                }
                TabsRecord existingTabRecord = await SqliteWrapper.Instance.Tabs.GetTabRecordForTabId(id);
                if (existingTabRecord != null)
                {
                    migrationLog += "Skip tab => Tab ID already exists in table.\n";
                    continue;
                }
                if (user.IsSet() && !userHash.IsSet())
                {
                    // Older files carry only the user name, so the hash is computed from its
                    // lower-case form for the lookup in the Users table.
                    userHash = user.ToLowerInvariant().Sha512();
                }
                if (connection == SyntheticRuntime.WEB_CONNECTION.Name && !nodeId.StartsWith("QL:"))
                {
                    // Tabs of the web connection are marked for plain URL navigation, the same as
                    // the "QL:" prefix used by CheckAndRepairPinnedTabs.
                    nodeId = "QL:" + nodeId;
                }
                if (!serviceId.IsSet() || !client.IsSet() || !userHash.IsSet())
                {
                    migrationLog += "Skip tab => serviceId, client or userId is not set and therefore tab cannot be reused.\n";
                    continue;
                }
                if (serviceId.IsSet() && client.IsSet())
                {
                    ConnectionsRecord connectionRecord = await SqliteWrapper.Instance.Connections.GetRecordForConnection(serviceId, client);
                    if (connectionRecord == null)
                    {
                        migrationLog += "Skip tab => Connection not found.\n";
                        continue;
                    }
                    // Set on the shared wrapper because TryAddUrl and the inserts below read the
                    // active connection and user from it.
                    SqliteWrapper.Instance.ActiveConnectionId = connectionRecord.Id;
                }
                if (userHash.IsSet())
                {
                    UsersRecord userRecord = await SqliteWrapper.Instance.Users.GetRecordForUserHash(userHash);
                    if (userRecord == null)
                    {
                        migrationLog += "Skip tab => User not found.\n";
                        continue;
                    }
                    SqliteWrapper.Instance.ActiveUserId = userRecord.Id;
                }
                FavIconsRecord favIconRecord = await SqliteWrapper.Instance.FavIcons.GetRecordForIconPath(favicon);
                if (favIconRecord == null && favicon.IsSet())
                {
                    FavIconsRecord newfavIconRecord = new FavIconsRecord()
                    {
                        Base64 = "",
                        IconPath = favicon,
                        IsResourceKey = !Uri.IsWellFormedUriString(favicon, UriKind.Absolute),
                        Timestamp = timestamp
                    };
                    migrationLog += "New FavIcon will be written into FavIcons table.\n";
                    await SqliteWrapper.Instance.FavIcons.Insert(newfavIconRecord, false);
                    favIconRecord = newfavIconRecord;
                }
                // The file timestamp is used for every row created, instead of the current time.
                UrlsRecord urlRecord = new UrlsRecord()
                {
                    UserId = SqliteWrapper.Instance.ActiveUserId,
                    ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
                    FavIconId = favIconRecord != null ? favIconRecord.Id : -1L,
                    Url = url,
                    Title = title,
                    CanvasAppType = canvastype.IsSet() ? canvastype : CanvasAppType.None.ToString(),
                    Hidden = false,
                    Unbound = false,
                    VisitCount = 1L,
                    ProofSample = "",
                    Postbody = postbody.IsSet() ? postbody : "",
                    Param = "",
                    Timestamp = timestamp
                };
                // As in CreateRecordFromTab, the returned record can be an existing URL row, and
                // its Id is the one linked below.
                urlRecord = await HistoryManager.TryAddUrl(urlRecord, nodeId, false);
                migrationLog += string.Format("UrlRecord with id {0} found or created for the pinned tab.", urlRecord.Id);
                NodesRecord nodeRecord = await SqliteWrapper.Instance.Nodes.GetRecordForNode(urlRecord.Id, false, false);
                if (nodeRecord == null)
                {
                    NodesRecord newNodesRecord = new NodesRecord(urlRecord.Id, nodeId, false)
                    {
                        UserId = SqliteWrapper.Instance.ActiveUserId,
                        ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
                        Unbound = false,
                        Timestamp = timestamp
                    };
                    migrationLog += "New Node will be written into Nodes table.\n";
                    await SqliteWrapper.Instance.Nodes.Insert(newNodesRecord, false);
                    nodeRecord = newNodesRecord;
                }
                migrationLog = migrationLog + "Handled Url " + url + " and NodeId " + nodeId + "\n";
                // The same default as the Urls row's.
                if (string.IsNullOrEmpty(canvastype))
                {
                    canvastype = CanvasAppType.None.ToString();
                }
                TabsRecord tabRecord = new TabsRecord()
                {
                    TabId = id,
                    UserId = SqliteWrapper.Instance.ActiveUserId,
                    ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
                    SessionId = "",
                    UrlId = urlRecord.Id,
                    NodeId = nodeRecord.Id,
                    CustomTitle = customTitle.IsSet() ? customTitle : "",
                    Pinned = isPinned,
                    Type = type,
                    Selected = Convert.ToBoolean(current),
                    SortIndex = counter,
                    Timestamp = timestamp
                };
                migrationLog = migrationLog + "New tab with TabId " + id + " will be written into Tabs table.";
                await SqliteWrapper.Instance.Tabs.Insert(tabRecord, false);
                counter++;
            }
            return new ParseResult(counter, migrationLog);
        }

        /// <summary>
        /// Carries the result of one file's import: the number of tabs inserted and the log text
        /// for that file.
        /// </summary>
        private class ParseResult
        {
            public int Count { get; set; }

            public string Log { get; set; }

            public ParseResult(int count, string log)
            {
                Count = count;
                Log = log;
            }
        }
    }
}
