using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// A runtime: a kind of system the client can connect to, with its connections.
    /// </summary>
    public abstract class Runtime
    {
        private List<Connection> _connections;

        public abstract string Name { get; }

        /// <summary>
        /// The connections, loaded on first use.
        /// </summary>
        public virtual List<Connection> Connections
        {
            get { return _connections ?? (_connections = LoadConnections()); }
        }

        public virtual IEnumerable<Connection> SubConnections
        {
            get { return Enumerable.Empty<Connection>(); }
        }

        public virtual List<Connection> LoadConnections()
        {
            return new List<Connection>();
        }
    }

    /// <summary>
    /// A connection's state.
    /// </summary>
    public class ConnectionStatus
    {
        public ConnectionStatus(ConnectionState state)
        {
            State = state;
        }

        public ConnectionState State { get; }

        public static ConnectionStatus Default(ConnectionState state)
        {
            return new ConnectionStatus(state);
        }

        public override string ToString()
        {
            return State.ToString();
        }
    }

    /// <summary>
    /// A connection to one system. This base holds what every runtime's connections share; a
    /// runtime's own connections log on and bring their trees.
    /// </summary>
    public class Connection
    {
        public delegate void LogonFinished(Connection connection, CanvasWindowId windowId, Task<bool> loadingSystemInfoAndNavtreeTask);

        public delegate bool WhitelistCheck(Connection connection, string url);

        /// <summary>
        /// Decides whether a URL may be opened in the connection's pages; set by the program.
        /// </summary>
        public static WhitelistCheck CheckAgainstWhitelist { get; set; }

        public event LogonFinished UICallBackLogonFinished;

        public Connection(string name, Runtime runtime)
        {
            Name = name;
            Runtime = runtime;
            Status = ConnectionStatus.Default(ConnectionState.OFFLINE);
        }

        public Connection(Runtime runtime, LandscapeService landscapeService, ConnectionState state, ConnectionType type)
        {
            Runtime = runtime;
            LandscapeService = landscapeService;
            Type = type;
            Status = ConnectionStatus.Default(state);
            Name = landscapeService?.Name;
            IsTemporaryConnection = landscapeService != null && landscapeService.IsTemporary;
        }

        public virtual string Name { get; set; }

        public virtual string Url { get; set; }

        public virtual string SystemId { get; set; }

        public string Client { get; set; }

        public string Language { get; set; }

        public virtual string CurrentUser { get; protected set; }

        public string StartupUrl { get; set; }

        public ConnectionType Type { get; protected set; }

        public LandscapeService LandscapeService { get; protected set; }

        public ConnectionStatus Status { get; set; }

        public Runtime Runtime { get; }

        public bool IsLoggedIn
        {
            get { return Status.State == ConnectionState.ONLINE; }
        }

        public bool IsTemporaryConnection { get; set; }

        public bool CreatedByAdmin { get; set; }

        /// <summary>
        /// True when no client is named, so the system's default client is used.
        /// </summary>
        public bool IsDefaultClient
        {
            get { return !Client.IsSet(); }
        }

        /// <summary>
        /// The URLs this connection's pages may open; null when the system names none.
        /// </summary>
        public virtual IEnumerable<string> Whitelist
        {
            get { return null; }
        }

        public void SetStatus(ConnectionState state)
        {
            Status = ConnectionStatus.Default(state);
        }

        public virtual string GetSysParamValue(SystemInfoParamT param)
        {
            return null;
        }

        /// <summary>
        /// Drops what the connection loaded, before it connects again.
        /// </summary>
        public virtual void ClearAll()
        {
        }

        public virtual Task Connect(SncSsoLogonMode sncSsoMode, CanvasWindowId windowId)
        {
            return Task.FromResult(0);
        }

        protected void RaiseLogonFinished(CanvasWindowId windowId, Task<bool> loadingTask)
        {
            UICallBackLogonFinished?.Invoke(this, windowId, loadingTask);
        }

        public virtual Task<ICollection<Node>> GetNavigationTree()
        {
            return Task.FromResult<ICollection<Node>>(new List<Node>());
        }

        public virtual Task<IEnumerable<Node>> GetPersonalizationTree()
        {
            return Task.FromResult(Enumerable.Empty<Node>());
        }

        public virtual Task<IEnumerable<Node>> GetMenuTree()
        {
            return Task.FromResult(Enumerable.Empty<Node>());
        }

        public virtual Task<IEnumerable<Node>> GetHelpTree()
        {
            return Task.FromResult(Enumerable.Empty<Node>());
        }

        /// <summary>
        /// The node of this id in the connection's navigation tree, at any depth; null if none.
        /// </summary>
        public virtual async Task<Node> FindNode(string id)
        {
            return Find(await GetNavigationTree(), id);
        }

        private static Node Find(IEnumerable<Node> nodes, string id)
        {
            foreach (Node node in nodes)
            {
                Node found = node.Id == id ? node : Find(node.Children, id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The nodes of the connection's loaded trees that open this URL in this way.
        /// </summary>
        public virtual List<Node> FindMatchingNodes(CanvasAppType type, string url)
        {
            return new List<Node>();
        }

        public virtual Session CreateSession(Node node)
        {
            return new Session(new SessionId(), node);
        }

        public override string ToString()
        {
            return Name + " (" + Status + ")";
        }
    }

    /// <summary>
    /// A connection that belongs to no backend system: a runtime's own, always-there connection.
    /// </summary>
    public class UnifiedConnection : Connection
    {
        public UnifiedConnection(string name, Runtime runtime) : base(name, runtime)
        {
        }
    }

    /// <summary>
    /// The runtime of the connections that stand for no system: web pages, temporary pages, none
    /// at all and the local machine.
    /// </summary>
    public class SyntheticRuntime : Runtime
    {
        public static readonly SyntheticRuntime INSTANCE = new SyntheticRuntime();

        public static readonly Connection WEB_CONNECTION = new WebConnection("__web__", INSTANCE);
        public static readonly Connection TEMP_CONNECTION = new UnifiedConnection("__temp__", INSTANCE);
        public static readonly Connection NO_CONNECTION = new UnifiedConnection("__none__", INSTANCE);
        public static readonly Connection LOCAL_CONNECTION = new UnifiedConnection("__local__", INSTANCE);

        public override string Name
        {
            get { return "Synthetic Runtime"; }
        }

        /// <summary>
        /// The connection of plain web pages.
        /// </summary>
        public class WebConnection : UnifiedConnection
        {
            public WebConnection(string name, Runtime runtime) : base(name, runtime)
            {
                Type = ConnectionType.WEB;
            }
        }
    }
}
