using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.runtime.implementation.demo
{
    /*
     * File location
     * =============
     * NWBC "local/offline mode" will use XML configuration files to supply the navigation tree - NWBC-6398
     * The config file will need to be in the same directory as the executable
     * (for example, in folder "C:\Program Files (x86)\SAP\FrontEnd\NWBC3\.configuration")
     *
     *
     * File name
     * =========
     * The filename must be ".configuration"
     *
     *
     * File format
     * ===========
     * <?xml version="1.0" encoding="UTF-8" ?>
     * <configuration>
     *   <navigation>
     *     <workcenters>
     *       <navigationNode caption="NWBC Version" url="about:blank">
     *         <navigationNode caption="NWBC Information" type="HTML" url="about:blank" />
     *         <navigationNode caption="Who am I?" type="HTML" url="http://intranet.example" />
     *
     *         <linkCollection caption="Info 1">
     *           <link caption="about blank" url="about:blank" />
     *           <link caption="Google" url="https://www.google.co.jp/" />
     *         </linkCollection>
     *
     *         <linkCollection caption="Info 2">
     *           <link caption="YouTube" url="http://www.youtube.com" />
     *           <link caption="Microsoft Windows" url="http://windows.microsoft.com" />
     *         </linkCollection>
     *       </navigationNode>
     *     </workcenters>
     *   </navigation>
     * </configuration>
     *
     *
     * Navigation Node
     * ===============
     * The node may have the following attributes:
     * - caption: tells NWBC what name this node should have in the navigation tree
     *            (if not set, the host of the url is used)
     * - id: Configures the ID of the node - this is what gets stored in the favorites Node ID
     * - isApplication: possible values are true or false
     * - url: the url of the node
     * - type: supported values are "HTML" and "SAPGUI"; if not set, the client type is derived from the url
     */

    /// <summary>
    ///     The type of element a wbc xml node is
    /// </summary>
    public enum CustomWorkcenterElementType
    {
        /// <summary>
        ///     Unknown
        /// </summary>
        Unknown,

        /// <summary>
        ///     Folder
        /// </summary>
        Folder,

        /// <summary>
        ///     Item
        /// </summary>
        Item
    }

    /// <summary>
    ///     Manages the creation of workcenters in 'demo' mode, parsed from a .configuration file
    /// </summary>
    public class CustomWorkcenters : Runtime
    {
        /// <summary>
        /// Static field initializers run in textual order, so INSTANCE must stay above LOCAL_DEMO,
        /// which is constructed with it.
        /// </summary>
        public static CustomWorkcenters INSTANCE = new CustomWorkcenters();

        public static Connection LOCAL_DEMO = new DemoConnection("__local_demo__", INSTANCE);

        private static List<Connection> __connections;
        private static Connection __connection;

        private static List<Node> __cachedCustomWorkcenters;

        /// <summary>
        /// This body runs after the field initializers, so LOCAL_DEMO already exists when it
        /// becomes the single connection.
        /// </summary>
        static CustomWorkcenters()
        {
            __connections = new List<Connection>();
            __connection = LOCAL_DEMO;
            __connections.Add(__connection);
        }

        internal static bool Demo_ShowDemoWorkcenters()
        {
            // The setting is read on every call, so switching demo mode off hides the nodes
            // without a restart.
            return ConfigManager.Instance.ReadValue<bool>(ConfigEntry.DEMO_MODE_SHOW_LOCAL_CFG);
        }

        private CustomWorkcenters()
        {
        }


        private static void PopulateDemoWorkcenters(List<Node> rootNodes)
        {
            if (Demo_ShowDemoWorkcenters())
            {
                // The file is parsed at most once per process. An empty result is cached as well,
                // so later edits or a newly added file are not picked up.
                if (__cachedCustomWorkcenters == null)
                {
                    __cachedCustomWorkcenters = FillCache();
                }

                // The same cached Node instances are added to every list passed in; they are
                // shared, not rebuilt.
                rootNodes.AddRange(__cachedCustomWorkcenters);
            }
        }

        private class Demo : Ambit
        {
        }

        /// <summary>
        ///     Gets the boolean value of the xml attribute, returns false on error
        /// </summary>
        /// <param name="node">The xml node</param>
        /// <param name="attributeName">The attribute to find</param>
        /// <returns>The value of the attribute, returns false on error</returns>
        private static bool GetBoolAttribute(XmlNode node, string attributeName)
        {
            // Null is expected when the navigation element is absent from the file.
            if (node == null)
            {
                return false;
            }

            XmlAttribute attr = node.Attributes[attributeName];

            // A missing attribute becomes "False", which ToBool maps to false.
            return ToBool(attr != null ? attr.Value : false.ToString());
        }

        /// <summary>
        ///     Creates a bool from a string, the following translations are made:
        ///     <code>"on" | "yes" | "true" | "1" = true; anything else = false</code>
        /// </summary>
        /// <param name="s">The string to create the bool from.</param>
        /// <returns>The bool value. An empty string or null reference will be false.</returns>
        private static bool ToBool(string s)
        {
            if (!s.IsSet())
            {
                return false;
            }

            // Trimming and invariant lowercasing make " YES " and "True" count as true, while "y"
            // or "2" count as false.
            string x = s.Trim().ToLowerInvariant();

            return x == "true" || x == "on" || x == "yes" || x == "1";
        }

        /// <summary>
        ///     Parses a list of <see cref="Node" />s from an XML file.
        /// </summary>
        /// <param name="filename">The xml file to read and parse.</param>
        /// <returns>
        ///     Empty list if no configuration file is found, or <see cref="Node" /> if one is found and XML is parsed
        ///     successfully
        /// </returns>
        private static List<Node> FromXml(string filename)
        {
            try
            {
                using (new Footprint<Demo>())
                {
                    // Check for the existence of the file
                    if (!File.Exists(filename))
                    {
                        // A missing file is the normal non-demo case: it returns an empty list
                        // with nothing logged.
                        return new List<Node>();
                    }

                    // open a stream to the configuration file
                    // create the xml data document and load the xml from
                    XmlDocument xmlDocument = new XmlDocument();
                    // With no resolver, external entities and DTDs referenced by the file are not
                    // fetched while loading.
                    xmlDocument.XmlResolver = null;
                    using (StreamReader reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read)))
                    {
                        xmlDocument.Load(reader);
                    }

                    // Parse the navigation node, which contains the offline attribute and the workcenter node
                    XmlNode xmlNavigationNode = xmlDocument.SelectSingleNode("/configuration/navigation");
                    // currently not used, but can be used to define whether it is offline (default) or online navigation
                    bool isOffline = GetBoolAttribute(xmlNavigationNode, "offline");

                    // If this element is missing, ParseChildNodes is handed null and throws. The
                    // outer catch logs that and returns an empty list.
                    XmlNode xmlWorkcenterNode = xmlDocument.SelectSingleNode("/configuration/navigation/workcenters");

                    // A null parent marks top-level nodes, whose ids hash only the caption.
                    return ParseChildNodes(xmlWorkcenterNode, null);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to read custom navigation nodes: ", ex.Message);
            }

            return new List<Node>();
        }

        /// <summary>
        ///     Parses the list of xml nodes, and returns the list of new NWBC nodes.
        /// </summary>
        /// <param name="parentNode">The xml parent node.</param>
        /// <param name="parent">The new parent node.</param>
        /// <returns>A list of new NWBC nodes.</returns>
        private static List<Node> ParseChildNodes(XmlNode parentNode, Node parent)
        {
            List<Node> result = new List<Node>();

            // ChildNodes also yields text and comment nodes. Only navigationNode elements are
            // built here; linkCollection elements are handled by ParseLinkCollections.
            foreach (XmlNode xmlNode in parentNode.ChildNodes)
            {
                // A failing element is logged and skipped, and its siblings are still parsed.
                try
                {
                    if (xmlNode.Name == "navigationNode")
                    {
                        XmlAttribute isAppAttr = xmlNode.Attributes["isApplication"];
                        string url = ParseUrl(xmlNode);
                        string caption = ParseCaption(xmlNode);
                        // A missing isApplication attribute means false.
                        bool isApp = isAppAttr != null && ToBool(isAppAttr.Value);

                        // the id will be stored in the NWBC_NODE_ID column in NWBC favorites
                        XmlAttribute idAttr = xmlNode.Attributes["id"];
                        // Id precedence is the explicit id, then a hash of "parent ~ caption",
                        // then a hash of the caption alone for top-level nodes. For example, "Info
                        // 1" under "Home" hashes "Home ~ Info 1". Renaming a caption or its parent
                        // therefore changes the id that stored favorites refer to, and siblings
                        // with equal captions share an id.
                        string id = idAttr != null ? idAttr.Value : parent != null ?
                            // this will probably always get triggered since most of the time the id attribute won't be set in the config
                            (parent.DisplayName + " ~ " + caption).Sha512() : caption.Sha512();

                        CanvasAppType type = ParseClientType(xmlNode);
                        // The node is created before recursing so it can be passed as the parent
                        // of its own children.
                        MutableNode childNode = new MutableNode(__connection, parent, caption, id, url, type);

                        List<Node> childNodes = ParseChildNodes(xmlNode, childNode);
                        foreach (Node child in childNodes)
                        {
                            childNode.AddChild(child);
                        }

                        // Link collections are attached after the child navigation nodes.
                        List<Link> linkCollections = ParseLinkCollections(xmlNode, childNode);
                        foreach (Link lc in linkCollections)
                        {
                            childNode.AddLinkCollection(lc);
                        }

                        result.Add(childNode);
                    }
                }
                catch (Exception ex)
                {
                    Log<Demo>.LogException(ex, "Failed to parse XML navigation node");
                }
            }

            return result;
        }

        /// <summary>
        ///     Converts the url to the appropriate CanvasType
        /// </summary>
        /// <param name="url">The url</param>
        /// <returns>BSPWD for any set url, SmartClient no longer supported</returns>
        private static CanvasType ToCanvasType(string url)
        {
            if (!url.IsSet())
            {
                return default(CanvasType);
            }

            // SmartClient urls only produce a warning and are still mapped to BSPWD below.
            if (url.Contains(".scxml") || url.Contains(".xbcml") || url.Contains("sap-wd-client=SmartClient"))
            {
                Log.Warn("SmartClient is not supported");
            }

            return CanvasType.BSPWD;
        }

        /// <summary>
        ///     Parses the client type based on the navigatation node's 'type' attribute, or failing that the 'url' attribute
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <returns></returns>
        private static CanvasAppType ParseClientType(XmlNode xmlNode)
        {
            XmlAttribute typeAttribute = xmlNode.Attributes["type"];
            if (typeAttribute != null)
            {
                string type = typeAttribute.Value;
                // The match is exact and case-sensitive, so "html" or an unknown value falls
                // through to detection by url.
                switch (type)
                {
                    case "HTML":
                        return CanvasAppType.HTML | CanvasAppType.HTMLnWeb;
                    case "SAPGUI":
                        return CanvasAppType.SAPGUI | CanvasAppType.WDynBoth;
                }
            }

            string url = ParseUrl(xmlNode);
            CanvasType cType = ToCanvasType(url);
            switch (cType)
            {
                case CanvasType.WD_DYNPRO:
                    return CanvasAppType.SAPGUI | CanvasAppType.WDynBoth;
                case CanvasType.BSPWD:
                    return CanvasAppType.HTML | CanvasAppType.HTMLnWeb;
            }

            // Zero means no client type flags are set.
            return 0;
        }

        /// <summary>
        ///     Parse the caption of the 'navigationNode' from its 'caption' attribute.
        ///     If that is not set, it'll use the host of the 'url' attribute as the caption
        /// </summary>
        /// <param name="xmlNode">The navigation node</param>
        /// <returns>The caption</returns>
        private static string ParseCaption(XmlNode xmlNode)
        {
            XmlAttribute captionAttribute = xmlNode.Attributes["caption"];
            // An empty caption attribute is returned as is; only a missing attribute falls back to
            // the url's host.
            if (captionAttribute != null)
            {
                return captionAttribute.Value;
            }

            string url = ParseUrl(xmlNode);
            try
            {
                // A relative or empty url makes the Uri constructor throw, which yields "?".
                // "about:blank" has no host and yields an empty caption instead.
                string caption = new Uri(url).Host;
                if (caption.ToLowerInvariant().StartsWith("www."))
                {
                    caption = caption.Substring("www.".Length);
                }

                return caption;
            }
            catch (Exception)
            {
            }

            return "?";
        }

        /// <summary>
        ///     Parses the link collections. Each xml node must have at least one 'link' node contained in it
        /// </summary>
        /// <param name="xmlNavigationNode">The xml navigation node (from linkCollection)</param>
        /// <param name="navigationNode">The navigation node</param>
        /// <returns>A list of Link</returns>
        private static List<Link> ParseLinkCollections(XmlNode xmlNavigationNode, Node navigationNode)
        {
            List<Link> result = new List<Link>();

            try
            {
                // Only direct linkCollection children of this navigation node are matched.
                XmlNodeList nodes = xmlNavigationNode.SelectNodes("linkCollection");
                if (nodes != null)
                {
                    foreach (XmlNode xmlLinkCollectionNode in nodes)
                    {
                        string caption = ParseCaption(xmlLinkCollectionNode);

                        XmlNodeList xmlLinkNodes = xmlLinkCollectionNode.SelectNodes("link");

                        // The number comes from the collections kept so far, so the first kept
                        // collection gets "dummy-ID#0".
                        string id = "dummy-ID#" + result.Count;
                        // The collection itself has no url and a client type of 0; only its links
                        // carry those.
                        Link newLinkNode = new Link(id, caption, null, 0, navigationNode, null);

                        if (xmlLinkNodes != null)
                        {
                            foreach (XmlNode xmlLinkNode in xmlLinkNodes)
                            {
                                // Each link gets the collection's number and its own place in it.
                                id = "dummy-ID#" + result.Count + "." + (newLinkNode.Children.Count + 1);
                                Link child = new Link(id,
                                    ParseCaption(xmlLinkNode), ParseUrl(xmlLinkNode), ParseClientType(xmlLinkNode),
                                    navigationNode, newLinkNode);
                                newLinkNode.Children.Add(child);
                            }
                        }

                        // Collections without any link element are dropped, so each kept
                        // collection holds at least one link.
                        if (newLinkNode.Children.Count > 0)
                        {
                            result.Add(newLinkNode);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // An error stops the remaining collections of this node, but those already added
                // are still returned.
                Log<Demo>.LogException(err, "Failed to parse link collection for XML node: " + navigationNode.DisplayName);
            }

            return result;
        }

        /// <summary>
        ///     Parse the url from the 'navigationNode', or link
        /// </summary>
        /// <param name="xmlNode">The 'navigationNode' or 'link' xml node</param>
        /// <returns>The url</returns>
        private static string ParseUrl(XmlNode xmlNode)
        {
            XmlAttribute attr = xmlNode.Attributes["url"];

            // A missing url becomes "", never null.
            string url = attr != null ? attr.Value : "";
            return url;
        }

        /// <summary>
        ///     Finds all custom navigation nodes and parses them into cache
        /// </summary>
        /// <returns>A list of nodes</returns>
        private static List<Node> FillCache()
        {
            using (new Footprint<Demo>())
            {
                // The file is looked up next to the main assembly, not in the working directory.
                string executablePath = SystemUtil.GetMainAssembly().Location;
                string executableDirectoryName = Path.GetDirectoryName(executablePath);
                string configurationFilePath = Path.Combine(executableDirectoryName, ".configuration");

                List<Node> nodes = FromXml(configurationFilePath);
                return nodes;
            }
        }

        public void AddCustomWorkcenters(List<Node> nodes)
        {
            using (new Footprint<Demo>())
            {
                PopulateDemoWorkcenters(nodes);
            }
        }

        public override string Name
        {
            get { return "SAP NWBC Local (demo) Runtime"; }
        }

        /// <summary>
        ///     Gets the list of connections, if it's null it will call LoadConnections()
        /// </summary>
        public override List<Connection> Connections
        {
            get
            {
                if (__connections == null)
                {
                    __connections = LoadConnections();
                }

                return __connections;
            }
        }

        /// <summary>
        ///     Demo connections are those defined in the .configuration file
        /// </summary>
        /// <returns>Empty list, connections defined here are only used for starting RFC transactions</returns>
        public override List<Connection> LoadConnections()
        {
            return new List<Connection>();
        }

        private class DemoConnection : UnifiedConnection
        {
            public DemoConnection(string name, model.api.runtime.Runtime runtime)
                : base(name, runtime)
            {
                // demo connections are always "up"
                Status = ConnectionStatus.Default(ConnectionState.UP);
            }

            public override async System.Threading.Tasks.Task<System.Collections.Generic.ICollection<Node>> GetNavigationTree()
            {
                // A new list is built on each call, but it is filled with the shared cached nodes.
                // It stays empty when demo mode is off.
                List<Node> setNodes = new List<Node>();
                ((CustomWorkcenters)Runtime).AddCustomWorkcenters(setNodes);

                return setNodes;
            }
        }
    }
}
