using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.httpruntime.navigation.core
{
    /// <summary>
    /// A node of a system's navigation tree, as the system sent it:
    /// &lt;node id="..." title="..." url="..." type="CanvasAppType" technicalName="..." role="..."
    /// originId="..." targetSystem="..." rfcDestination="..."&gt; child nodes,
    /// &lt;links title="..."&gt;&lt;link title="..." url="..." type="..."/&gt;&lt;/links&gt; collections, and
    /// &lt;sidePanel&gt; with the nodes of the applications shown in the side panel beside its page.
    /// </summary>
    public class NavigationNode : MutableNode
    {
        private readonly string _technicalName;
        private readonly List<Node> _sidePanelApplications;

        public NavigationNode(Connection connection, Node parent, XmlNode xml)
            : base(connection, parent, xml.GetAttribute("title"), xml.GetAttribute("id"), xml.GetAttribute("url"), CanvasType(xml))
        {
            _technicalName = xml.GetAttribute("technicalName");
            _sidePanelApplications = Parse(connection, this, xml.SelectSingleNode("sidePanel"));
            RoleName = xml.GetAttribute("role");
            OriginId = xml.GetAttribute("originId") ?? Id;
            TargetSystem = xml.GetAttribute("targetSystem");
            RfcDestinationSystemName = xml.GetAttribute("rfcDestination");
            HasRfcDestination = RfcDestinationSystemName.IsSet();
            foreach (XmlNode child in xml.SelectNodes("node"))
            {
                AddChild(new NavigationNode(connection, this, child));
            }
            int count = 0;
            foreach (XmlNode links in xml.SelectNodes("links"))
            {
                var collection = new Link(Id + "#links" + count++, links.GetAttribute("title"), null, 0, this, null);
                foreach (XmlNode link in links.SelectNodes("link"))
                {
                    collection.Children.Add(new Link(collection.Id + "#" + collection.Children.Count, link.GetAttribute("title"), link.GetAttribute("url"), CanvasType(link), this, collection));
                }
                AddLinkCollection(collection);
            }
        }

        public string RoleName { get; }

        public string OriginId { get; }

        public string TargetSystem { get; }

        public string RfcDestinationSystemName { get; }

        /// <summary>
        /// The title, followed by the technical name while HttpRuntime.ShowTechnicalNames is set.
        /// </summary>
        public override string DisplayName
        {
            get { return HttpRuntime.ShowTechnicalNames && _technicalName.IsSet() ? base.DisplayName + " (" + _technicalName + ")" : base.DisplayName; }
            protected set { base.DisplayName = value; }
        }

        public override Task<IList<Node>> GetSidePanelApplications()
        {
            return Task.FromResult<IList<Node>>(_sidePanelApplications);
        }

        internal static CanvasAppType CanvasType(XmlNode xml)
        {
            CanvasAppType type;
            return System.Enum.TryParse(xml.GetAttribute("type"), out type) ? type : CanvasAppType.UNDEFINED;
        }

        /// <summary>
        /// The nodes below an element of the tree document.
        /// </summary>
        internal static List<Node> Parse(Connection connection, Node parent, XmlNode container)
        {
            var nodes = new List<Node>();
            if (container != null)
            {
                foreach (XmlNode child in container.SelectNodes("node"))
                {
                    nodes.Add(new NavigationNode(connection, parent, child));
                }
            }
            return nodes;
        }
    }

    /// <summary>
    /// The root of a system's navigation tree: the role tree (or the system's menu, when
    /// HttpRuntime.UseSapMenuTreeInsteadOfRoleTree is set), with the system's favorites menu
    /// mixed in when HttpRuntime.MixRemoteFavoritesIntoNavigationTree is set. The tree is loaded on
    /// first use.
    /// </summary>
    public class HttpNavigationVirtualRoot : Node
    {
        private readonly HttpConnection _connection;

        public HttpNavigationVirtualRoot(HttpConnection connection) : base(connection, null, "__ROOT__" + connection.Name)
        {
            _connection = connection;
            DisplayName = connection.Name;
            CanvAppType = CanvasAppType.NO_CANVAS;
        }

        public override bool ChildrenLoaded
        {
            get { return _connection.Tree != null; }
        }

        public override async Task<IList<Node>> GetChildren()
        {
            NavigationTree tree = await _connection.LoadNavigationTree();
            var children = new List<Node>(HttpRuntime.UseSapMenuTreeInsteadOfRoleTree ? tree.Menu : tree.Roles);
            if (HttpRuntime.MixRemoteFavoritesIntoNavigationTree)
            {
                children.AddRange(tree.Favorites);
            }
            return children;
        }

        /// <summary>
        /// The nodes of the system's favorites menu; empty until the tree is loaded.
        /// </summary>
        public IList<Node> GetFavoritesMenuChildren()
        {
            return _connection.Tree?.Favorites ?? new List<Node>();
        }
    }

    /// <summary>
    /// A system's navigation tree (the response of ~api/getnavigationtree):
    /// &lt;navigationTree&gt;&lt;roles&gt;, &lt;menu&gt;, &lt;favorites&gt;, &lt;personalization&gt; and
    /// &lt;help&gt;, each holding nodes&lt;/navigationTree&gt;.
    /// </summary>
    public class NavigationTree
    {
        public NavigationTree(Connection connection, Node root, string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Roles = NavigationNode.Parse(connection, root, doc.SelectSingleNode("/navigationTree/roles"));
            Menu = NavigationNode.Parse(connection, root, doc.SelectSingleNode("/navigationTree/menu"));
            Favorites = NavigationNode.Parse(connection, root, doc.SelectSingleNode("/navigationTree/favorites"));
            Personalization = NavigationNode.Parse(connection, root, doc.SelectSingleNode("/navigationTree/personalization"));
            Help = NavigationNode.Parse(connection, root, doc.SelectSingleNode("/navigationTree/help"));
        }

        public List<Node> Roles { get; }
        public List<Node> Menu { get; }
        public List<Node> Favorites { get; }
        public List<Node> Personalization { get; }
        public List<Node> Help { get; }

        public IEnumerable<List<Node>> All
        {
            get { return new[] { Roles, Menu, Favorites, Personalization, Help }; }
        }
    }
}
