/*
 * Keeps the connections to systems reached over HTTP and carries out their logon, requests and
 * navigation-tree loading. HttpRuntime is one shared instance: it builds an offline connection for
 * each configured landscape service, adds temporary connections for URL starts, and keeps a locked
 * list of sub-connections that it searches by session or system id. An HttpConnection logs on by
 * collecting credentials, fetching system info through Request, and going online. It then starts a
 * single load of its navigation tree, which the tree getters and node searches all share. ClearAll
 * drops the cached system info and tree, so the next use requests them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.httpruntime.login.api;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.search;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.model.api.runtime.simulator;
using com.sap.nw.nwbc.model.api.runtime.systeminfo;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using ConnectionType = com.sap.nw.nwbc.model.api.runtime.ConnectionType;

namespace com.sap.nw.nwbc.httpruntime.core
{
    /// <summary>
    /// The runtime of the systems reached over HTTP: one connection per HTTP and launchpad
    /// system of the landscape, the temporary connections of URL starts, and the sub-connections
    /// to the systems that pages navigate to.
    /// </summary>
    public class HttpRuntime : Runtime
    {
        /// <summary>
        /// The single shared runtime; HttpRuntimeUtil reads ActiveConnection from this instance.
        /// </summary>
        public static readonly HttpRuntime INSTANCE = new HttpRuntime();

        /// <summary>
        /// Guarded by locking on the list itself; readers get a copy through SubConnections, so
        /// they can enumerate while other threads add.
        /// </summary>
        private readonly List<SubConnection> _subConnections = new List<SubConnection>();

        public static bool MixRemoteFavoritesIntoNavigationTree { get; set; }

        public static bool UseSapMenuTreeInsteadOfRoleTree { get; set; }

        public static bool ShowTechnicalNames { get; set; }

        public override string Name
        {
            get { return "HTTP Runtime"; }
        }

        public IRuntimeEvents Events { get; private set; }

        public ISessionContextEvents SessionContextEvents { get; private set; }

        /// <summary>
        /// The connection that logged on last.
        /// </summary>
        public HttpConnection ActiveConnection { get; internal set; }

        /// <summary>
        /// Replaces every connection with fresh ones built from the landscape and empties the
        /// sub-connection list, so calling it again discards earlier connection objects.
        /// </summary>
        public void Init(IRuntimeEvents events, ISessionContextEvents sessionContextEvents)
        {
            Events = events;
            SessionContextEvents = sessionContextEvents;
            Connections.Clear();
            Connections.AddRange(LoadConnections());
            lock (_subConnections)
            {
                _subConnections.Clear();
            }
        }

        public override List<Connection> LoadConnections()
        {
            var connections = new List<Connection>();
            // Plain services become HttpConnection and launchpad services become FioriConnection,
            // in that order; all start OFFLINE and are marked CreatedByAdmin.
            foreach (LandscapeServiceNwbc service in Landscape.Instance.GetServices<LandscapeServiceNwbc>())
            {
                connections.Add(new HttpConnection(this, ConnectionState.OFFLINE, service.Type.ToConnectionType(), service) { CreatedByAdmin = true });
            }
            foreach (LandscapeServiceFiori service in Landscape.Instance.GetServices<LandscapeServiceFiori>())
            {
                connections.Add(new FioriConnection(this, ConnectionState.OFFLINE, service.Type.ToConnectionType(), service) { CreatedByAdmin = true });
            }
            return connections;
        }

        public override IEnumerable<Connection> SubConnections
        {
            get
            {
                lock (_subConnections)
                {
                    // The copy is taken under the lock, so later CreateSubConnection calls do not
                    // change a list the caller is enumerating.
                    return _subConnections.ToList();
                }
            }
        }

        /// <summary>
        /// A connection for a URL start; its landscape service is kept as a temporary one.
        /// </summary>
        public Connection CreateTemporaryConnection(Uri uri, SapNwbcUrl sapNwbcUrl, ConnectionType type)
        {
            var service = new LandscapeServiceNwbc
            {
                Name = uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port),
                Url = uri.AbsoluteUri,
                Type = type.ToString(),
                User = sapNwbcUrl.User,
                Language = sapNwbcUrl.Language,
                Client = sapNwbcUrl.AbapClient,
                IsTemporary = true,
            };
            // The service is registered in the landscape before the connection is added;
            // AddConnection skips a connection that is already present.
            Landscape.Instance.AddService(service);
            var connection = new HttpConnection(this, ConnectionState.OFFLINE, type, service);
            AddConnection(connection);
            return connection;
        }

        public SubConnection CreateSubConnection(string url, string user, string language, string client, ConnectionType type, LandscapeService parent)
        {
            // The name is the URL's authority, for example "h:8443"; new Uri throws on a relative
            // or malformed url. Sub-connections go only into the sub-connection list, not into
            // Connections.
            var service = new LandscapeServiceNwbc { Name = new Uri(url).Authority, Url = url, User = user, Language = language, Client = client, Type = type.ToString(), ToBeSaved = false };
            var subConnection = new SubConnection(this, type, service);
            lock (_subConnections)
            {
                _subConnections.Add(subConnection);
            }
            return subConnection;
        }

        public void AddConnection(Connection connection)
        {
            // Adding the same connection twice is a no-op, because Contains finds the earlier
            // entry.
            if (!Connections.Contains(connection))
            {
                Connections.Add(connection);
            }
        }

        public SubConnection FindSubConnectionBySessionId(SessionId id)
        {
            // Scans a snapshot and returns null when no sub-connection has created a session with
            // this id.
            return SubConnections.Cast<SubConnection>().FirstOrDefault(s => s.HasSession(id));
        }

        public SubConnection FindSubConnectionBySId(string systemId)
        {
            // The comparison ignores case, so "abc" matches "ABC"; when several match, the one
            // added first wins.
            return SubConnections.Cast<SubConnection>().FirstOrDefault(s => string.Equals(s.SystemId, systemId, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// What a system answered for a client URL.
    /// </summary>
    public class ResolvedNwbcUrl
    {
        public string ResolvedUrl { get; internal set; }
        public CanvasAppType NodeType { get; internal set; }
        public LsapiNavMode Mode { get; internal set; }
        public string NodeId { get; internal set; }
        /// <summary>
        /// Null when the answer has no nodeId, or when no node of the loaded trees has that id.
        /// </summary>
        public Node FoundNode { get; internal set; }
    }

    /// <summary>
    /// A connection to a system over HTTP. Every request goes to the connection's URL plus a key
    /// (such as ~api/getsysteminfo), with sap-client and sap-language and the user's
    /// credentials (basic authentication); while TestContentSimulator.UseSimulator is on, the
    /// simulator answers instead.
    /// </summary>
    public class HttpConnection : Connection
    {
        /// <summary>
        /// The password entered at logon, as a string; Request puts it in the Authorization header.
        /// </summary>
        private string _password;
        /// <summary>
        /// The single tree-loading task, shared so that concurrent callers await the same request;
        /// ClearAll resets it.
        /// </summary>
        private Task<NavigationTree> _treeLoading;
        private HttpNavigationVirtualRoot _root;

        public HttpConnection(HttpRuntime runtime, ConnectionState state, ConnectionType type, LandscapeService landscapeService)
            : base(runtime, landscapeService, state, type)
        {
            var service = landscapeService as LandscapeServiceNwbc;
            // When the service is not a LandscapeServiceNwbc, Url, StartupUrl, Client and Language
            // stay null.
            Url = StartupUrl = service?.Url;
            Client = service?.Client;
            Language = service?.Language;
        }

        /// <summary>
        /// Gives the login screen that asks for the credentials.
        /// </summary>
        public GetLoginUi GetLoginScreen { get; set; }

        public SystemInfo SystemInfo { get; private set; }

        public virtual bool IsFiori
        {
            get { return false; }
        }

        public bool IsBackendInAccessibilityMode
        {
            // False before logon and after ClearAll, because SystemInfo is null then.
            get { return SystemInfo != null && SystemInfo.Accessibility; }
        }

        public override IEnumerable<string> Whitelist
        {
            // Null until the system info is loaded.
            get { return SystemInfo?.Whitelist; }
        }

        public HttpNavigationVirtualRoot Root
        {
            // Created on first access; after ClearAll a new root is created.
            get { return _root ?? (_root = new HttpNavigationVirtualRoot(this)); }
        }

        /// <summary>
        /// The loaded tree; null until it is loaded.
        /// </summary>
        internal NavigationTree Tree { get; private set; }

        public bool IsSystemInfoEmpty()
        {
            return SystemInfo == null;
        }

        public override string GetSysParamValue(SystemInfoParamT param)
        {
            return SystemInfo?.GetParam(param);
        }

        public override void ClearAll()
        {
            // Leaves the status unchanged; the next tree request goes back to the system.
            SystemInfo = null;
            Tree = null;
            _treeLoading = null;
            _root = null;
        }

        /// <summary>
        /// Logs on: takes user and password from the login screen, or else asks the program for
        /// them, and has the system check them. On success the connection is ONLINE and raises
        /// UICallBackLogonFinished with the task that loads its navigation tree; on refused
        /// credentials it is OFFLINE and throws LogonUnsuccessfulException.
        /// </summary>
        public override async Task Connect(SncSsoLogonMode sncSsoMode, CanvasWindowId windowId)
        {
            // The footprint covers the whole logon, including the failure paths.
            using (new Footprint(null, "connection=", Name))
            {
                SetStatus(ConnectionState.LOGGING_IN);
                // A user from an earlier logon takes precedence over the service's configured
                // user.
                string user = CurrentUser ?? (LandscapeService as LandscapeServiceNwbc)?.User;
                SecureString password = null;
                bool confirmed;
                // When there is no login-screen provider, or it returns null, the runtime events
                // are asked for the credentials instead.
                ILoginUi loginUi = GetLoginScreen?.Invoke(this);
                if (loginUi != null)
                {
                    confirmed = loginUi.GetCredentials(this, ref user, out password);
                }
                else
                {
                    ((HttpRuntime)Runtime).Events.EvUserPasswordNeeded(ref user, ref password, out confirmed);
                }

                // If the user cancels, the connection goes back to OFFLINE before the exception is
                // thrown.
                if (!confirmed)
                {
                    SetStatus(ConnectionState.OFFLINE);
                    throw new LogonUnsuccessfulException(this, "Logon to " + Name + " cancelled");
                }

                CurrentUser = user;
                // A null password becomes "".
                _password = ToPlainText(password);
                try
                {
                    // Only an HTTP 401 becomes LogonUnsuccessfulException; any other failure, such
                    // as another status, a network error or a parse error, resets the connection
                    // to OFFLINE and is rethrown unchanged.
                    SystemInfo = SystemInfo.Parse(await Request("~api/getsysteminfo"), this);
                }
                catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    SetStatus(ConnectionState.OFFLINE);
                    throw new LogonUnsuccessfulException(this, "Logon to " + Name + " refused");
                }
                catch (Exception)
                {
                    SetStatus(ConnectionState.OFFLINE);
                    throw;
                }

                SystemId = SystemInfo.SystemId;
                // Values configured on the service win, and the system's values fill in only when
                // the configured ones are null; the request at 304 already used the configured
                // ones.
                Client = Client ?? SystemInfo.Client;
                Language = Language ?? SystemInfo.Language;
                SetStatus(ConnectionState.ONLINE);
                ((HttpRuntime)Runtime).ActiveConnection = this;

                // The tree load is started here but not awaited, so Connect finishes while it
                // runs. LoadTreeAfterLogon turns a failure into false plus a log entry instead of
                // an exception.
                RaiseLogonFinished(windowId, LoadTreeAfterLogon());
            }
        }

        private async Task<bool> LoadTreeAfterLogon()
        {
            try
            {
                await LoadNavigationTree();
                return true;
            }
            catch (Exception e)
            {
                Log.LogException(e, "Failed to load the navigation tree of ", Name);
                return false;
            }
        }

        private static string ToPlainText(SecureString secure)
        {
            if (secure == null)
            {
                return "";
            }
            // Copies the secure string into unmanaged memory and reads it into a managed string;
            // the finally block zeroes and frees that memory even when reading throws.
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }

        /// <summary>
        /// The navigation tree, loaded once.
        /// </summary>
        internal Task<NavigationTree> LoadNavigationTree()
        {
            // Under the lock, only the first caller creates the task, and all later callers get
            // the same one until ClearAll. A failed task stays cached too, so later calls see the
            // same failure.
            lock (this)
            {
                return _treeLoading ?? (_treeLoading = LoadTree());
            }
        }

        private async Task<NavigationTree> LoadTree()
        {
            // The root argument is null, so top-level nodes have no parent.
            var tree = new NavigationTree(this, null, await Request("~api/getnavigationtree"));
            if (Type == ConnectionType.PORTAL)
            {
                string prefix = await Request("getnavigationurlprefix");
                foreach (MutableNode node in tree.All.SelectMany(Flatten).OfType<MutableNode>())
                {
                    if (node.Url.IsSet() && !node.Url.Contains("://"))
                    {
                        node.Change.Url = prefix + node.Url;
                    }
                }
            }
            // Tree is assigned only after the prefixing, so readers of Tree never see unprefixed
            // URLs.
            Tree = tree;
            return tree;
        }

        private static IEnumerable<Node> Flatten(IEnumerable<Node> nodes)
        {
            // Depth-first preorder: node A with children B (which has child C) and D yields A, B,
            // C, D.
            return nodes.SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));
        }

        public override async Task<ICollection<Node>> GetNavigationTree()
        {
            // Root picks the role or menu tree, and adds favorites, according to the HttpRuntime
            // flags.
            return await Root.GetChildren();
        }

        public override async Task<IEnumerable<Node>> GetMenuTree()
        {
            return (await LoadNavigationTree()).Menu;
        }

        public override async Task<IEnumerable<Node>> GetPersonalizationTree()
        {
            return (await LoadNavigationTree()).Personalization;
        }

        public override async Task<IEnumerable<Node>> GetHelpTree()
        {
            return (await LoadNavigationTree()).Help;
        }

        /// <summary>
        /// Finds the node in all trees of the system.
        /// </summary>
        public override async Task<Node> FindNode(string id)
        {
            // Without a loaded tree, while offline and without the simulator, returns null instead
            // of starting a request. Otherwise it searches roles, menu, favorites, personalization
            // and help in that order, and the first node with the id wins.
            if (Tree == null && Status.State != ConnectionState.ONLINE && !TestContentSimulator.UseSimulator)
            {
                return null;
            }
            return Flatten((await LoadNavigationTree()).All.SelectMany(n => n)).FirstOrDefault(n => n.Id == id);
        }

        /// <summary>
        /// The nodes of the loaded trees with this URL (and this type, when one is given).
        /// </summary>
        public override List<Node> FindMatchingNodes(CanvasAppType type, string url)
        {
            // Never triggers a load, so the result is empty until the tree has been loaded.
            if (Tree == null)
            {
                return new List<Node>();
            }
            // URLs must match exactly, and UNDEFINED matches any type; grouping by Id keeps the
            // first node per id, so a node that appears in several trees is returned once.
            return Flatten(Tree.All.SelectMany(n => n))
                .Where(n => n.Url == url && (type == CanvasAppType.UNDEFINED || n.CanvAppType == type))
                .GroupBy(n => n.Id).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Asks the system which node and address a client URL stands for.
        /// </summary>
        public async Task<ResolvedNwbcUrl> ResolveNwbcUrl(SapNwbcUrl sapNwbcUrl)
        {
            var doc = new XmlDocument();
            doc.LoadXml(await Request("~api/resolvesystemalias", "url", sapNwbcUrl.CompleteUrl));
            XmlNode resolved = doc.SelectSingleNode("/resolved");
            // A response without a /resolved root element throws NwbcException; a response that is
            // not well-formed XML makes LoadXml throw.
            if (resolved == null)
            {
                throw new NwbcException("The system cannot resolve " + sapNwbcUrl);
            }
            LsapiNavMode mode;
            // A missing or unknown mode leaves mode at the enum's default, because TryParse sets
            // it to the default on failure.
            Enum.TryParse(resolved.GetAttribute("mode"), out mode);
            var result = new ResolvedNwbcUrl
            {
                ResolvedUrl = resolved.GetAttribute("url"),
                NodeType = NavigationNode.CanvasType(resolved),
                Mode = mode,
                NodeId = resolved.GetAttribute("nodeId"),
            };
            // FindNode may start the tree load or wait for it.
            result.FoundNode = result.NodeId.IsSet() ? await FindNode(result.NodeId) : null;
            return result;
        }

        /// <summary>
        /// The search providers the system offers.
        /// </summary>
        public async Task<List<SearchProvider>> GetSearchProviders()
        {
            return HttpSearchProviders.Parse(await Request("~api/getsearchproviders"), this);
        }

        /// <summary>
        /// Sends a request to the system and gives the response text; a refused one throws a
        /// WebException.
        /// </summary>
        protected async Task<string> Request(string key, params string[] parameters)
        {
            // The simulator answers by key alone, so the parameters are ignored.
            if (TestContentSimulator.UseSimulator)
            {
                return TestContentSimulator.Instance.GetSimulationResponse(key);
            }

            var query = new List<string>();
            // Client and language come first, then the parameters in name-value pairs; a trailing
            // name without a value is dropped, and a null value becomes empty. Names are added as
            // given and values are escaped.
            if (Client.IsSet()) query.Add("sap-client=" + Uri.EscapeDataString(Client));
            if (Language.IsSet()) query.Add("sap-language=" + Uri.EscapeDataString(Language));
            for (int i = 0; i + 1 < parameters.Length; i += 2)
            {
                query.Add(parameters[i] + "=" + Uri.EscapeDataString(parameters[i + 1] ?? ""));
            }

            string baseUrl = Url.Split('?')[0];
            var request = WebRequest.CreateHttp(baseUrl + (baseUrl.EndsWith("/") ? "" : "/") + key + (query.Any() ? "?" + string.Join("&", query) : ""));
            // Basic authentication: base64 of the UTF-8 bytes of "user:password", where a null
            // user or password contributes "". An error status makes GetResponseAsync throw a
            // WebException, which Connect checks for 401.
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(CurrentUser + ":" + _password));
            using (var response = await request.GetResponseAsync())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // The body is decoded as UTF-8 whatever charset the response declares.
                return await reader.ReadToEndAsync();
            }
        }
    }

    /// <summary>
    /// A connection to a launchpad system.
    /// </summary>
    public class FioriConnection : HttpConnection
    {
        public FioriConnection(HttpRuntime runtime, ConnectionState state, ConnectionType type, LandscapeServiceFiori landscapeService)
            : base(runtime, state, type, landscapeService)
        {
        }

        public override bool IsFiori
        {
            get { return true; }
        }

        public FlpVersion FlpVersion { get; set; }
    }

    /// <summary>
    /// A connection to a system that a page of the logged-on system navigates to.
    /// </summary>
    public class SubConnection : HttpConnection
    {
        /// <summary>
        /// Ids of the sessions created through this sub-connection, guarded by locking on the list;
        /// HasSession lets the runtime find the owner of a session.
        /// </summary>
        private readonly List<SessionId> _sessions = new List<SessionId>();

        public SubConnection(HttpRuntime runtime, ConnectionType type, LandscapeServiceNwbc landscapeService)
            : base(runtime, ConnectionState.OFFLINE, type, landscapeService)
        {
        }

        public override Session CreateSession(Node node)
        {
            Session session = base.CreateSession(node);
            lock (_sessions)
            {
                _sessions.Add(session.Id);
            }
            return session;
        }

        public bool HasSession(SessionId id)
        {
            lock (_sessions)
            {
                return _sessions.Contains(id);
            }
        }
    }
}
