using System.Collections.Generic;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// What a search can match: something with a name, an address and a way to show it.
    /// </summary>
    public abstract class ObjectWithDisplayNameAndUrlAndClientType
    {
        public virtual string DisplayName { get; protected set; }

        public string Url { get; protected set; }

        public CanvasAppType CanvAppType { get; protected set; }
    }

    /// <summary>
    /// A node of a navigation tree.
    /// </summary>
    public abstract class Node : ObjectWithDisplayNameAndUrlAndClientType
    {
        protected readonly List<Node> _children = new List<Node>();
        protected readonly List<Link> _links = new List<Link>();

        protected Node(Connection connection, Node parent, string id)
        {
            Connection = connection;
            Parent = parent;
            Id = id;
        }

        public string Id { get; protected set; }

        public Node Parent { get; protected set; }

        public Connection Connection { get; protected set; }

        public bool HasRfcDestination { get; protected set; }

        public bool IsDisabled { get; protected set; }

        /// <summary>
        /// Set on a node that stands for a favorite.
        /// </summary>
        public bool IsFavorite { get; set; }

        /// <summary>
        /// Set on a node that stands for a favorite of the system's own favorites menu.
        /// </summary>
        public bool IsSystemFavorite { get; set; }

        /// <summary>
        /// Whether the node opens this URL in this way.
        /// </summary>
        public bool Matches(CanvasAppType type, string url)
        {
            return CanvAppType == type && Url == url;
        }

        /// <summary>
        /// Whether the children are at hand, so that walking them loads nothing.
        /// </summary>
        public virtual bool ChildrenLoaded
        {
            get { return true; }
        }

        public IList<Node> Children
        {
            get { return _children; }
        }

        public virtual Task<IList<Node>> GetChildren()
        {
            return Task.FromResult<IList<Node>>(_children);
        }

        public virtual async Task<bool> HasChildren()
        {
            return (await GetChildren()).Count > 0;
        }

        /// <summary>
        /// The link collections of the node.
        /// </summary>
        public virtual Task<IList<Link>> GetLinks()
        {
            return Task.FromResult<IList<Link>>(_links);
        }

        /// <summary>
        /// The applications shown in the side panel beside this node's page.
        /// </summary>
        public virtual Task<IList<Node>> GetSidePanelApplications()
        {
            return Task.FromResult<IList<Node>>(null);
        }

        public override string ToString()
        {
            return DisplayName + " [" + Id + "]";
        }
    }

    /// <summary>
    /// The settable side of a node.
    /// </summary>
    public interface IMutableNode2
    {
        string DisplayName { set; }
        CanvasAppType CanvAppType { set; }
        string Url { set; }
    }

    /// <summary>
    /// A node built by the client itself, whose parts can be changed.
    /// </summary>
    public class MutableNode : Node, IMutableNode2
    {
        public MutableNode(Connection connection, string id) : base(connection, null, id)
        {
            Change = new Changer(this);
        }

        public MutableNode(Connection connection, string title, string nodeId, string url, CanvasAppType type)
            : this(connection, null, title, nodeId, url, type)
        {
        }

        public MutableNode(Connection connection, Node parent, string title, string nodeId, string url, CanvasAppType type)
            : base(connection, parent, nodeId)
        {
            DisplayName = title;
            Url = url;
            CanvAppType = type;
            Change = new Changer(this);
        }

        /// <summary>
        /// A copy of the node, with its children and links.
        /// </summary>
        public MutableNode(Node copy) : base(copy.Connection, copy.Parent, copy.Id)
        {
            DisplayName = copy.DisplayName;
            Url = copy.Url;
            CanvAppType = copy.CanvAppType;
            HasRfcDestination = copy.HasRfcDestination;
            _children.AddRange(copy.Children);
            _links.AddRange(copy.GetLinks().Result);
            Change = new Changer(this);
        }

        public Changer Change { get; }

        public LsapiNavMode NavigationMode { get; private set; }

        public void AddChild(Node child)
        {
            _children.Add(child);
        }

        public void AddLinkCollection(Link links)
        {
            _links.Add(links);
        }

        string IMutableNode2.DisplayName { set { DisplayName = value; } }
        CanvasAppType IMutableNode2.CanvAppType { set { CanvAppType = value; } }
        string IMutableNode2.Url { set { Url = value; } }

        /// <summary>
        /// Changes the node's parts.
        /// </summary>
        public class Changer
        {
            private readonly MutableNode _node;

            internal Changer(MutableNode node)
            {
                _node = node;
            }

            public string Url { set { _node.Url = value; } }

            public LsapiNavMode NavigationMode { set { _node.NavigationMode = value; } }

            public List<Node> Children { get { return _node._children; } }
        }
    }

    /// <summary>
    /// A link of a node's link collection, or the collection itself (then its links are its
    /// children).
    /// </summary>
    public class Link : ObjectWithDisplayNameAndUrlAndClientType
    {
        public Link(string id, string caption, string url, CanvasAppType type, Node node, Link parent)
        {
            Id = id;
            DisplayName = caption;
            Url = url;
            CanvAppType = type;
            Node = node;
        }

        public string Id { get; }

        public Node Node { get; }

        public List<Link> Children { get; } = new List<Link>();

        /// <summary>
        /// A node that opens the link, on the connection of the link's node.
        /// </summary>
        public Node ToNode()
        {
            return new MutableNode(Node?.Connection, Node, DisplayName, Id, Url, CanvAppType);
        }
    }
}
