/*
 * Coordinates the connections of several runtimes behind one process-wide object. The constructor
 * registers the instance as the singleton, hands it to the UI callback, and lists the runtimes in
 * a fixed order. Every connection lookup walks the runtimes in that order. ActivateConnection
 * connects a landscape service and subscribes to its logon-finished event, which opens the shell
 * window and runs UI startup. Search providers sit in one cached list that is guarded by a
 * semaphore: ResetSearchProviders clears it and starts a background rebuild, and
 * GetSearchProviders rebuilds it only while it is empty. The Ev* members forward runtime events to
 * the IUiCallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using ConnectionType = com.sap.nw.nwbc.model.api.runtime.ConnectionType;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.login.api;
using com.sap.nw.nwbc.httpruntime.search;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.runtime.implementation.demo;
using com.sap.nw.nwbc.runtime.implementation.search;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.sapguiruntime.core;
using com.sap.nw.nwbc.search.implementation;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.implementation;
using com.sap.nw.nwbc.util.info;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.config.ServiceLandscape;
using System.Windows.Forms;
using com.sap.nw.nwbc.uiutil.implementation;


namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// Acts as the event sink for the runtimes (IRuntimeEvents) and as the single entry point the
    /// UI uses to reach connections, navigation trees, favorites, recents and search providers.
    /// </summary>
    public class FederatedRuntime : IRuntimeEvents
    {
        #region Singleton

        #region Fields

        /// <summary>
        /// Assigned by the constructor, so the most recently constructed instance wins; it is null
        /// until the first construction, and every static helper here that reads INSTANCE depends
        /// on that having happened.
        /// </summary>
        internal static FederatedRuntime _federatedRuntimeSingleton;

        private readonly SessionContextEvents _sessionContextEvents;

        /// <summary>
        /// Sentinel version text that ClientVersion falls back to when the assembly carries no
        /// informational version; IsReleaseBuildVersion compares against it, so changing the text
        /// changes only what is displayed.
        /// </summary>
        internal const string INOFICIALBUILD = "Inofficial Build";

        private string _clientVersion;
        private string _patchLevel;
        private readonly IUiCallback _uiCallback;

        /// <summary>
        /// Counts logon-finished callbacks for the connection being activated;
        /// UnregisterUiCallBackLogonFinshed resets it to 0, and only a callback that finds the
        /// count at 1 after incrementing starts UI startup.
        /// </summary>
        private int __uUICallBackLogonFinished = 0;


        #endregion

        /// <summary>
        /// Plain read of the static field with no lazy creation, so callers get null until a
        /// FederatedRuntime has been constructed.
        /// </summary>
        public static FederatedRuntime INSTANCE
        {
            [DebuggerStepThrough]
            get
            {
                return _federatedRuntimeSingleton;
            }
        }

        #endregion

        #region Fields

        private FavoritesManager _favoritesManager;
        /// <summary>
        /// Creates the manager on the first await and caches it; ActivateConnection sets the field
        /// back to null, so the next call builds a manager for the newly connected system.
        /// </summary>
        public async Task<FavoritesManager> GetFavoritesManager()
        {
            return _favoritesManager ?? (_favoritesManager = await FavoritesManager.Create(this));
        }

        private RecentsManager _recentsManager;
        /// <summary>
        /// Lazily created and cached like the favorites manager, and cleared in ActivateConnection
        /// so that recents are rebuilt after each new connection.
        /// </summary>
        public RecentsManager RecentsManager
        {
            get
            {
                return _recentsManager ?? (_recentsManager = new RecentsManager(this));
            }
        }

        private RecentSystemsManager _recentSystemsManager;
        /// <summary>
        /// Created on first access with no constructor argument; ActivateConnection clears it, so
        /// each new connection starts with a fresh instance.
        /// </summary>
        public RecentSystemsManager RecentSystemsManager
        {
            get
            {
                return _recentSystemsManager ?? (_recentSystemsManager = new RecentSystemsManager());
            }
        }

        private TabManager _tabManager;
        /// <summary>
        /// Lazily created; both ActivateConnection and ResetTabManager null the field, so the next
        /// read returns a new TabManager.
        /// </summary>
        public TabManager TabManager
        {
            get
            {
                return _tabManager ?? (_tabManager = new TabManager());
            }
        }

        #endregion

        /// <summary>
        /// While Value is true, the content-related property setters below skip EvContentChanged.
        /// It starts false; the constructor replaces it with a true instance inside a using block,
        /// and disposal sets it back to false.
        /// </summary>
        private readonly InProcess _runtimeStatesBeingInitialized = new InProcess(false);

        /// <summary>
        /// Union of the persisted temporary connections and every temporary connection seen so far
        /// in Connections; within this class entries are only ever added, and TempConnections
        /// returns this same list instance.
        /// </summary>
        private List<Connection> _tempConnectionsAll = new List<Connection>();
        /// <summary>
        /// Filled once by LoadPersistedTempConnections; its contents are copied into
        /// _tempConnectionsAll on the first read of TempConnections.
        /// </summary>
        private List<Connection> _tempConnectionsPersisted = new List<Connection>();
        /// <summary>
        /// Order matters: HttpRuntime is added first, then the optional demo runtime,
        /// SyntheticRuntime and SapGuiRuntime, and lookups return the first match in that order.
        /// </summary>
        private readonly List<Runtime> _runtimes = new List<Runtime>();

        /// <summary>
        /// Landscape entries created by MixinBackendSearchProvider; RemoveMixedInSearchProviders
        /// removes each one from the landscape and then clears this list.
        /// </summary>
        private List<LandscapeServiceSearchProvider> _mixedInServices = new List<LandscapeServiceSearchProvider>();
        /// <summary>
        /// Cached result of GetSearchProviders; an empty list is the signal to rebuild, so clearing
        /// it is how ResetSearchProviders forces a fresh build.
        /// </summary>
        private readonly List<SearchProvider> _searchProviders = new List<SearchProvider>();
        // held while the list of search providers is cleared or built
        private readonly System.Threading.SemaphoreSlim _searchProvidersLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Initialisation order: singleton, callback, session events, whitelist delegate, runtimes,
        /// config flags, login delegate. The runtimes must be registered before the config flags
        /// are read, because those setters act on HttpRuntime.
        /// </summary>
        public FederatedRuntime(IUiCallback uiCallback)
        {
            _federatedRuntimeSingleton = this; // cannot use INSTANCE here because we have to store callback before
            _uiCallback = uiCallback;
            // Gives the callback a reference to this instance before any runtime is initialised,
            // so callbacks raised during the later initialisation can reach the runtime.
            _uiCallback.SetRuntime(this);

            _sessionContextEvents = new SessionContextEvents();

            ShellApiLog.Instance.LogMethodCall("StartNWBC");

            // set whitelist delegate
            Connection.CheckAgainstWhitelist = delegate(Connection connection, string url)
            {
                // Every Connection URL check is routed through the client whitelist; note that
                // SecurityUtil takes the URL first and the connection second, the reverse of the
                // delegate's parameter order.
                return SecurityUtil.IsUrlOkUsingNwbcWhitelist(url, connection);
            };


            // add runtime instance, add to event in HttpRuntime.Init, add into TempConnections-Getter
            _runtimes.Add(HttpRuntime.INSTANCE);
            // HttpRuntime receives this instance as its event target together with the shared
            // session context events, so its events arrive in the Ev* methods below.
            HttpRuntime.INSTANCE.Init(this, _sessionContextEvents);

            // The demo work-center runtime is registered only when the demo switch returns true;
            // otherwise its connections appear in no lookup.
            if (CustomWorkcenters.Demo_ShowDemoWorkcenters())
            {
                _runtimes.Add(CustomWorkcenters.INSTANCE);
            }

            _runtimes.Add(SyntheticRuntime.INSTANCE);
            _runtimes.Add(SapGuiRuntime.Instance);
            // The using block holds the initialising flag true while the config flags are applied,
            // so none of the setters calls EvContentChanged during construction; Dispose sets the
            // flag back to false afterwards.
            using (_runtimeStatesBeingInitialized = new InProcess(true))
            {
                InitializeRuntimeStatesFromConfig();
            }
            // Built after the runtimes are initialised; ActivateConnection passes this delegate to
            // each non-Fiori HTTP connection before it connects.
            GetLoginScreen = new GetLoginUi(uiCallback.GetLoginUi);
        }

        /// <summary>
        /// Applies config values through the property setters. When called after construction the
        /// initialising flag is false, so each flag that actually changes triggers
        /// EvContentChanged, which can run more than once in a single call.
        /// </summary>
        public void InitializeRuntimeStatesFromConfig()
        {
            // The direct bool cast needs the property to hold a value; the next two properties are
            // null-checked and are left unchanged when the config returns null.
            MixRemoteFavoritesIntoNavigationTree = (bool)NwbcConfig.INSTANCE.GetSinglePropertyValue(CfgEnums.MIXIN_SERVREMOTEFAV_INTONAVTREE);

#pragma warning disable 618
            MixRemoteFavoritesIntoMenuTree = (bool)NwbcConfig.INSTANCE.GetSinglePropertyValue(CfgEnums.MIXIN_SERVREMOTEFAV_INTOMENUTREE);
#pragma warning restore 618

            object showBackendTechnicalNames =
                NwbcConfig.INSTANCE.GetSinglePropertyValue(
                    CfgEnums.SHOW_TECHNICAL_NAMES_IN_BACKENDPAGE);
            if (showBackendTechnicalNames != null)
            {
                ShowTechnicalNames = (bool)showBackendTechnicalNames;
            }

            object useSapMenuTreeInsteadOfRoleTree =
                NwbcConfig.INSTANCE.GetSinglePropertyValue(
                    CfgEnums.USE_SAPMENU_INSTEADOF_ROLETREE);
            if (useSapMenuTreeInsteadOfRoleTree != null)
            {
                UseSapMenuTreeInsteadOfRoleTree = (bool)useSapMenuTreeInsteadOfRoleTree;
            }

            // Disable autopublish of NWBC properties
            var showNwbcConfig =
                (bool)NwbcConfig.INSTANCE.GetSinglePropertyValue(CfgEnums.SHOW_NWBC_CONFIG);
            // The HIDDEN custom attribute of ALLOW_FRONTEND_CONFIGURATION is set to the
            // SHOW_NWBC_CONFIG value, so that property's visibility follows that setting through
            // the temporary, global attribute setter.
            NwbcConfig.INSTANCE.SetTemporarelyPropertyAttributeGlobal(CfgEnums.ALLOW_FRONTEND_CONFIGURATION, CfgUtil.CustomAttributeID.HIDDEN, showNwbcConfig);
        }

        /// <summary>
        /// Provides the language key defined by shell logon for static translation refills before login.
        /// </summary>
        public static string LoginLanguageForTranslationRefill
        {
            get
            {
                // loggedIn is used only for the log line. The returned value is the one set most
                // recently, either through the setter or taken here from the primary connection.
                bool loggedIn = INSTANCE.IsLoggedIn();
                var langParam = "";
                // When the primary connection has a language, it overwrites the stored value, so
                // later reads without a primary connection keep returning that language.
                if (INSTANCE.ActivePrimaryConnection != null && INSTANCE.ActivePrimaryConnection.Language.IsSet())
                {
                    _loginLang = INSTANCE.ActivePrimaryConnection.Language;
                    langParam = " Language=" + _loginLang;
                }

                Log<Ambits.Runtime>.Verbose(loggedIn ? "LoggedIn" : "NotLoggedIn", langParam);

                return _loginLang;
            }
            set
            {
                _loginLang = value;
            }
        }

        /// <summary>
        /// Shared by all reads of LoginLanguageForTranslationRefill; it stays empty until the
        /// setter runs or a primary connection with a language is seen.
        /// </summary>
        private static string _loginLang = "";

        internal IUiCallback UiCallback
        {
            get { return _uiCallback; }
        }

        public SessionContextEvents SessionContextEvents
        {
            get { return _sessionContextEvents; }
        }

        /// <summary>
        /// ActiveConnections also includes connections that are neither OFFLINE nor ONLINE, so this
        /// checks for ONLINE explicitly; with no active connections the result is false.
        /// </summary>
        public bool IsStarted
        {
            get
            {
                foreach (var conn in ActiveConnections)
                {
                    if (conn.Status.State == ConnectionState.ONLINE)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        #region Client Version;


        /// <summary>
        /// Read once from the executing assembly's informational version attribute and then cached;
        /// when the attribute is missing, or gives a value IsSet rejects, the sentinel is cached
        /// instead.
        /// </summary>
        public virtual string ClientVersion
        {
            get
            {
                if (!_clientVersion.IsSet())
                {
                    object[] versionAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                    if (versionAttributes.Length > 0)
                    {
                        var info = versionAttributes[0] as AssemblyInformationalVersionAttribute;
                        if (info != null)
                            _clientVersion = info.InformationalVersion;
                    }

                    if (!_clientVersion.IsSet())
                    {
                        _clientVersion = INOFICIALBUILD;
                    }
                }
                return _clientVersion;
            }
        }

        /// <summary>
        /// False for the sentinel and for any version text containing "COR"; every other version
        /// counts as a release build.
        /// </summary>
        public bool IsReleaseBuildVersion
        {
            get
            {
                if (ClientVersion.Equals(INOFICIALBUILD) || ClientVersion.Contains("COR"))
                {
                    return false;
                }
                return true;

            }

        }
        /// <summary>
        /// Cached after the first read, like ClientVersion, but the fallback is applied only when
        /// no attribute value was found at all (null), not when the value is merely empty.
        /// </summary>
        public virtual string PatchLevel
        {
            get
            {
                if (_patchLevel == null)
                {
                    object[] patchLevelAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyPatchLevelAttribute), false);
                    if (patchLevelAttributes.Length > 0)
                    {
                        var info = patchLevelAttributes[0] as AssemblyPatchLevelAttribute;
                        if (info != null)
                            _patchLevel = info.PatchLevel;
                    }
                    if (_patchLevel == null)
                    {
                        _patchLevel = "Unknown Patch Level";
                    }
                }
                return _patchLevel;
            }
        }

        #endregion Client Version

        /// <summary>
        /// Scans every runtime's connections for the first one whose landscape GUID equals
        /// serviceID and handles only that match; returns null, after logging, when no runtime has
        /// one.
        /// </summary>
        public async Task<Connection> ActivateConnection(string serviceID, CanvasWindowId windowId, SncSsoLogonMode sncssoMode = SncSsoLogonMode.Disabled)
        {
            using (new Footprint(null, "ServiceID=", serviceID))
            {
                try
                {
                    foreach (Runtime runtime in _runtimes)
                    {
                        foreach (Connection connection in runtime.Connections)
                        {
                            if (connection.LandscapeService.GUID == serviceID)
                            {
                                // An ONLINE connection is returned as it is, unless it is FIORI or
                                // SyntheticBackend; those two types are connected again even when
                                // already ONLINE.
                                if (connection.Status.State == ConnectionState.ONLINE)
                                {
                                    if (!connection.Type.Equals(ConnectionType.FIORI) && !connection.Type.Equals(ConnectionType.SyntheticBackend))
                                    {
                                        return connection;
                                    }
                                }

                                Log<Ambits.Runtime>.Verbose("Connecting...");

                                // The handler is attached before Connect so the logon-finished
                                // event raised during Connect is caught; each exit path below
                                // detaches it again.
                                connection.UICallBackLogonFinished += new Connection.LogonFinished(ConnectionOnUiCallBackLogonFinished);
                                // The connection is cleared, then the cached managers are dropped,
                                // so favorites, recents, recent systems and tabs are rebuilt
                                // lazily for the connection being activated.
                                connection.ClearAll();

                                _favoritesManager = null;
                                _recentsManager = null;
                                _recentSystemsManager = null;
                                _tabManager = null;

                                // Only non-Fiori HTTP connections whose type is neither FIORI nor
                                // SyntheticBackend receive the login screen delegate; other
                                // connections keep whatever delegate they had.
                                if (connection is HttpConnection httpConnection && !httpConnection.IsFiori)
                                {
                                    if (!httpConnection.Type.Equals(ConnectionType.FIORI) && !httpConnection.Type.Equals(ConnectionType.SyntheticBackend))
                                    {
                                        // this is to pass the new login screen generation delegate to the connection
                                        httpConnection.GetLoginScreen = GetLoginScreen;
                                    }
                                }

                                try
                                {
                                    // If Connect throws, the handler is detached and the
                                    // logon-finished counter is reset before the exception is
                                    // rethrown unchanged.
                                    await connection.Connect(sncssoMode, windowId);
                                }
                                catch
                                {
                                    UnregisterUiCallBackLogonFinshed(connection);
                                    throw;
                                }

                                if (connection.Status.State == ConnectionState.ONLINE)
                                {
                                    Log<Ambits.Runtime>.Verbose("Connected to " + connection.Name);
                                    var systemName = connection.Name;

                                    // After a successful connect the UI callback is told to send
                                    // its init command for this connection before the last-used
                                    // system is recorded.
                                    _uiCallback.SendInitLsapiCommand(connection);

                                    // Because && binds tighter than ||, this reads (HttpConnection
                                    // and not temporary) or SapGuiConnection, so temporary GUI
                                    // connections are recorded as well, while temporary HTTP
                                    // connections are not.
                                    if (connection is HttpConnection
                                        && !connection.IsTemporaryConnection
                                        || connection is SapGuiConnection)
                                    {
                                        // System recents for backend and gui systems only
                                        var sid =
                                            connection.LandscapeService != null &&
                                            connection.LandscapeService.GUID.IsSet()
                                                ? connection.LandscapeService.GUID
                                                : null;
                                        // Stores the landscape GUID, or null when there is no
                                        // landscape service or its GUID is unset; the final true
                                        // argument is passed on to SetSinglePropertyValue.
                                        NwbcConfig.INSTANCE.SetSinglePropertyValue(
                                            CfgEnums.LAST_USED_SYSTEM_ID,
                                            sid, true);

                                        // IsPortal is true only for a BACKEND_EASYACCESS primary
                                        // connection; for that case the easy-access entry is made
                                        // non-visible in the config.
                                        if (IsPortal)
                                        {
                                            NwbcConfig.INSTANCE.SetSapEasyAccessToNonVisible();
                                        }
                                    }
                                }
                                else
                                {
                                    Log<Ambits.Runtime>.Error("Connecting failed!");
                                }

                                // The connection is returned even when it did not reach ONLINE, so
                                // callers must check Status themselves rather than rely on a null
                                // result.
                                UnregisterUiCallBackLogonFinshed(connection);
                                return connection;
                            }
                        }
                    }
                    Log<Ambits.Runtime>.Error("Connection not found.");

                    return null;
                }
                catch (LogonUnsuccessfulException e)
                {
                    // The exception carries its connection, and this catch detaches the handler
                    // from that connection before rethrowing.
                    UnregisterUiCallBackLogonFinshed(e.Connection);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Removal works with a new delegate instance because delegates compare equal when they
        /// share target and method; the counter reset lets the next activation start counting from
        /// zero.
        /// </summary>
        internal void UnregisterUiCallBackLogonFinshed(Connection connection)
        {
            __uUICallBackLogonFinished = 0;
            connection.UICallBackLogonFinished -= new Connection.LogonFinished(ConnectionOnUiCallBackLogonFinished);
        }

        /// <summary>
        /// Runs from the connection's logon-finished event. It clears SecurityUtil's whitelist
        /// cache, starts UI startup without awaiting it, and then detaches itself, which also
        /// resets the counter.
        /// </summary>
        private void ConnectionOnUiCallBackLogonFinished(Connection connection, CanvasWindowId windowId, Task<bool> loadingSystemInfoAndNavtreeTask)
        {
            // the system information brought the connection's whitelist
            SecurityUtil.ClearWhiteList();
            // Trace: the counter goes from 0 to 1, passes the ≤ 1 test and starts UI startup; a
            // second callback arriving before the detach would make it 2 and be skipped.
            __uUICallBackLogonFinished++;
            if (__uUICallBackLogonFinished <= 1)
            {
                // Avoid multiple calls of UUICallback
                UICallBackLogonFinished(windowId, connection.Name, connection, loadingSystemInfoAndNavtreeTask);
            }

            UnregisterUiCallBackLogonFinshed(connection);
        }

        /// <summary>
        /// When no target window is given, one is created. For non-Fiori HTTP connections a
        /// preloading window and busy cursor are shown until the system-info and navigation-tree
        /// task completes, and only then is the shell window created.
        /// </summary>
        private async Task UICallBackLogonFinished(CanvasWindowId windowId, string systemName, Connection connection, Task<bool> loadingSystemInfoAndNavtreeTask)
        {
            var loadingData =
                Translation.Get(
                    NwbcTextID.SH_LOADING_NAVIGATION_DATA_TITLE,
                    systemName);

            if ((windowId == null))
            {
                if (connection is HttpConnection && !(connection as HttpConnection).IsFiori)
                {
                    _uiCallback.SetBusyCursor(true);
                    _uiCallback.ShowPreloadingWindow(loadingData);

                    // The shell window is created only after this task finishes; if the task
                    // faults, the exception leaves this method at this point.
                    await loadingSystemInfoAndNavtreeTask;

                    _uiCallback.SetBusyCursor(false);

                    windowId = await _uiCallback.CreateNewShellWindow();
                    _uiCallback.HidePreloadingWindow();
                }
                else
                {
                    windowId = await _uiCallback.CreateNewShellWindow();
                }
            }

            // The status text stays attached to the window for the whole time StartupFinished runs
            // and is removed when the using block disposes it.
            using (new UiStatus(windowId, loadingData))
            {                
                await _uiCallback.StartupFinished(connection,"");
            }
        }

        /// <summary>
        /// Callback to provide new login screens on demand. Will be passed
        /// to each new connection.
        /// </summary>
        internal GetLoginUi GetLoginScreen { get; set; }



        /// <summary>
        /// Returns the first Connection, which has the same url.
        /// If no url could be found, we try to find the apropriate connection without abapPath.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="connections"> Filter the connections. (Default is all) </param>
        /// <param name="ignoreAbsolutePath"></param>
        /// <param name="includeTempConnections">Defines whether the temp connections should be part of the search or not.</param>
        /// <returns></returns>
        public Connection FindConnectionByUrl(string url, IEnumerable<Connection> connections = null, bool ignoreAbsolutePath = false, bool includeTempConnections = false)
        {
            // A null filter means all runtime connections; temporary connections are searched only
            // when that first pass finds nothing and includeTempConnections is true.
            if (connections == null)
            {
                connections = Connections;
            }

            var result = RuntimeUtil.FindConnectionByUrl(url, connections, ignoreAbsolutePath);
            if (result == null && includeTempConnections)
            {
                result = RuntimeUtil.FindConnectionByUrl(url, FederatedRuntime.INSTANCE.TempConnections, ignoreAbsolutePath);
            }
            return result;
        }

        /// <summary>
        /// Returns <see cref="Connection"/> which matches to the <paramref name="url"/>
        /// and has status <see cref="ConnectionState.ONLINE"/>.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="connections"></param>
        /// <param name="ignoreAbsolutePath"></param>
        /// <returns></returns>
        public Connection FindActiveConnectionByUrl(string url, IEnumerable<Connection> connections = null, bool ignoreAbsolutePath = false)
        {
            // Matches against ActiveConnections, meaning every connection whose state is not
            // OFFLINE, including temporary ones; ONLINE is not required here.
            return RuntimeUtil.FindConnectionByUrl(url, ActiveConnections, ignoreAbsolutePath);
        }

        /// <summary>
        /// Matching ignores the absolute path but not the parameters, so a different client, user
        /// or language on the same host is another sub-connection.
        /// </summary>
        public SubConnection FindSubConnectionByUrl(string url)
        {
            // Scheme, host, port and query take part in the match; the as-cast yields null when
            // the matching connection is not a SubConnection.
            return RuntimeUtil.FindConnectionByUrl(url, SubConnections, UriComponents.SchemeAndServer | UriComponents.Query) as SubConnection;
        }

        #region Context switch

        /// <summary>
        /// Returns null for an unset URL. A local navigation stays on the primary connection unless
        /// that connection is OSS. Otherwise system, session and role contexts may switch to a
        /// sub-connection when switching is allowed, and every other key stays on the primary
        /// connection.
        /// </summary>
        public Connection FindConnectionByContext(RuntimeContextKey contextKey, string currentUrl)
        {
            if (!currentUrl.IsSet())
            {
                return null;
            }

            // Is it not possible to access any other system?
            // No reason to check whether it's a remote navigation:            
            // Anyway, we do not have any swapped connections so we need to fallback to
            // the primary connection.
            if (!IsRemoteNavigation(currentUrl))
            {
                // Without a primary connection there is none to stay on, so null is returned.
                if (ActivePrimaryConnection == null || !ActivePrimaryConnection.Type.Equals(ConnectionType.OSS))
                {
                    return ActivePrimaryConnection;
                }
            }

            // Is it allowed to access any other system?
            bool allowSwitchContext = NwbcConfiguration.Instance
                .GetSinglePropertyValue<bool>(CfgEnums.ALLOW_NAVIGATION_TO_OTHER_SYSTEMS);

            // An OSS primary connection may always switch, whatever
            // ALLOW_NAVIGATION_TO_OTHER_SYSTEMS says; for any other primary connection that config
            // value decides.
            bool reallyAllowSwitchContext = ((ActivePrimaryConnection != null &&
                                   ActivePrimaryConnection.Type.Equals(ConnectionType.OSS)) || 
                                   allowSwitchContext);

            // Decide which context we switch to
            switch (contextKey)
            {
                case RuntimeContextKey.SystemContext:
                case RuntimeContextKey.SessionContext:
                case RuntimeContextKey.RoleContext:
                    // Find the sub-connection by URL
                    if (reallyAllowSwitchContext) // Switch context allowed?
                    {
                        // Optimization: We first try to match the same system for grand children first. This avoids loading the
                        // whole list of all the sub-connections.
                        var systemId = FederatedRuntimeUtil.GetSystemIdFromUrl(currentUrl);
                        // When the URL yields no system ID, the whole sub-connection list is
                        // matched by URL; otherwise HttpRuntime looks the sub-connection up by
                        // system ID directly.
                        if (!systemId.IsSet())
                        {
                            return FindSubConnectionByUrl(currentUrl);
                        }

                        return FindSubConnectionBySID(systemId);
                    }
                    else
                    {
                        return ActivePrimaryConnection;
                    }
            }

            // Reached only for context keys the switch does not list; they always stay on the
            // primary connection, which may be null.
            return ActivePrimaryConnection;
        }

        /// <summary>
        /// Returns false for the configured local registry and navigation-tree hosts, compares
        /// system IDs for GUI URLs, and otherwise treats any URL whose matching active connection
        /// is not the primary connection as remote. Any exception is logged and yields false.
        /// </summary>
        public bool IsRemoteNavigation(string url)
        {
            try
            {
                string navtreeHost = ConfigManager.Instance.ReadValue<string>(ConfigEntry.HTTP_HOST_NAVTREE);
                string registryHost = ConfigManager.Instance.ReadValue<string>(ConfigEntry.HTTP_HOST_LOCAL_REGISTRY);

                // The comparison is exact string equality between the whole URL and each
                // configured host value, so a URL that only starts with such a host does not take
                // this path.
                if (url.Equals(registryHost) || url.Equals(navtreeHost))
                {
                    return false;
                }

                // Is an SAP GUI URL
                if (FederatedRuntimeUtil.IsItSapGuiUrl(ActivePrimaryConnection, url))
                {
                    // We only check the system ID
                    var sapGuiUrl = new SapguiUrl( url );
                    // Only the system ID decides here; if either system ID is null, Equals throws,
                    // the catch below handles it, and the navigation counts as local.
                    return !sapGuiUrl.SystemId.Equals(ActivePrimaryConnection.SystemId);
                }

                // Get the matching connection - if any. This connection can also be a sub connection
                var matchingConn = FindActiveConnectionByUrl( url, null, true );

                // Same connection and NavTree available?
                if (matchingConn == ActivePrimaryConnection)
                {
                    return false;
                }

                // Any other outcome counts as remote, including null, which is returned when no
                // active connection matches the URL.
                return true;
            }
            catch (Exception exception)
            {
                Log.Verbose("Failed to identify whether it is remote navigation", exception.Message);
            }

            return false;
        }

        public Connection FindSubConnectionBySessionId(SessionId id)
        {
            return HttpRuntime.INSTANCE.FindSubConnectionBySessionId(id);
        }

        #endregion Context switch

        /// <summary>
        /// The ad hoc connection is built from the login URL. Before that the temp-connection
        /// policy is enforced, and it may end the process. Only HttpRuntime can create one; any
        /// other runtime, a missing URI, or an exception gives null.
        /// </summary>
        private Connection CreateTemporaryConnection(Runtime runtime, SapNwbcUrl sapNwbcUrl)
        {
            using (new Footprint())
            {
                try
                {
                    // for now only http is supported for ad hoc connections
                    var uri = sapNwbcUrl.LoginUrl.CreateUriAndDotEscape();
                    if (uri == null)
                    {
                        return null;
                    }

                    // Returns normally only when temporary connections are allowed; in every
                    // blocked case the process is killed before control gets back here.
                    CheckIfTempConnectionsAllowed(sapNwbcUrl, uri);

                    Connection tempConnection = null;

                    if (runtime is HttpRuntime)
                    {
                        var httpRuntime = runtime as HttpRuntime;
                        // The connection type is derived from the URL's connection type, so the
                        // temporary connection gets the same type that GetConnectionsByType
                        // filters on.
                        tempConnection = httpRuntime.CreateTemporaryConnection(uri, sapNwbcUrl, sapNwbcUrl.ConnectionType.ToRuntimeConnectionType());
                    }

                    return tempConnection;
                }
                catch (Exception exception)
                {
                    Log<Ambits.Runtime>.LogException(exception, "Failed to create temporary connection for: " + sapNwbcUrl);
                    return null;
                }
            }
        }

        /// <summary>
        /// Any exception from the GUI runtime is logged and turned into null, so callers only need
        /// to test for null.
        /// </summary>
        public async Task<Connection> FindOrCreateConnectionForSapShortcut(SapGuiRuntime runtime, SapShortcut sapShortcut)
        {
            using (new Footprint())
            {
                try
                {
                    return await runtime.FindOrCreateTemporaryConnection(sapShortcut);
                }
                catch (Exception exception)
                {
                    Log<Ambits.Runtime>.LogException(exception, "Failed to create temporary sapgui shortcut connection for");
                    return null;
                }
            }
        }

        /// <summary>
        /// Lookup order: a permanent connection of the URL's type with a matching URL, accepted
        /// only if the admin created it or the process can elevate; then a matching temporary
        /// connection; then a newly created temporary connection.
        /// </summary>
        public Connection GetOrCreateConnectionForStartup(string url, SapNwbcUrl sapNwbcUrl)
        {
            using (new Footprint())
            {
                Connection connectionByUrl = FindConnectionByUrl(url, GetConnectionsByType(sapNwbcUrl, Connections));
                if (connectionByUrl != null)
                {
                    if (connectionByUrl.CreatedByAdmin)
                    {
                        Log<Ambits.Runtime>.Verbose("Using admin-predefined connection");
                        return connectionByUrl;
                    }

                    if (BasicSystemInformation.ProcessCanElevateToAdmin)
                    {
                        Log<Ambits.Runtime>.Verbose("Using user-predefined connection - user is admin");
                        return connectionByUrl;
                    }

                    Log<Ambits.Runtime>.Verbose("Connection for startup was found. Do not allow use this connection for startup. Connection was not defined by admin but by user without admin rights. Connection name: " + connectionByUrl.Name + " url: " + connectionByUrl.Url);

                    // A user-defined permanent connection is refused here; if no temporary match
                    // exists, control falls through to the same temporary lookup below and then on
                    // to creation.
                    Connection connectionByUrlTempConn = FindConnectionByUrl(url, GetConnectionsByType(sapNwbcUrl, INSTANCE.TempConnections));
                    if (connectionByUrlTempConn != null)
                    {
                        return EnhanceTempConnection(connectionByUrlTempConn, sapNwbcUrl);
                    }
                }

                connectionByUrl = FindConnectionByUrl(url, GetConnectionsByType(sapNwbcUrl, INSTANCE.TempConnections));
                if (connectionByUrl != null)
                {
                    return EnhanceTempConnection(connectionByUrl, sapNwbcUrl);
                }

                connectionByUrl = CreateTemporaryConnection(HttpRuntime.INSTANCE, sapNwbcUrl);
                return connectionByUrl;
            }
        }

        /// <summary>
        /// Copies user, language and client from the URL into the SAP GUI or NWBC landscape
        /// service, but only where the URL sets them, and then registers the connection with
        /// HttpRuntime. Errors are logged and the connection is still returned.
        /// </summary>
        private static Connection EnhanceTempConnection(Connection connectionByUrl, SapNwbcUrl sapNwbcUrl)
        {
            try
            {
                Log.Verbose("Using already created temp connection");

                var landscapeService = connectionByUrl.LandscapeService;

                var landscapeServiceSapGui = landscapeService as LandscapeServiceSapGui;
                if(landscapeServiceSapGui != null)
                {
                    landscapeServiceSapGui.User = sapNwbcUrl.User.IsSet() ? sapNwbcUrl.User : landscapeServiceSapGui.User;
                    landscapeServiceSapGui.Language = sapNwbcUrl.Language.IsSet() ? sapNwbcUrl.Language : landscapeServiceSapGui.Language;
                    landscapeServiceSapGui.Client = sapNwbcUrl.AbapClient.IsSet() ? sapNwbcUrl.AbapClient : landscapeServiceSapGui.Client;
                }

                var landscapeServiceNwbc = landscapeService as LandscapeServiceNwbc;
                if (landscapeServiceNwbc != null)
                {
                    landscapeServiceNwbc.User = sapNwbcUrl.User.IsSet() ? sapNwbcUrl.User : landscapeServiceNwbc.User;
                    landscapeServiceNwbc.Language = sapNwbcUrl.Language.IsSet() ? sapNwbcUrl.Language : landscapeServiceNwbc.Language;
                    landscapeServiceNwbc.Client = sapNwbcUrl.AbapClient.IsSet() ? sapNwbcUrl.AbapClient : landscapeServiceNwbc.Client;
                }

                // Unlike the landscape service fields above, these are overwritten even when the
                // URL leaves them unset.
                connectionByUrl.Client = sapNwbcUrl.AbapClient;
                connectionByUrl.Language = sapNwbcUrl.Language;


                // Adding the connection to HttpRuntime makes it part of Connections, so later
                // lookups no longer depend on the temporary list alone.
                HttpRuntime.INSTANCE.AddConnection(connectionByUrl);
            }
            catch (Exception exception)
            {
                Log.Verbose("Not possible to enhance temp connection", exception);
            }

            return connectionByUrl;
        }

        /// <summary>
        /// Keeps only the connections whose Type equals the type derived from the URL; on any
        /// exception it returns an empty list, so the URL search that follows finds nothing.
        /// </summary>
        private List<Connection> GetConnectionsByType(SapNwbcUrl sapNwbcUrl, IEnumerable<Connection> connections)
        {
            try
            {
                var connectionsByType =
                    from conn in connections
                    where conn.Type.Equals(sapNwbcUrl.ConnectionType.ToRuntimeConnectionType())
                    select conn;
                return connectionsByType.ToList();
            }
            catch (Exception e)
            {
                Log.LogException(e, "Not possible to get connections by type");
            }
            return new List<Connection>();
        }



        /// <summary>
        /// Makes the persisted load happen at most once, even when nothing was persisted and the
        /// persisted list therefore stays empty.
        /// </summary>
        private bool _tempConnectionsPersistedLoaded;
        /// <summary>
        /// The first read loads persisted temporary services; every read then appends any temporary
        /// connection found in Connections that is not already in the list. The live list is
        /// returned, not a copy.
        /// </summary>
        public IEnumerable<Connection> TempConnections
        {
            get
            {
                if (!_tempConnectionsPersisted.Any() && !_tempConnectionsPersistedLoaded)
                {
                    LoadPersistedTempConnections();

                    if (_tempConnectionsPersisted.Any())
                        _tempConnectionsAll.AddRange(_tempConnectionsPersisted);
                    _tempConnectionsPersistedLoaded = true;
                }


                // Contains prevents duplicates, so a temporary connection seen on many reads is
                // added only once.
                foreach (Connection conn in Connections)
                {
                    if (conn.IsTemporaryConnection && !_tempConnectionsAll.Contains(conn))
                    {
                        _tempConnectionsAll.Add(conn);
                    }
                }

                return _tempConnectionsAll;
            }
        }

        /// <summary>
        /// Builds OFFLINE HttpConnection objects from NWBC temp services and FioriConnection
        /// objects from Fiori temp services, skipping entries without a name; they are owned by
        /// HttpRuntime but not added to its connection list here.
        /// </summary>
        private void LoadPersistedTempConnections()
        {
            List<LandscapeServiceNwbc> tempConnectionNwbc = Landscape.Instance.GetTempServices<LandscapeServiceNwbc>();
            foreach (LandscapeServiceNwbc tempConnNwbc in tempConnectionNwbc)
            {
                if (tempConnNwbc.Name.IsSet())
                {
                    var newConn = new HttpConnection(HttpRuntime.INSTANCE,
                                            ConnectionState.OFFLINE,
                                            tempConnNwbc.Type.ToConnectionType(), tempConnNwbc);
                    _tempConnectionsPersisted.Add(newConn);
                }
            }

            List<LandscapeServiceFiori> tempConnectionFiori = Landscape.Instance.GetTempServices<LandscapeServiceFiori>();
            foreach (LandscapeServiceFiori tempConnFiori in tempConnectionFiori)
            {
                if (tempConnFiori.Name.IsSet())
                {
                    var newConn = new FioriConnection(HttpRuntime.INSTANCE,
                                            ConnectionState.OFFLINE,
                                            tempConnFiori.Type.ToConnectionType(), tempConnFiori);
                    _tempConnectionsPersisted.Add(newConn);
                }
            }
        }

        /// <summary>
        /// Enforces the temp-connection policy. A call made after a block message has already been
        /// shown sleeps for 60000 ms and then kills the process. A host outside the machine domain
        /// is checked against its security zone. The ALLOW_TEMPORARY_CONNECTIONS setting, or admin
        /// elevation when the setting is unset, must then allow the connection.
        /// </summary>
        private void CheckIfTempConnectionsAllowed(SapNwbcUrl sapNwbcUrl, Uri uri)
        {
            if (_messageBoxIsShown)
            {
                // Wait and die!
                System.Threading.Thread.Sleep(60000);
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }

            string machineDomain = BasicSystemInformation.MachineDomain;

            // Only the machine domain itself and its subdomains skip the zone check; with no
            // machine domain every host is checked.
            if (!machineDomain.IsSet() || !("." + uri.Host.ToLowerInvariant()).EndsWith("." + machineDomain.ToLowerInvariant()))
            {
                // The leading dots make the check match whole labels. With machine domain
                // "dom.test", host "app.dom.test" gives ".app.dom.test", which ends with
                // ".dom.test" and skips the zone check; host "xdom.test" gives ".xdom.test", which
                // does not, so its zone is checked.
                SecurityUtil.Zone zone = SecurityUtil.GetZone(uri.ToString());
                // Relies on the order of the zone enum values: any zone above Trusted blocks the
                // connection.
                bool blockIt = (zone > SecurityUtil.Zone.Trusted);

                if (blockIt && !_messageBoxIsShown)
                {
                    var caption = Translation.Get(NwbcTextID.SH_SECURITY_WARNING);
                    var text = Translation.Get(NwbcTextID.SH_SECURITY_TEMPCONN_BLOCKED,
                                               sapNwbcUrl.LoginUrl);

                    MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    // The flag is set after the modal message box closes and before the kill, so
                    // any other thread calling this method meanwhile takes the sleep-and-kill path
                    // at the top.
                    _messageBoxIsShown = true;
                    Log<Ambits.Runtime>.Warn(text);
                    Log<Ambits.Runtime>.Error("Shutting down...");
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
                else
                {
                    // This branch also runs when the zone would block but a message has already
                    // been shown; it only writes a log line.
                    Log<Ambits.Runtime>.Verbose("Domain of Uri is different to machine domain. But domain is signed secure explicitly in IE Zone: " + zone);
                }
            }

            // Is url allowed?
            bool? allowTempConnection = NwbcConfig.INSTANCE.GetSinglePropertyValue <bool?>(CfgEnums.ALLOW_TEMPORARY_CONNECTIONS);
            // An explicit setting wins either way. With no setting, an admin-capable process is
            // allowed, and otherwise the static keeps the value from an earlier call, false at
            // first.
            if (allowTempConnection != null)
            {
                _allowTempConnection = allowTempConnection.Value;
                Log<Ambits.Runtime>.Verbose("By registry value ", _allowTempConnection ? "allowed" : "disabled");
            }
            else
            {
                if (BasicSystemInformation.ProcessCanElevateToAdmin)
                {
                    _allowTempConnection = true;
                    Log<Ambits.Runtime>.Verbose("By admin rights allowed");
                }
            }

            // Only the first blocked call shows the message; the process is then killed.
            if (!_allowTempConnection && !_messageBoxIsShown)
            {
                _messageBoxIsShown = true;
                var caption = Translation.Get(NwbcTextID.SH_SECURITY_WARNING);
                var text =
                    Translation.Get(
                        NwbcTextID.SH_SECURITY_TEMPCONN_ADMINBLOCKED,
                        sapNwbcUrl.CompleteUrl);

                MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Log.Warn(text);
                Log.Error("Shutting down...");
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }

        }

        /// <summary>
        /// Static, so the shown-message state is shared by all instances and all calls for the
        /// whole process.
        /// </summary>
        private static bool _messageBoxIsShown { get; set; }
        /// <summary>
        /// Static and never reset here: once set to true it stays true for later calls that find no
        /// explicit setting.
        /// </summary>
        private static bool _allowTempConnection { get; set; }

        #region Helper

        /// <summary>
        /// Needs an active primary connection. The server web URI from system info is preferred,
        /// and the connection URL is used when that parameter gives null.
        /// </summary>
        public string ActivePrimaryConnectionUrl
        {
            get
            {
                return ActivePrimaryConnection.GetSysParamValue(SystemInfoParamT.APP_SERVER_WEB_URI) ?? ActivePrimaryConnection.Url;
            }
        }

        public string ActivePrimaryLogonUser
        {
            get
            {
                // The null-conditional operator returns null when there is no primary connection,
                // rather than throwing.
                return ActivePrimaryConnection?.CurrentUser;
            }
        }

        private Connection _primaryConnectionX;
        /// <summary>
        /// Looks up the primary connection's landscape GUID across all runtimes and temporary
        /// connections and caches the result; a null result is tried again on the next read, but a
        /// found connection is kept from then on. Needs a primary connection.
        /// </summary>
        public Connection ActivePrimaryConnectionX
        {
            get
            {
                if (_primaryConnectionX == null && ActivePrimaryConnection.LandscapeService != null)
                {
                    var conn = FindConnectionById(ActivePrimaryConnection.LandscapeService.GUID);
                    _primaryConnectionX = conn;
                }
                return _primaryConnectionX;
            }
        }

        /// <summary>
        /// Written only when ActivePrimaryConnection falls back to scanning the active connections,
        /// so an explicitly set primary connection never updates it.
        /// </summary>
        private Connection _lastUsedConnection;

        /// <summary>
        /// The primary connection last found ONLINE; it stays when that connection goes offline.
        /// </summary>
        public Connection LastUsedConnection
        {
            get { return _lastUsedConnection; }
        }

        private Connection _activePrimaryConnection;
        /// <summary>
        /// An explicitly set value takes precedence; assigning null restores automatic detection,
        /// which returns the first ONLINE, non-sub active connection in runtime order followed by
        /// temporary ones, or null when there is none.
        /// </summary>
        public Connection ActivePrimaryConnection
        {
            get
            {
                if (_activePrimaryConnection != null)
                {
                    return _activePrimaryConnection;
                }
                IEnumerable<Connection> activeList = ActiveConnections;

                foreach (Connection activeConnection in activeList)
                {
                    // Sub-connections are skipped, and so are active connections in any state
                    // other than ONLINE, so connections that are still connecting are never
                    // picked.
                    if (activeConnection != null && !(activeConnection is SubConnection) &&
                        activeConnection.Status.State == ConnectionState.ONLINE)
                    {
                        _lastUsedConnection = activeConnection;
                        return activeConnection;
                    }
                }

                return null;
            }
            set { _activePrimaryConnection = value; }
        }

        /// <summary>
        /// The getter returns the first ONLINE sub-connection. The setter marks the given
        /// connection ONLINE and every other sub-connection OFFLINE, so assigning null takes all of
        /// them offline.
        /// </summary>
        public Connection ActiveRemoteConnection
        {
            get
            {
                return SubConnections.FirstOrDefault(activeConnection => activeConnection != null &&
                                                 activeConnection.Status.State == ConnectionState.ONLINE);
            }
            set
            {
                foreach (Connection connection in SubConnections)
                {
                    connection.SetStatus(connection == value ? ConnectionState.ONLINE : ConnectionState.OFFLINE);
                }
            }
        }

        public bool IsOssConnection { get; set; }

        #endregion Helper

        /// <summary>
        /// Asks only the first ONLINE BACKEND_WEBSERVICES HTTP connection to resolve the URL; the
        /// loop ends after that one, whether it succeeds or throws NwbcException. A found node is
        /// returned, with the resolved URL applied when one is set; otherwise a virtual node is
        /// built on the given connection.
        /// </summary>
        public async Task<Node> ResolveNavigationUrl(Connection connection, SapNwbcUrl sapNwbcUrl)
        {
            using (var f = new Footprint<Ambits.Runtime>(null, "sapUrl=", sapNwbcUrl.CompleteUrl))
            {
                string resolvedUrl = null;
                CanvasAppType nodeType = CanvasAppType.UNDEFINED;
                LsapiNavMode mode = LsapiNavMode.NAVIGATE;
                string nodeId = null;
                foreach (var activeConnection in ActiveConnections)
                {
                    if (activeConnection.Type == ConnectionType.BACKEND_WEBSERVICES &&
                        activeConnection is HttpConnection && activeConnection.Status.State == ConnectionState.ONLINE)
                    {
                        try
                        {
                            var result = await (activeConnection as HttpConnection).ResolveNwbcUrl(sapNwbcUrl);
                            resolvedUrl = result.ResolvedUrl;
                            nodeType = result.NodeType;
                            mode = result.Mode;
                            nodeId = result.NodeId;

                            var foundNode = result.FoundNode;
                            if (foundNode != null)
                            {
                                if (resolvedUrl.IsSet())
                                {
                                    // Use the found navigation node as the base for the new one we will create: This preserves extra
                                    // data like the role menu nodes etc.
                                    foundNode = new MutableNode(foundNode);
                                    ((MutableNode)foundNode).Change.Url = resolvedUrl;
                                }

                                return foundNode;
                            }

                            // Without a found node the loop stops here, and the resolved values
                            // feed the virtual node below. When no backend was asked, they stay
                            // UNDEFINED, NAVIGATE and null.
                            break;
                        }
                        catch (NwbcException newex)
                        {
                            DebugUtil.IgnoreException(newex, "ResolveNwbcUrl: " + sapNwbcUrl);
                            // Only NwbcException is absorbed; any other exception from
                            // ResolveNwbcUrl leaves this method.
                            break;
                        }
                    }
                }

                // The @ prefix is only what lets virtual, a C# keyword, be used as a variable
                // name.
                var @virtual = new MutableNode(connection, "Business Client", nodeId, resolvedUrl, nodeType);
                @virtual.Change.NavigationMode = mode;
                f.SetResult("type=" + nodeType + ", mode=" + mode + ", nodeId=" + nodeId + ", url=" + resolvedUrl);
                return @virtual;
            }
        }

        public async Task<bool> HasEmptyContent()
        {
            // True when the shared virtual root reports no children.
            var hasChildren = await VIRTUAL_ROOT.HasChildren();
            return !hasChildren;
        }

        public void EvShowModalDialog(int type, string title, string message, int buttons, ref int pressedButton)
        {
            using (var f = new Footprint<Ambits.Runtime>(null, " type=", type, " title=", title, " message=", message, " buttons=", buttons, " pressedButton=", pressedButton))
            {
                // The incoming pressedButton is only logged; it is always overwritten with the
                // button the UI reports.
                pressedButton = _uiCallback.ShowModalDialog(type, title, message, buttons);
                f.SetResult(pressedButton);
            }
        }

        public void EvFlpReadyToUse(bool ready, string tabId)
        {
            using (new Footprint<Ambits.Runtime>(null, null))
            {
                // A ready value of false is ignored; nothing tells the UI when the page stops
                // being ready.
                if (ready)
                {
                    _uiCallback.NotifyFlpReady(tabId);
                }
            }
        }

        public void EvGetFlpTheme(string themeResult)
        {
            using (new Footprint<Ambits.Runtime>(null, null))
            {
                _uiCallback.ApplyFlpTheme(themeResult);
            }
        }
        public void EvFlpThemeChanged()
        {
            using (new Footprint<Ambits.Runtime>(null, null))
            {
                _uiCallback.OnFlpThemeChanged();
            }
        }
        /// <summary>
        /// Sets the language returned by the flp configuration of the system 
        /// </summary>
        /// <param name="language">The language provided in sap-ui-language</param>
        /// <param name="tabId"></param>
        public void EvSetFlpLanguage(string language, string tabId)
        {
            using (new Footprint<Ambits.Runtime>(null, null))
            {
                _uiCallback.ApplyFlpLanguage(language,tabId);               
            }

           

        }

        public void EvGetFlpVersion(string versioString)
        {
            using (new Footprint<Ambits.Runtime>(null, null))
            {
                // The parsed version goes to the UI first and is then stored on the primary
                // connection, but only when that connection is a FioriConnection.
                var v = new FlpVersion(versioString);
                _uiCallback.OnFlpVersionReceived(v);
                if (ActivePrimaryConnection is FioriConnection)
                {
                    (ActivePrimaryConnection as FioriConnection).FlpVersion = v;
                }
            }
        }

        public void EvSetHierarchyPosition(SessionId sessionId, string nodeId)
        {
            using (new Footprint<Ambits.Runtime>(null, "sessionId=", sessionId))
            {
                // Detecting empty strings
                if (!nodeId.IsSet())
                {
                    return;
                }
                _uiCallback.HighlightNode_Async(sessionId, nodeId);
            }
        }

        public void EvRefreshSAPBrowserCanvas()
        {
            using (new Footprint<Ambits.Runtime>(null, null))
            {
                // Ignored while the config flags are being applied and when no primary connection
                // is logged in; otherwise it runs the same path as a content change.
                if (!_runtimeStatesBeingInitialized.Value && this.ActivePrimaryConnection != null && this.ActivePrimaryConnection.IsLoggedIn)
                {
                    this.EvContentChanged();
                }
            }
        }

        public void EvRefreshSession(SessionId sessionId)
        {
            using (new Footprint<Ambits.Runtime>(null, "sessionId=", sessionId))
            {
                DebugUtil.Todo_NotYetImplemented();
            }
        }

        public void EvRefreshLShape(SessionId sessionId)
        {
            using (new Footprint<Ambits.Runtime>(null, "sessionId=", sessionId))
            {
                DebugUtil.Todo_NotYetImplemented();
            }
        }

        public void EvRefreshCollection(SessionId sessionId, string nodeId, string collection)
        {
            using (new Footprint<Ambits.Runtime>(null, "sessionId=", sessionId, " collection=", collection))
            {
                DebugUtil.Todo_NotYetImplemented();
            }
        }

        public void EvResumeLastSuspendedURL(Connection connection, SessionId sessionId)
        {
            using (new Footprint<Ambits.Runtime>(null, "connectionName=", connection.Name,  " sessionId=", sessionId))
            {
                // Forwards to the UI unchanged; connection must not be null, because its Name is
                // read for the trace.
                _uiCallback.OnFoundationResumeLastSuspendedURL(connection, sessionId);
            }
        }

        public void EvResumeSuspendedURL(Connection connection, SessionId sessionId, string url, bool useSuspendedUrlForResume, Postbody encodedPostBody)
        {
            using (new Footprint<Ambits.Runtime>(null, "connectionName=", connection.Name, " sessionId=", sessionId))
            {
                _uiCallback.OnFoundationResumeSuspendedURL(connection, sessionId, url, useSuspendedUrlForResume, encodedPostBody);
            }
        }

        public string EvGetStartUrl(SessionId id)
        {
            try
            {
                // Any exception from the UI callback is swallowed, and null is returned instead of
                // a start URL.
                return _uiCallback.GetStartUrl(id);
            }
            catch
            {
                return null;
            }
        }

        public void OnNavigate(NavigationContext context)
        {
            using (new Footprint<Ambits.Runtime>())
            {
                _uiCallback.NavigateInUi(context);
            }
        }

        public void OnCannotResolveIntent(string intent)
        {
            using (new Footprint<Ambits.Runtime>())
            {
                // The texts are translated on the calling thread, and only the dialog itself is
                // queued to the UI thread; the OK label is passed for both button arguments.
                string title = Translation.Get(NwbcTextID.SH_MESSAGE_TYPE_ERROR);
                string message = Translation.Get(NwbcTextID.SH_INTENT_NOT_RESOLVABLE, intent);
                string ok = Translation.Get(NwbcTextID.SH_OK_BUTTON);

                UI.Thread.BeginRun((taskState, param) =>
                {
                    _uiCallback.ShowError(title, message, ok, ok);
                });
            }
        }

        public void EvMenuChanged(SessionId sessionId, string menuId)
        {
            using (new Footprint<Ambits.Runtime>(null, "sessionId=", sessionId, " menuId=", menuId))
            {
                DebugUtil.Todo_NotYetImplemented();
            }
        }

        public void EvTitleChanged(SessionId sessionId, string title)
        {
            using (new Footprint<Ambits.Runtime>(null, "sessionId=", sessionId, " title=", title))
            {
                _uiCallback.TitleChanged(sessionId, title);
            }
        }

        public void EvPrimaryHelpActivationChanged(SessionId sessionId, bool state)
        {
            using (new Footprint<Ambits.Runtime>(null, "sessionId=", sessionId, " state=", state))
            {
                DebugUtil.Todo_NotYetImplemented();
            }
        }

        public void EvHelpCalled(SessionId sessionId, string about)
        {
            using (new Footprint<Ambits.Runtime>(null, "sessionId=", sessionId, " about=", about))
            {
                DebugUtil.Todo_NotYetImplemented();
            }
        }

        public void EvContentChanged()
        {
            using (new Footprint<Ambits.Runtime>())
            {
                // Refreshes the translations first, using the login language, whose getter may
                // update the stored language from the primary connection. Then the search
                // providers are reset, and the content-changed event fires last.
                Translation.Refill_F(LoginLanguageForTranslationRefill);
                // ResetSearchProviders returns before the rebuild finishes, so handlers of the
                // event raised next may still see an incomplete provider list.
                ResetSearchProviders();
                FireRuntimeContentChanged();
            }
        }

        public void EvCloseSession(SessionId sessionId)
        {
            using (new Footprint<Ambits.Runtime>(null, "sessionId=", sessionId))
            {
                _uiCallback.CloseCanvas(sessionId);
            }
        }

        #region Main Content

        public bool IsLoggedIn(Connection connection = null)
        {
            try
            {
                // Without an argument the primary connection is checked. A missing connection, or
                // any exception while checking, gives false.
                connection = connection ?? ActivePrimaryConnection;

                return connection != null && connection.IsLoggedIn;
            }
            catch (Exception e)
            {
                Log.LogException(e, "Failed to check if logged in.");
            }

            return false;
        }

        public bool IsPortal
        {
            get
            {
                // Tests BACKEND_EASYACCESS, whereas the isPortal local in GetSearchProviders tests
                // ConnectionType.PORTAL; the two are separate checks.
                if (ActivePrimaryConnection != null && ActivePrimaryConnection.Type == ConnectionType.BACKEND_EASYACCESS)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Raised when the content of the runtime has changed and a user is logged in.
        /// </summary>
        public event EventHandler RuntimeContentChanged;


        internal void FireRuntimeContentChanged()
        {
            using (new Footprint())
            {
                // The handler is copied to a local first, and the event is raised only when
                // someone has subscribed and a user is logged in; otherwise the change is dropped,
                // not queued.
                EventHandler handler = RuntimeContentChanged;

                if (handler != null && IsLoggedIn())
                {
                    handler(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Lookup tree node for specific nodeId.
        /// </summary>
        /// <param name="nodeId">The node's id that is to get found.<see cref="Node.Id"></see></param>
        /// <param name="searchEntireClient">true to search entire client</param>
        /// <returns>The node or none if nothing was found.</returns>
        public async Task<Node> GetNavigationNode(string nodeId, bool searchEntireClient)
        {
            // Active connections are asked in order, and the first non-null node wins. Only when
            // none has it and searchEntireClient is true is the client-side lookup used, and its
            // history flag is discarded.
            foreach (Connection connection in ActiveConnections)
            {
                Node node = await connection.FindNode(nodeId);
                if (node != null)
                {
                    return node;
                }
            }

            if (searchEntireClient)
            {
                return (await FindClientNode(nodeId)).Value;
            }

            return null;
        }

        public bool IsAccessibilityModeOn()
        {
            bool backendValue = GetAccessibilityBackendValue();
            // Accessibility is on when either the front-end setting or the backend flag is set.
            return (bool)NwbcConfig.INSTANCE.GetSinglePropertyValue(CfgEnums.ACCESSIBILITY_FRONTEND) || backendValue;
        }

        public bool GetAccessibilityBackendValue()
        {
            // Only a non-Fiori HttpConnection primary connection can report backend accessibility;
            // any other primary connection, or none, gives false.
            return ActivePrimaryConnection is HttpConnection connection && !connection.IsFiori && connection.IsBackendInAccessibilityMode;
        }

        #endregion Main Content

        #region FacadeContentExplorer

        /// <summary>
        /// Lookup a connection by it's name.
        /// </summary>
        /// <param name="connectionName">The connection's name.</param>
        /// <returns>The connection instance or none.</returns>
        public Connection FindConnection(string connectionName)
        {
            // Searches runtime connections by Name first, then the four synthetic connections by
            // Name; unlike FindConnectionById, temporary connections are not searched.
            foreach (Runtime runtime in _runtimes)
            {
                foreach (Connection runtimeConnection in runtime.Connections)
                {
                    if (runtimeConnection.Name == connectionName)
                    {
                        return runtimeConnection;
                    }
                }
            }

            if (connectionName == SyntheticRuntime.WEB_CONNECTION.Name)
            {
                return SyntheticRuntime.WEB_CONNECTION;
            }
            if (connectionName == SyntheticRuntime.TEMP_CONNECTION.Name)
            {
                return SyntheticRuntime.TEMP_CONNECTION;
            }
            if (connectionName == SyntheticRuntime.NO_CONNECTION.Name)
            {
                return SyntheticRuntime.NO_CONNECTION;
            }
            if (connectionName == SyntheticRuntime.LOCAL_CONNECTION.Name)
            {
                return SyntheticRuntime.LOCAL_CONNECTION;
            }

            return null;
        }

        /// <summary>
        /// Matches landscape GUIDs in runtime connections, then in temporary connections, then
        /// compares the ID with the Names of the synthetic connections.
        /// </summary>
        public Connection FindConnectionById(string serviceId)
        {
            foreach (Runtime runtime in _runtimes)
            {
                foreach (Connection runtimeConnection in runtime.Connections)
                {
                    if ((runtimeConnection.LandscapeService != null) && (runtimeConnection.LandscapeService.GUID == serviceId))
                    {
                        return runtimeConnection;
                    }
                }
            }

            foreach (Connection connection in INSTANCE.TempConnections)
            {
                if ((connection.LandscapeService != null) && (connection.LandscapeService.GUID == serviceId))
                {
                    return connection;
                }
            }
            if (serviceId == SyntheticRuntime.WEB_CONNECTION.Name)
            {
                return SyntheticRuntime.WEB_CONNECTION;
            }
            if (serviceId == SyntheticRuntime.TEMP_CONNECTION.Name)
            {
                return SyntheticRuntime.TEMP_CONNECTION;
            }
            if (serviceId == SyntheticRuntime.NO_CONNECTION.Name)
            {
                return SyntheticRuntime.NO_CONNECTION;
            }
            if (serviceId == SyntheticRuntime.LOCAL_CONNECTION.Name)
            {
                return SyntheticRuntime.LOCAL_CONNECTION;
            }

            return null;
        }

        /// <summary>
        /// return a list of active runtimes.
        /// if initialization isn't finished yet the returnvalue might be not complete.
        /// </summary>
        public List<Runtime> Runtimes
        {
            [DebuggerStepThrough]
            get
            {
                // Returns the live list, so callers see runtimes added later and can also change
                // it.
                return _runtimes;
            }
        }

        /// <summary>
        /// Mirrors the provider as a landscape search-provider entry that is not saved and is
        /// final, read-only, and enabled in the same way as the provider, and marks the provider as
        /// mixed in. OpenSearch providers contribute their description URL. Other providers take
        /// URL and type from their first classic canvas service, and without one the URL and type
        /// are left unassigned.
        /// </summary>
        public static void MixinBackendSearchProvider(SearchProvider searchProvider)
        {
            var serviceSearchProvider = new LandscapeServiceSearchProvider() { GUID = searchProvider.GUID };
            // The entry is recorded before its fields are filled in, so
            // RemoveMixedInSearchProviders can remove it from the landscape later.
            INSTANCE._mixedInServices.Add(serviceSearchProvider);
            serviceSearchProvider.Name = searchProvider.DisplayName;
            serviceSearchProvider.ToBeSaved = false;
            serviceSearchProvider.Final = true;
            serviceSearchProvider.IsReadOnly = true;
            serviceSearchProvider.IsEnabled = searchProvider.IsEnabled;

            searchProvider.IsMixedIn = true;

            if (searchProvider is OpenSearchProvider)
            {
                serviceSearchProvider.Url = ((OpenSearchProvider)searchProvider).DescriptionUrl;
                serviceSearchProvider.Type = SearchCanvasAppType.FIORI;
            }
            else
            {
                foreach (ClassicCanvasSearchService service in searchProvider.Services.Where(searchService => searchService is ClassicCanvasSearchService))
                {
                    serviceSearchProvider.Url = service.Url;

                    // Roughly the reverse of the mapping in GetCustomSearchProviders. For example,
                    // BACKEND becomes WEB_MIN here, which maps back to BACKEND there, while
                    // PORTAL_FRAME_CONTENT_VIEW_WINDOW and unknown types both become FIORI.
                    switch (service.Type)
                    {
                        case CanvasAppType.PORTAL_FRAME_CONTENT_VIEW_WINDOW:
                            serviceSearchProvider.Type = SearchCanvasAppType.FIORI;
                            break;
                        case CanvasAppType.PORTAL_FRAME_PAGE_WINDOW:
                            serviceSearchProvider.Type = SearchCanvasAppType.PORTAL_FRAME_PAGE_WINDOW;
                            break;
                        case CanvasAppType.BEX_BW_QUERY_VIEW:
                            serviceSearchProvider.Type = SearchCanvasAppType.WEB_DYN;
                            break;
                        case CanvasAppType.BUSINESS_INTELLIGENCE:
                            serviceSearchProvider.Type = SearchCanvasAppType.WEB_MAX;
                            break;
                        case CanvasAppType.BACKEND:
                            serviceSearchProvider.Type = SearchCanvasAppType.WEB_MIN;
                            break;
                        case CanvasAppType.BACKEND_WEBTABLE_ONLY:
                            serviceSearchProvider.Type = SearchCanvasAppType.WEB_NOHF;
                            break;
                        case CanvasAppType.OSLC_CONTENT_VIEW_WINDOW:
                            serviceSearchProvider.Type = SearchCanvasAppType.WEB_INT;
                            break;

                        case CanvasAppType.SAP_GUI:
                            serviceSearchProvider.Type = SearchCanvasAppType.SAP_GUI_CL;
                            break;
                        default:
                            serviceSearchProvider.Type = SearchCanvasAppType.FIORI;
                            break;
                    }

                    // Ends the loop after the first classic service, so any later services have no
                    // effect on the landscape entry.
                    break;
                }
            }

            Landscape.Instance.AddService(serviceSearchProvider);
        }

        /// <summary>
        /// Reset search providers, first invalidate all caches and then rebuild.
        /// </summary>
        public void ResetSearchProviders()
        {
            // Clears the cache under the semaphore and then starts a rebuild on the thread pool
            // without awaiting it; the semaphore must be released first, because
            // GetSearchProviders waits on the same semaphore.
            using (new Footprint())
            {
                // A synchronous wait: it blocks the calling thread while a GetSearchProviders
                // build holds the semaphore, and the build keeps it across all of its awaits.
                _searchProvidersLock.Wait();
                try
                {
                    RemoveMixedInSearchProviders();

                    _searchProviders.Clear();
                    // Both mixed-in flags are reset together with the list, so the next build
                    // mixes backend and remote providers into the landscape again.
                    _backendSearchProvidersAlreadyMixedIn = false;
                    _remoteSearchProvidersAlreadyMixedIn = false;
                }
                finally
                {
                    _searchProvidersLock.Release();
                }

                Task.Run(() => GetSearchProviders());
            }
        }

        /// <summary>
        /// Must run while the search-provider semaphore is held. It clears IsMixedIn on the cached
        /// providers and removes every landscape entry recorded in _mixedInServices.
        /// </summary>
        private void RemoveMixedInSearchProviders()
        {
            foreach (SearchProvider searchProvider in _searchProviders)
            {
                if (searchProvider.IsMixedIn)
                {
                    searchProvider.IsMixedIn = false;
                }
            }
            foreach (LandscapeServiceSearchProvider mixedInService in _mixedInServices)
            {
                Landscape.Instance.RemoveService(mixedInService);
            }
            _mixedInServices.Clear();
        }

        public async Task<List<SearchProvider>> GetSearchProviders()
        {
            // Held for the whole build, including the awaits inside it, and released in the
            // finally block even when the method returns early.
            await _searchProvidersLock.WaitAsync();
            try
            {
                using (var f = new Footprint())
                {
                    Connection connection = ActivePrimaryConnection;
                    // Running counter that hands out the next sort priority to providers that do
                    // not have one yet; the built-in providers below receive their values in the
                    // order they are added.
                    int generallSortPrioCount = 0;
                    // The list is built only while empty. A non-empty cached list is returned
                    // after the remote-connection step below, without being rebuilt.
                    if (_searchProviders.Count == 0)
                    {
                        bool isPortal = (connection != null && connection.Type == ConnectionType.PORTAL);

                        // With remote lookup off, or for a PORTAL connection, the empty list is
                        // returned, and the next call tries to build again.
                        if (!(bool)NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.SEARCH_DO_REMOTE_LOOKUP) || isPortal)
                        {
                            return _searchProviders;
                        }

                        bool isLoggedIn = IsLoggedIn(connection);

                        List<SearchProvider> localSearchProviders = await GetCustomSearchProviders();

                        if (connection != null)
                        {
                            try
                            {
                                var backendSearchProviders = new List<SearchProvider>();
                                // OSS connections and connections that are not HTTP contribute no
                                // backend providers.
                                if ((connection.Type != ConnectionType.OSS) && connection is HttpConnection)
                                {
                                    backendSearchProviders = await (connection as HttpConnection).GetSearchProviders();
                                }

                                // Backend providers are added only while logged in; a build done
                                // before login leaves them out until the next reset.
                                if (isLoggedIn && backendSearchProviders.Count > 0)
                                {

                                    foreach (SearchProvider searchProvider in backendSearchProviders)
                                    {
                                        if (!_backendSearchProvidersAlreadyMixedIn)
                                        {
                                            if (!searchProvider.IsMixedIn)
                                            {
                                                MixinBackendSearchProvider(searchProvider);
                                            }

                                            // Single system search is always sorted first:
                                            if (searchProvider.SortPriority == int.MaxValue)
                                            {
                                                searchProvider.SortPriority = generallSortPrioCount;
                                                generallSortPrioCount++;
                                            }

                                            _searchProviders.Add(searchProvider);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log<Ambits.Runtime>.LogException(ex, "Failed to get search categories from runtime: " + connection.Runtime.Name);
                            }
                        }

                        var isOSS = connection != null && connection.Type == ConnectionType.OSS;
                        // Favorites:
                        CfgProperty favoriteProperty =
                            NwbcConfiguration.Instance.GetSingleProperty(
                                CfgEnums.SEARCH_INCLUDE_LOCAL_FAVORITES);
                        // A provider is included when its property is editable or its value is
                        // true. For example, read-only true includes it, editable false still
                        // includes it (SortSearchProviders then derives IsEnabled from the value),
                        // and only read-only false leaves it out.
                        if (!favoriteProperty.IsReadOnly || (bool)favoriteProperty.Value)
                        {
                            if (!isOSS)
                            {
                                // Favorites
                                var favSearchProvider = new FavoritesSearchProvider(connection);
                                _searchProviders.Add(favSearchProvider);
                                // Favorites and navigation-tree providers are mixed in and given a
                                // priority only on a build that has not yet mixed in backend
                                // providers.
                                if (!_backendSearchProvidersAlreadyMixedIn)
                                {
                                    MixinBackendSearchProvider(favSearchProvider);
                                    favSearchProvider.SortPriority = generallSortPrioCount;
                                    generallSortPrioCount++;
                                }
                            }
                        }

                        // Nav-tree:
                        CfgProperty navTreeProperty =
                            NwbcConfiguration.Instance.GetSingleProperty(
                                CfgEnums.SEARCH_INCLUDE_NAVTREE);
                        if (!navTreeProperty.IsReadOnly || (bool)navTreeProperty.Value)
                        {
                            if (!isOSS)
                            {
                                // Nav Tree
                                var navTreeSearchProvider = new NavTreeSearchProvider(connection);
                                _searchProviders.Add(navTreeSearchProvider);
                                if (!_backendSearchProvidersAlreadyMixedIn)
                                {
                                    MixinBackendSearchProvider(navTreeSearchProvider);
                                    navTreeSearchProvider.SortPriority = generallSortPrioCount;
                                    generallSortPrioCount++;
                                }
                            }
                        }

                        // Favorites from Active System:
                        CfgProperty activeSysFavs =
                            NwbcConfiguration.Instance.GetSingleProperty(
                                CfgEnums.SEARCH_INCLUDE_ACTIVE_SYSTEM_FAVORITES);
                        if (!activeSysFavs.IsReadOnly || (bool)activeSysFavs.Value)
                        {
                            // isLoggedIn is false when the connection is null, so Type is read
                            // only on a real connection; only BACKEND_WEBSERVICES connections get
                            // this provider.
                            if (isLoggedIn && (connection.Type == ConnectionType.BACKEND_WEBSERVICES))
                            {
                                SearchProvider activeSysFavSearchProvider = new TransactionSearchProvider(connection);
                                _searchProviders.Add(activeSysFavSearchProvider);
                                if (!_backendSearchProvidersAlreadyMixedIn)
                                {
                                    MixinBackendSearchProvider(activeSysFavSearchProvider);
                                }

                                // Unlike the favorites and navigation-tree providers, this one is
                                // given a priority on every build, whether or not it was mixed in.
                                activeSysFavSearchProvider.SortPriority = generallSortPrioCount;
                                generallSortPrioCount++;
                            }
                        }

                        // Desktop Search
                        CfgProperty desktopSearchProperty =
                            NwbcConfiguration.Instance.GetSingleProperty(
                                CfgEnums.SEARCH_USE_DESKTOP_SEARCH);
                        SearchProvider desktopSearchProvider = null;
                        if (!desktopSearchProperty.IsReadOnly || (bool)desktopSearchProperty.Value)
                        {
                            if (DesktopSearch.IsEnabled)
                            {
                                var displayName = Translation.Get(NwbcTextID.SH_SEARCH_DESKTOP);
                                // The desktop provider belongs to the no-connection synthetic
                                // connection; its searches go through the UI callback's
                                // StartDesktopSearch, and type-ahead goes through a separate
                                // service.
                                SearchProvider desktopSearchProviderCandidate = await SearchProvider.Create(SyntheticRuntime.NO_CONNECTION, "search-ms:{0}", false, CanvasAppType.PORTAL_FRAME_CONTENT_VIEW_WINDOW );
                                desktopSearchProviderCandidate.DisplayName = displayName;
                                desktopSearchProviderCandidate.Mnemonic = "d";
                                desktopSearchProviderCandidate.ThemedImageIconUrl = @"ShellElements/desktop_search.png";
                                desktopSearchProviderCandidate.ImageUrl = ThemeImage.GetThemeBase().OriginalString + desktopSearchProviderCandidate.ThemedImageIconUrl;
                                desktopSearchProviderCandidate.Services.Add(new DesktopSearchService(_uiCallback.StartDesktopSearch));
                                var typeAheadService = new DesktopSearchTypeAheadService();
                                desktopSearchProviderCandidate.Services.Add(typeAheadService);
                                _searchProviders.Add(desktopSearchProviderCandidate);
                                desktopSearchProvider = desktopSearchProviderCandidate;

                                if (!_backendSearchProvidersAlreadyMixedIn)
                                {
                                    MixinBackendSearchProvider(desktopSearchProviderCandidate);
                                    desktopSearchProviderCandidate.SortPriority = generallSortPrioCount;
                                    generallSortPrioCount++;
                                }
                            }
                        }

                        if (isLoggedIn)
                        {
                            // The flag is set only after a logged-in build, so a build done before
                            // login mixes the built-in providers in again the next time.
                            _backendSearchProvidersAlreadyMixedIn = true;
                        }

                        // Custom providers are appended after the built-in ones and are not mixed
                        // in; those without a priority continue the counter.
                        if (localSearchProviders != null && localSearchProviders.Count > 0)
                        {
                            _searchProviders.AddRange(localSearchProviders);

                            foreach (var localSchProvider in localSearchProviders)
                            {
                                if (localSchProvider.SortPriority == int.MaxValue)
                                {
                                    localSchProvider.SortPriority = generallSortPrioCount;
                                    generallSortPrioCount++;
                                }
                            }
                        }

                        // Now sort and set the enabled flag
                        SortSearchProviders(connection, desktopSearchProvider);
                    }

                    // Runs on every call, not only after a rebuild, so sub-connections that come
                    // online later still get their providers.
                    AddProvidersByRemoteConnection();

                    f.SetResult(_searchProviders.Count + " found.");

                    return _searchProviders;
                }
            }
            finally
            {
                _searchProvidersLock.Release();
            }
        }

        /// <summary>
        /// Works on _searchProviders without taking the semaphore itself; GetSearchProviders calls
        /// it while holding the semaphore.
        /// </summary>
        public void AddProvidersByRemoteConnection()
        {
            if (!SubConnections.IsAny())
            {
                return;
            }

            {
                // New remote providers start numbering at the current list size, which puts them
                // after the existing providers until the sort below renumbers everything.
                int sortPuriority = _searchProviders.Count;

                // Once per reset, adds a transaction provider for every sub-connection whose
                // system info has an application server name, mixes each one in, and then sorts.
                if (!_remoteSearchProvidersAlreadyMixedIn)
                {
                    foreach (Connection connection in SubConnections)
                    {
                        if (connection.GetSysParamValue(SystemInfoParamT.APP_SERVER_NAME).IsSet())
                        {
                            var transactionSearchProvider = new TransactionSearchProvider(connection)
                            {
                                IsEnabled = true,
                                SortPriority = sortPuriority
                            };
                            _searchProviders.Add(transactionSearchProvider);
                            sortPuriority++;
                            MixinBackendSearchProvider(transactionSearchProvider);
                        }
                    }
                    SortSearchProviders(null);
                    _remoteSearchProvidersAlreadyMixedIn = true;
                }

                // After that, a remote connection that has become active and has system info but
                // no provider yet gets one added on this call.
                bool remoteSearchProviderAlreadyExists = SearchProviderByRemoteConnectionAlreadyMixedIn();
                bool isLoggedIn = ActiveRemoteConnection != null
                                   && ActiveRemoteConnection.GetSysParamValue(SystemInfoParamT.APP_SERVER_NAME).IsSet();

                if (isLoggedIn && _remoteSearchProvidersAlreadyMixedIn && !remoteSearchProviderAlreadyExists)
                {
                    var transactionSearchProvider = new TransactionSearchProvider(ActiveRemoteConnection)
                    {
                        IsEnabled = true,
                        SortPriority = sortPuriority
                    };
                    _searchProviders.Add(transactionSearchProvider);
                    MixinBackendSearchProvider(transactionSearchProvider);
                    SortSearchProviders(null);
                }

                // Needs a primary connection, because its Name scopes the stored settings.
                // Sub-connection providers are hidden when the setting disables them; otherwise
                // only the provider belonging to the active remote connection is enabled and
                // shown.
                string systemID = ActivePrimaryConnection?.Name;
                if (systemID != null)
                {
                    foreach (SearchProvider searchProvider in _searchProviders)
                    {
                        if (searchProvider.Connection is SubConnection)
                        {
                            CfgProperty activeSysFavsProperty = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.SEARCH_INCLUDE_ACTIVE_SYSTEM_FAVORITES);
                            // The settings key is ISENABLED_PREFIX + DisplayName + "_" + GUID, so
                            // a provider named X with GUID g reads "SP_IsEnabled_X_g" for this
                            // system; when nothing is stored, the active-system-favorites value is
                            // the default.
                            bool isEnabled = Settings.INSTANCE.FetchBoolean(ISENABLED_PREFIX + searchProvider.DisplayName + "_" + searchProvider.GUID, (bool)activeSysFavsProperty.Value, systemID);

                            var activeConnectionIsRemoteConnection = (searchProvider.Connection == ActiveRemoteConnection);

                            if (!isEnabled)
                            {
                                searchProvider.IsEnabled = false;
                                searchProvider.IsHidden = true;
                            }
                            else
                            {
                                searchProvider.IsEnabled = activeConnectionIsRemoteConnection;
                                searchProvider.IsHidden = !activeConnectionIsRemoteConnection;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Set by GetSearchProviders after a logged-in build and cleared only by
        /// ResetSearchProviders; while true, built-in providers are not mixed into the landscape
        /// again.
        /// </summary>
        private bool _backendSearchProvidersAlreadyMixedIn = false;
        /// <summary>
        /// Set once the per-sub-connection providers have been added, and cleared only by
        /// ResetSearchProviders.
        /// </summary>
        private bool _remoteSearchProvidersAlreadyMixedIn = false;
        /// <summary>
        /// Together with a provider's display name and ID, these prefixes form the settings keys;
        /// the values are stored per system, using the connection name as scope.
        /// </summary>
        public const string SORTPRIO_PREFIX = "SP_SortPrio_";
        public const string ISENABLED_PREFIX = "SP_IsEnabled_";


        /// <summary>
        /// When a connection is known, stored per-system priorities and enabled flags are applied;
        /// then the list is sorted and renumbered. With no connection and no primary connection,
        /// the settings step is skipped, but the sort and renumbering still run.
        /// </summary>
        private void SortSearchProviders(Connection connection = null, SearchProvider desktopSearchProvider = null)
        {
            if (connection == null)
            {
                connection = ActivePrimaryConnection;
            }
            CfgProperty favoriteProperty =
                NwbcConfiguration.Instance.GetSingleProperty(
                    CfgEnums.SEARCH_INCLUDE_LOCAL_FAVORITES);
            CfgProperty navTreeProperty =
                NwbcConfiguration.Instance.GetSingleProperty(
                    CfgEnums.SEARCH_INCLUDE_NAVTREE);
            CfgProperty desktopSearchProperty =
                NwbcConfiguration.Instance.GetSingleProperty(
                    CfgEnums.SEARCH_USE_DESKTOP_SEARCH);
            CfgProperty activeSysFavsProperty =
                NwbcConfiguration.Instance.GetSingleProperty(
                    CfgEnums.SEARCH_INCLUDE_ACTIVE_SYSTEM_FAVORITES);

            foreach (SearchProvider provider in _searchProviders)
            {
                if (connection != null)
                {
                    // SortPriority_TitleOfSearchProvider_SystemID
                    string systemID = connection.Name;
                    // Providers without a GUID are keyed by their connection's name, which
                    // requires the provider to have a connection.
                    string providerID = provider.GUID != null ? provider.GUID : provider.Connection.Name;
                    int sortPriority = Settings.INSTANCE.FetchInteger(SORTPRIO_PREFIX + provider.DisplayName + "_" + providerID, int.MaxValue, systemID);

                    // A stored value replaces the priority unless the provider holds -1. Such a
                    // provider sorts ahead of every non-negative one, and the renumbering below
                    // then replaces its -1 with its list position.
                    if (provider.SortPriority != -1 && sortPriority != int.MaxValue)
                    {
                        // Integer was fetched, so provider has own settings from user
                        provider.SortPriority = sortPriority;
                    }

                    // Favorites
                    // IsEnabledFavorites_TitleOfSearchProvider_SystemID
                    if (provider is FavoritesSearchProvider)
                    {
                        // Each provider type takes its default enabled state from its own config
                        // property; when the user has stored a value for this system, that stored
                        // value wins.
                        provider.IsEnabled = Settings.INSTANCE.FetchBoolean(ISENABLED_PREFIX + provider.DisplayName + "_" + providerID, (bool)favoriteProperty.Value, systemID);
                    }

                    else if (provider is NavTreeSearchProvider)
                    {
                        provider.IsEnabled = Settings.INSTANCE.FetchBoolean(ISENABLED_PREFIX + provider.DisplayName + "_" + providerID, (bool)navTreeProperty.Value, systemID);
                    }

                    else if (provider is TransactionSearchProvider)
                    {
                        provider.IsEnabled = Settings.INSTANCE.FetchBoolean(ISENABLED_PREFIX + provider.DisplayName + "_" + providerID, (bool)activeSysFavsProperty.Value, systemID);
                    }

                    else if (provider == desktopSearchProvider)
                    {
                        provider.IsEnabled = Settings.INSTANCE.FetchBoolean(ISENABLED_PREFIX + provider.DisplayName + "_" + providerID, (bool)desktopSearchProperty.Value, systemID);
                    }

                    else
                    {
                        // Providers of any other type, custom ones included, are enabled by
                        // default unless a stored setting says otherwise.
                        provider.IsEnabled = Settings.INSTANCE.FetchBoolean(ISENABLED_PREFIX + provider.DisplayName + "_" + providerID, true, systemID);
                    }
                }
            }

            _searchProviders.Sort(new SearchProviderComparer());

            // Adapt the sort priorities
            int i = 0;
            // Renumbering makes the priorities contiguous; for example, priorities 3, 7 and
            // int.MaxValue become 0, 1 and 2.
            foreach (var searchProvider in _searchProviders)
            {
                searchProvider.SortPriority = i++;
            }
        }

        /// <summary>
        /// Tests whether any cached provider already belongs to the currently active remote
        /// connection.
        /// </summary>
        private bool SearchProviderByRemoteConnectionAlreadyMixedIn()
        {
            return _searchProviders.Any(searchProvider => searchProvider.Connection == ActiveRemoteConnection);
        }

        /// <summary>
        /// Disposable flag: construct it with true and dispose it at the end of a using block to
        /// mark a period during which content-change events are suppressed.
        /// </summary>
        private class InProcess : IDisposable
        {
            internal bool Value = true;

            public InProcess(bool value)
            {
                Value = value;
            }

            public void Dispose()
            {
                Value = false;
            }
        }

        /// <summary>
        /// Orders by SortPriority, computed as a subtraction, and breaks ties with the
        /// culture-sensitive string.CompareTo on DisplayName.
        /// </summary>
        internal class SearchProviderComparer : IComparer<SearchProvider>
        {
            public int Compare(SearchProvider x, SearchProvider y)
            {
                if (x != null && y != null)
                {
                    int compVal = x.SortPriority - y.SortPriority;
                    if (compVal != 0)
                    {
                        return compVal;
                    }
                }
                // Also reached when either argument is null; it then compares display names
                // directly.
                return x.DisplayName.CompareTo(y.DisplayName);
            }

        }


        /// <summary>
        /// Get all <see cref="SearchProvider"/> that are accessible offline from the user's registry settings.
        /// </summary>
        /// <returns>All searchProviders found in the user's registry</returns>
        public static async Task<List<SearchProvider>> GetCustomSearchProviders()
        {
            // Builds a provider for each landscape search-provider service that has a URL set. The
            // catch surrounds the whole loop, so one failure stops the scan, and the providers
            // built so far are returned.
            var providers = new List<SearchProvider>();
            #region Custom Search Providers

            try
            {
                // Get search provider services:
                List<LandscapeServiceSearchProvider> services = Landscape.Instance.GetServices<LandscapeServiceSearchProvider>();
                foreach (LandscapeServiceSearchProvider service in services)
                {
                    string url = service.Url;

                    if (url.IsSet())
                    {
                        string mnemonic = service.Mnemonic;
                        SearchCanvasAppType type = service.Type;
                        // A provider belongs to the web synthetic connection unless its URL
                        // authority matches that of the primary connection.
                        Connection connection = SyntheticRuntime.WEB_CONNECTION;

                        // Check whether any available connection URL is prefix of the limited search provider:
                        if (INSTANCE.ActivePrimaryConnection?.Url != null)
                        {
                            try
                            {
                                // Authority covers host and any non-default port, so "h:1" and
                                // "h:2" do not match; an unparsable URL is logged at debug level,
                                // and the provider stays on the web connection.
                                if (new Uri(INSTANCE.ActivePrimaryConnection.Url).Authority == new Uri(url).Authority)
                                {
                                    connection = INSTANCE.ActivePrimaryConnection;
                                }
                            }
                            catch (Exception e)
                            {
                                Log<Ambits.Runtime>.Debug("Failed to compare URLs: ", INSTANCE.ActivePrimaryConnection.Url, " == ", url, " ==> ", e.Message);
                            }
                        }

                        CanvasAppType t;
                        // Converts the stored search app type to a canvas type; unknown values,
                        // and FIORI, become PORTAL_FRAME_CONTENT_VIEW_WINDOW.
                        switch (type)
                        {
                            case SearchCanvasAppType.FIORI:
                                t = CanvasAppType.PORTAL_FRAME_CONTENT_VIEW_WINDOW;
                                break;
                            case SearchCanvasAppType.WEB_MIN:
                                t = CanvasAppType.BACKEND;
                                break;
                            case SearchCanvasAppType.WEB_MAX:
                                t = CanvasAppType.BUSINESS_INTELLIGENCE;
                                break;
                            case SearchCanvasAppType.WEB_DYN:
                                t = CanvasAppType.BEX_BW_QUERY_VIEW;
                                break;
                            case SearchCanvasAppType.WEB_NOHF:
                                t = CanvasAppType.BACKEND_WEBTABLE_ONLY;
                                break;
                            case SearchCanvasAppType.WEB_INT:
                                t = CanvasAppType.OSLC_CONTENT_VIEW_WINDOW;
                                break;
                            case SearchCanvasAppType.SAP_GUI_CL:
                                t = CanvasAppType.SAP_GUI;
                                break;
                            case SearchCanvasAppType.PORTAL_FRAME_PAGE_WINDOW:
                                t = CanvasAppType.PORTAL_FRAME_PAGE_WINDOW;
                                break;
                            default:
                                t = CanvasAppType.PORTAL_FRAME_CONTENT_VIEW_WINDOW;
                                break;
                        }

                        // Name, mnemonic and GUID come from the landscape service, so
                        // SortSearchProviders finds the stored settings for the provider under its
                        // GUID.
                        SearchProvider provider = await SearchProvider.Create(connection, url, true, t);
                        provider.DisplayName = service.Name;
                        provider.Mnemonic = mnemonic;
                        provider.GUID = service.GUID;
                        providers.Add(provider);
                    }
                }
            }
            catch (Exception ex)
            {
                Log<Ambits.Runtime>.LogException(ex, "Failed to retrieve custom search providers from NwbcConfig");
            }
            #endregion

            return providers;
        }

        #endregion FacadeContentExplorer

        #region TreeContentProducer

        #region IConnectionRunner

        /// <summary>
        /// return an array of all connections contained in this view.
        /// if initialization isn't finished yet the returnvalue might be not complete.
        /// </summary>
        /// <returns><see cref="Connection"></see>[] all connection instances as an array.</returns>
        public IEnumerable<Connection> Connections
        {
            get
            {
                // A new list is built on every read from each runtime's connections, in runtime
                // order; temporary connections appear only if a runtime holds them.
                var result = new List<Connection>();

                foreach (Runtime runtime in Runtimes)
                {
                    result.AddRange(runtime.Connections);
                }

                return result;
            }
        }

        public IEnumerable<Connection> SubConnections
        {
            get
            {
                // A new list is built on every read, so ActiveRemoteConnection and the
                // sub-connection loops rebuild it each time they read this property.
                var result = new List<Connection>();

                foreach (Runtime runtime in Runtimes)
                {
                    result.AddRange( runtime.SubConnections );
                }

                return result;
            }
        }

        public IEnumerable<Connection> ActiveConnections
        {
            get
            {
                // Connections that are not OFFLINE, from the runtimes first and then from the
                // temporary list; reading this also runs the TempConnections bookkeeping.
                var result = new List<Connection>();

                foreach (var conn in Connections)
                {
                    if (conn.Status.State != ConnectionState.OFFLINE)
                        result.Add(conn);
                }
                
                foreach (var conn in TempConnections)
                {
                    if (conn.Status.State != ConnectionState.OFFLINE && !result.Contains(conn))
                        result.Add(conn);
                }
                
                return result;
            }
        }


        /// <summary>
        /// Combines the personalization trees of all active connections under one synthetic root; a
        /// connection that throws is logged and left out, and nodes that still have a parent are
        /// dropped.
        /// </summary>
        public async Task<Node> GetPersonalizationTree()
        {
            var children = new List<Node>();

            foreach (Connection activeConnection in ActiveConnections)
            {
                try
                {
                    children.AddRange(CheckTopLevelConsistency(await activeConnection.GetPersonalizationTree()));
                }
                catch (Exception ex)
                {
                    Log<Ambits.Runtime>.LogException(ex, "Failed to get personalization tree from connection: " + activeConnection.Name);
                }
            }

            var virtualRoot = new MutableNode(SyntheticRuntime.NO_CONNECTION, "$$Virtual Personalization Root$$");
            virtualRoot.Change.Children.AddRange(children);

            return virtualRoot;
        }

        /// <summary>
        /// Same combining as the personalization tree, for menu trees: failures are logged per
        /// connection, and the rest still contribute.
        /// </summary>
        public async Task<Node> GetMenuTree()
        {
            var children = new List<Node>();

            foreach (Connection activeConnection in ActiveConnections)
            {
                try
                {
                    children.AddRange(CheckTopLevelConsistency(await activeConnection.GetMenuTree()));
                }
                catch (Exception ex)
                {
                    Log<Ambits.Runtime>.LogException(ex, "Failed to get menu tree from connection: " + activeConnection.Name);
                }
            }

            var virtualRoot = new MutableNode(SyntheticRuntime.NO_CONNECTION, "$$Virtual Menu Root$$");
            virtualRoot.Change.Children.AddRange(children);

            return virtualRoot;
        }

        /// <summary>
        /// Returns only nodes without a parent, logging each rejected node; null input gives an
        /// empty list.
        /// </summary>
        internal static IEnumerable<Node> CheckTopLevelConsistency(IEnumerable<Node> toplevelNodes)
        {
            var result = new List<Node>();
            if (toplevelNodes != null)
            {
                foreach (Node topLevelNode in toplevelNodes)
                {
                    if (topLevelNode.Parent != null)
                    {
                        Log<Ambits.Runtime>.Error("Top-level node returns non-null parent: ", topLevelNode, " Parent: ",
                                  topLevelNode.Parent);
                    }
                    else
                    {
                        result.Add(topLevelNode);
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Same per-connection combining for help trees, with failing connections skipped after
        /// logging.
        /// </summary>
        public async Task<Node> GetHelpTree()
        {
            var children = new List<Node>();

            foreach (Connection activeConnection in ActiveConnections)
            {
                try
                {
                    children.AddRange(CheckTopLevelConsistency(await activeConnection.GetHelpTree()));
                }
                catch (Exception ex)
                {
                    Log<Ambits.Runtime>.LogException(ex, "Failed to get help tree from connection: " + activeConnection.Name);
                }
            }

            var virtualRoot = new MutableNode(SyntheticRuntime.NO_CONNECTION, "$$Virtual Help Root$$");
            virtualRoot.Change.Children.AddRange(children);

            return virtualRoot;
        }

        #endregion IConnectionRunner

        #endregion TreeContentProducer

        #region SideNavigationContentProducer

        /// <summary>
        /// Written only by the MixRemoteFavoritesIntoMenuTree setter, which has no getter.
        /// </summary>
        internal bool _mixRemoteFavoritesIntoMenuTree;

        /// <summary>
        /// Set whether to mix-in remote favorites into menu tree. (Defaults to false).
        /// </summary>
        public bool MixRemoteFavoritesIntoMenuTree
        {
            // Assigning the current value does nothing; a real change fires EvContentChanged,
            // except while the runtime states are being initialised.
            set
            {
                if (_mixRemoteFavoritesIntoMenuTree == value)
                {
                    return;
                }

                _mixRemoteFavoritesIntoMenuTree = value;
                if (!_runtimeStatesBeingInitialized.Value)
                {
                    EvContentChanged();
                }
            }
        }

        /// <summary>Set whether to mix-in remote favorites into nav tree. (Defaults to false).</summary>
        public bool MixRemoteFavoritesIntoNavigationTree
        {
            set
            {
                // The value is kept in HttpRuntime's static member, so this setter only passes
                // changes on and raises the content change.
                if (HttpRuntime.MixRemoteFavoritesIntoNavigationTree == value)
                {
                    return;
                }

                HttpRuntime.MixRemoteFavoritesIntoNavigationTree = value;

                if (!_runtimeStatesBeingInitialized.Value)
                {
                    EvContentChanged();
                }
            }
        }

        public bool UseSapMenuTreeInsteadOfRoleTree
        {
            set
            {
                if (HttpRuntime.UseSapMenuTreeInsteadOfRoleTree == value)
                {
                    return;
                }

                HttpRuntime.UseSapMenuTreeInsteadOfRoleTree = value;

                // Unlike the other setters, this one also requires a logged-in primary connection
                // before it raises the content change.
                if (!_runtimeStatesBeingInitialized.Value &&
                    (ActivePrimaryConnection != null) &&
                    ActivePrimaryConnection.IsLoggedIn)
                {
                    EvContentChanged();
                }
            }
        }

        public bool ShowTechnicalNames
        {
            set
            {
                // Stored on HttpRuntime's static member as well; a real change outside
                // initialisation raises the content change.
                if (HttpRuntime.ShowTechnicalNames == value)
                {
                    return;
                }

                HttpRuntime.ShowTechnicalNames = value;

                if (!_runtimeStatesBeingInitialized.Value)
                {
                    EvContentChanged();
                }
            }
        }

        #endregion SideNavigationContentProducer

        #region ILoginEvents

        public void EvUserPasswordNeeded(ref string user, ref System.Security.SecureString password, out bool dataConfirmed)
        {
            using (new Footprint())
            {
                // The ref and out values are passed straight through, so the UI decides the user,
                // the password and whether the data was confirmed.
                _uiCallback.UserPasswordNeeded(ref user, ref password, out dataConfirmed);
            }
        }

        public IntPtr GetHandleOfActiveWindow()
        {
            using (new Footprint())
            {
                // Any exception from the UI callback yields IntPtr.Zero in place of a window
                // handle.
                try
                {
                    return _uiCallback.GetHandleOfActiveWindow();
                }
                catch (Exception)
                {
                    return IntPtr.Zero;
                }
            }
        }

        #endregion ILoginEvents

        #region INwbcApi

        public void EvResolveStartupIntent(string intent)
        {
            _uiCallback.ResolveStartupIntent(intent);
        }

        /// <inheritdoc />
        public async Task<IFavorite[]> GetFavorites()
        {
            FavoritesManager favoritesManager = await INSTANCE.GetFavoritesManager();

            // ToArray gives callers a snapshot, so later changes in the manager do not show up in
            // the returned array.
            return favoritesManager.AllActiveFavorites.ToArray();
        }

        public IRecent[] GetRecentsLru()
        {
            return INSTANCE.RecentsManager.GetRecentsLru().ToArray();
        }

        public IRecent[] GetRecentsMfu()
        {
            return INSTANCE.RecentsManager.GetRecentsMfu().ToArray();
        }

        public void LoadRecents()
        {
            // Passes true to LoadRecents; this wrapper adds nothing else.
            INSTANCE.RecentsManager.LoadRecents(true);
        }

        public Node GetIndexPageNode()
        {
            // Gives a node on the primary connection that points at the configured navigation-tree
            // host; null without a primary connection.
            Connection primaryConnection = INSTANCE.ActivePrimaryConnection;
            if (primaryConnection != null)
            {
                string title = Translation.Get(NwbcTextID.SH_INDEX_PAGE);
                var nodeId = ContentNodeEnum.GetString(ContentNode.IndexPage);
                var url = ConfigManager.Instance.ReadValue<string>(ConfigEntry.HTTP_HOST_NAVTREE);

                var node = new MutableNode(primaryConnection, title, nodeId, url, CanvasAppType.BACKEND_WEBTABLE_ONLY);
                return node;
            }

            return null;
        }

        public Node GetEmptyGuiPageNode()
        {
            // Only a SapGuiConnection primary connection gets a blank GUI page. The URL is the
            // AbsoluteUri of the connection URL, or of a fixed fallback URI when the URL is unset,
            // followed by a webgui path naming the connection as system ID.
            SapGuiConnection connection = INSTANCE.ActivePrimaryConnection as SapGuiConnection;
            if (connection != null)
            {
                var nodeid = ContentNodeEnum.GetString(ContentNode.Blank);
                var url = (connection.Url.IsSet() ? new Uri(connection.Url) : new Uri("http://host.example")).AbsoluteUri + "sap/bc/gui/sap/its/webgui;~sysid=" + connection.Name + ";~service=3131";

                var node = new MutableNode(connection, "SAP GUI", nodeid, url, CanvasAppType.SAP_GUI);
                return node;
            }

            return null;
        }

        public Node GetNewFioriPageNode()
        {
            // Only for an OSS primary connection; the node uses the startup URL with its
            // sap-language parameter removed.
            Connection primaryConnection = INSTANCE.ActivePrimaryConnection;
            if (primaryConnection != null && primaryConnection.Type == ConnectionType.OSS)
            {
                string title = Translation.Get(NwbcTextID.SH_NEWTAB_PAGE);
                var nodeId = ContentNodeEnum.GetString(ContentNode.NewFioriPage);
                string defaultUrl = primaryConnection.StartupUrl;
                URLTools.RemoveURLParamater(ref defaultUrl, "sap-language");
                var node = new MutableNode(primaryConnection, title, nodeId, defaultUrl, CanvasAppType.PORTAL_FRAME_CONTENT_VIEW_WINDOW);
                return node;
            }

            return null;
        }

        public Node GetEasyAccessPageNode()
        {
            HttpConnection connection = INSTANCE.ActivePrimaryConnection as HttpConnection;
            // The config cast is evaluated on every call, even when no HTTP primary connection
            // exists.
            var useClassicBackenEasyAccessTile = (bool)NwbcConfig.INSTANCE.GetSinglePropertyValue(CfgEnums.USE_CLASSIC_BACKEND_EASY_ACCESS_TILE);
            if (connection != null && !connection.IsFiori && useClassicBackenEasyAccessTile)
            {
                var nodeId = ContentNodeEnum.GetString(ContentNode.SapEasyAccess);
                // Joins the system info's server URL and client with the system ID and service,
                // then adds a query for transaction SMEN with the connection's client and
                // language; the parts are concatenated without separators.
                var url = connection.GetSysParamValue(SystemInfoParamT.APP_SERVER_URL) + connection.GetSysParamValue(SystemInfoParamT.CLIENT) + ";~sysid=" + connection.SystemId + ";~service=" + connection.GetSysParamValue(SystemInfoParamT.SERVICE) + "?~transaction=SMEN&sap-client=" + connection.Client + "&sap-language=" + connection.Language;
                var node = new MutableNode(connection, "SAP GUI", nodeId, url, CanvasAppType.SAP_GUI);
                return node;
            }

            return null;
        }

        public object GetSapGuiShortCutSession(string shortCutPath)
        {
            return _uiCallback.GetSapGuiShortCutSession(shortCutPath);
        }

        public string GetClientVersion()
        {
            // The two strings are concatenated with no separator, so version "1.0" with patch
            // level "5" returns "1.05".
            return ClientVersion + PatchLevel;
        }

        public string GetPatchLevel()
        {
            return PatchLevel;
        }

        public Node GetNewTabPageNode()
        {
            Connection primaryConnection = INSTANCE.ActivePrimaryConnection;
            if (primaryConnection != null)
            {
                string title = Translation.Get(NwbcTextID.SH_NEWTAB_PAGE);
                var nodeId = ContentNodeEnum.GetString(ContentNode.NewTabpage);

                MutableNode node;
                // BACKEND_EASYACCESS primary connections that use display rules open their own URL
                // under a fixed node ID; all others get the local registry page.
                bool displayRules = primaryConnection.LandscapeService is LandscapeServiceNwbc && ((LandscapeServiceNwbc)primaryConnection.LandscapeService).UseDisplayRules;
                // Exception: User could be redirected to any URL
                if (primaryConnection.Type.Equals(ConnectionType.BACKEND_EASYACCESS) && displayRules)
                {
                    node = new MutableNode(primaryConnection, title, "__URL_NAV_PAGE__", primaryConnection.Url, CanvasAppType.PORTAL_PAGE_DESIGNER_LITE);
                }
                else
                {
                    var url = ConfigManager.Instance.ReadValue<string>(ConfigEntry.HTTP_HOST_LOCAL_REGISTRY);
                    node = new MutableNode(primaryConnection, title, nodeId, url, CanvasAppType.BACKEND_WEBTABLE_ONLY);
                }

                return node;
            }

            return null;
        }

        public async Task<Node> FindNodeById(string nodeId)
        {
            // Returns the first node any active connection finds; unlike GetNavigationNode,
            // nothing is searched on the client side.
            foreach (Connection activeConnection in ActiveConnections)
            {
                Node node = await activeConnection.FindNode(nodeId);
                if (node != null)
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// The bool in the result is preventHistory: true for unset IDs and the three built-in
        /// pages, false otherwise. After the built-in pages, favorites are searched first, then the
        /// most-frequently-used recents, then the least-recently-used recents.
        /// </summary>
        public async Task<KeyValuePair<bool, Node>> FindClientNode(string nodeId)
        {
            bool preventHistory = true;

            if (!nodeId.IsSet())
            {
                return new KeyValuePair<bool, Node>(preventHistory, null);
            }

            if (nodeId == ContentNodeEnum.GetString(ContentNode.IndexPage))
            {
                return new KeyValuePair<bool, Node>(preventHistory, GetIndexPageNode());
            }
            if (nodeId == ContentNodeEnum.GetString(ContentNode.NewTabpage))
            {
                return new KeyValuePair<bool, Node>(preventHistory, GetNewTabPageNode());
            }
            if (nodeId == ContentNodeEnum.GetString(ContentNode.SapEasyAccess))
            {
                return new KeyValuePair<bool, Node>(preventHistory, GetEasyAccessPageNode());
            }

            preventHistory = false;

            foreach (IFavorite favorite in (await GetFavoritesManager()).AllActiveFavorites)
            {
                if (favorite.NodeId == nodeId)
                {
                    return new KeyValuePair<bool, Node>(preventHistory, await FavoritesManager.GetNode(favorite.Uuid));
                }
            }

            foreach (IRecent recentsMfu in RecentsManager.GetRecentsMfu())
            {
                if (recentsMfu.NodeId == nodeId)
                {
                    // The cast requires every recent returned by the manager to be a Recent
                    // instance.
                    var node = await ((Recent)recentsMfu).CreateNode();
                    return new KeyValuePair<bool, Node>(preventHistory, node);
                }
            }

            foreach (IRecent recentsLru in RecentsManager.GetRecentsLru())
            {
                if (recentsLru.NodeId == nodeId)
                {
                    var node = await ((Recent)recentsLru).CreateNode();
                    return new KeyValuePair<bool, Node>(preventHistory, node);
                }
            }

            return new KeyValuePair<bool, Node>(preventHistory, null);
        }

        public Node GetFederatedVirtualRoot()
        {
            return VIRTUAL_ROOT;
        }

        /// <summary>
        /// One shared root for the whole process, created when the type is initialised and returned
        /// by GetFederatedVirtualRoot.
        /// </summary>
        public static readonly Node VIRTUAL_ROOT = new VirtualRoot();

        #endregion INwbcApi

        public bool SuspendedUrlExists(SessionId sessionId)
        {
            using (new Footprint<Ambits.Runtime>(null," sessionId=", sessionId))
            {
                return _uiCallback.OnFoundationSuspendedURLExists(sessionId);
            }
        }

        public void EvAddRemoteSearchProviders()
        {
            // Reuses the full reset, so the remote providers reappear once the background rebuild
            // has run.
            ResetSearchProviders();
        }

        public void EvDynamicSearchProviderAdded(Session session, string openSearchUrl)
        {
            // Runs on the thread pool: it creates a provider for the session node's connection,
            // attaches it to the session, and shows a tray balloon unless balloons for this are
            // turned off.
            Task.Run(async () =>
            {
                if ((bool)NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.SEARCH_DO_REMOTE_LOOKUP))
                {
                    DynamicOpenSearchProvider dynamicOpenSearchProvider = await DynamicOpenSearchProvider.Create(openSearchUrl, session.Node.Connection);
                    session.DynamicSearchProvider = dynamicOpenSearchProvider;

                    Log.Debug("Added dynamic search provider '", dynamicOpenSearchProvider.DisplayName, "' for current page:", openSearchUrl);

                    var showBallon = NwbcConfiguration.Instance
                        .GetSinglePropertyValue<bool>(CfgEnums.BALLOON_DYNAMIC_SEARCHPROVIDER_ENABLED);
                    if (!showBallon)
                    {
                        return;
                    }

                    var title = Translation.Get(NwbcTextID.SH_ANNOUNCE_DYNAMIC_SEARCHPROV_TIT);
                    var message =
                        Translation.Get(NwbcTextID.SH_ANNOUNCE_DYNAMIC_SEARCHPROV_MSG,
                                        dynamicOpenSearchProvider.DisplayName);
                    // The handler passed with the balloon sets the balloon flag to false, passing
                    // true as the final argument of SetSinglePropertyValue, so later dynamic
                    // providers show no balloon.
                    EventHandler handler = (b, e) =>
                    {
                        NwbcConfiguration.Instance.SetSinglePropertyValue(
                            CfgEnums.BALLOON_DYNAMIC_SEARCHPROVIDER_ENABLED, false, true);
                    };

                    NwbcTrayIcon.INSTANCE.ShowBalloon(
                        ToolTipIcon.Info, title, message, handler);
                }
            });
        }

        public void EvDemandLogOff(String logOffUrl)
        {
            using (new Footprint<Ambits.Runtime>())
            {
                _uiCallback.LogOffInUi(logOffUrl);
            }
        }

        public void ResetTabManager()
        {
            // The next read of TabManager creates a new instance.
            _tabManager = null;
        }

        internal void ClearAllConnections()
        {
            foreach (var runtime in Runtimes)
            {
                // Clears the connection collection of every runtime; the temporary-connection
                // lists kept here are not touched.
                runtime.Connections.Clear();
            }
        }

        internal void SendPersistedDataChangedCmd(PersistedDataType dataType, RefreshDataState refreshState,
            bool toSender)
        {
            // Sent only while a primary connection is logged in; it is identified to the UI by its
            // landscape GUID.
            if (ActivePrimaryConnection != null && ActivePrimaryConnection.IsLoggedIn)
            {
                _uiCallback.SendPersistedDataChanged(ActivePrimaryConnection.LandscapeService.GUID, dataType, refreshState, toSender);
            }
        }

        public Connection FindSubConnectionBySID(string systemId)
        {
            // System-ID lookup is delegated to HttpRuntime, so only its sub-connections can match.
            return HttpRuntime.INSTANCE.FindSubConnectionBySId(systemId);
        }
    }
}
