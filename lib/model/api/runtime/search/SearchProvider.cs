using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace com.sap.nw.nwbc.model.api.runtime.search
{
    /// <summary>
    /// How the page of a configured search provider is shown.
    /// </summary>
    public enum SearchCanvasAppType
    {
        FIORI,
        WEB_MIN,
        WEB_MAX,
        WEB_DYN,
        WEB_NOHF,
        WEB_INT,
        SAP_GUI_CL,
        PORTAL_FRAME_PAGE_WINDOW,
    }

    /// <summary>
    /// A way a provider searches.
    /// </summary>
    public abstract class SearchService
    {
    }

    /// <summary>
    /// Searches by opening a page: Url, with {0} standing for the query, shown as Type says.
    /// </summary>
    public class ClassicCanvasSearchService : SearchService
    {
        public ClassicCanvasSearchService(string url, CanvasAppType type)
        {
            Url = url;
            Type = type;
        }

        public string Url { get; }

        public CanvasAppType Type { get; }
    }

    /// <summary>
    /// The desktop's search as a provider's service; the user interface's start of it is handed
    /// in, and the user interface starts it.
    /// </summary>
    public class DesktopSearchService : SearchService
    {
        public DesktopSearchService(Action<string> startDesktopSearch)
        {
        }
    }

    /// <summary>
    /// Proposes items while the user types.
    /// </summary>
    public abstract class TypeAheadSearchService : SearchService
    {
        public abstract Task<List<SearchItem>> GetSearchItems(SearchProvider searchProvider, string searchText, SortedMatches matchedResults, CancellationToken ct);
    }

    /// <summary>
    /// The desktop's search proposes nothing while typing; it runs when the query is sent.
    /// </summary>
    public class DesktopSearchTypeAheadService : TypeAheadSearchService
    {
        public override Task<List<SearchItem>> GetSearchItems(SearchProvider searchProvider, string searchText, SortedMatches matchedResults, CancellationToken ct)
        {
            return Task.FromResult(new List<SearchItem>());
        }
    }

    public static class DesktopSearch
    {
        /// <summary>
        /// Whether the desktop has a search the client can hand queries to (the search-ms:
        /// protocol of Windows).
        /// </summary>
        public static bool IsEnabled
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }
    }

    /// <summary>
    /// An item proposed by a type-ahead search.
    /// </summary>
    public abstract class SearchItem
    {
        public abstract string DisplayName { get; }
    }

    public class SearchItemWithNode : SearchItem
    {
        public SearchItemWithNode(Node node)
        {
            Node = node;
        }

        public Node Node { get; }

        public override string DisplayName
        {
            get { return Node.DisplayName; }
        }
    }

    /// <summary>
    /// A search provider: where a query can be sent, shown in the search field's list.
    /// </summary>
    public class SearchProvider
    {
        public SearchProvider(Connection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// A provider that opens the page of urlTemplate for a query; userDefined tells a provider
        /// the user or the administrator configured from one the client brings.
        /// </summary>
        public static Task<SearchProvider> Create(Connection connection, string urlTemplate, bool userDefined, CanvasAppType type)
        {
            var provider = new SearchProvider(connection);
            provider.Services.Add(new ClassicCanvasSearchService(urlTemplate, type));
            return Task.FromResult(provider);
        }

        public string GUID { get; set; }

        public string DisplayName { get; set; }

        public string Mnemonic { get; set; }

        public string ThemedImageIconUrl { get; set; }

        public virtual string ImageUrl { get; set; }

        public bool IsEnabled { get; set; } = true;

        public bool IsHidden { get; set; }

        public bool IsMixedIn { get; set; }

        /// <summary>
        /// The place in the list, lowest first; int.MaxValue for none given.
        /// </summary>
        public int SortPriority { get; set; } = int.MaxValue;

        public Connection Connection { get; }

        public List<SearchService> Services { get; } = new List<SearchService>();

        public override string ToString()
        {
            return DisplayName + " (" + SortPriority + ")";
        }
    }

    /// <summary>
    /// A provider described by an OpenSearch description document.
    /// </summary>
    public class OpenSearchProvider : SearchProvider
    {
        public OpenSearchProvider(Connection connection, string descriptionUrl) : base(connection)
        {
            DescriptionUrl = descriptionUrl;
            GUID = descriptionUrl;
        }

        public string DescriptionUrl { get; }

        /// <summary>
        /// Takes the name and the HTML search URL from the description document.
        /// </summary>
        protected void ReadDescription(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("os", "http://a9.com/-/spec/opensearch/1.1/");
            DisplayName = doc.SelectSingleNode("/os:OpenSearchDescription/os:ShortName", ns)?.InnerText;
            var url = doc.SelectNodes("/os:OpenSearchDescription/os:Url", ns).Cast<XmlElement>()
                .FirstOrDefault(u => u.GetAttribute("type") == "text/html");
            if (url != null)
            {
                Services.Add(new ClassicCanvasSearchService(url.GetAttribute("template").Replace("{searchTerms}", "{0}"), CanvasAppType.PORTAL_FRAME_CONTENT_VIEW_WINDOW));
            }
        }
    }

    /// <summary>
    /// The OpenSearch provider a shown page offers.
    /// </summary>
    public class DynamicOpenSearchProvider : OpenSearchProvider
    {
        private DynamicOpenSearchProvider(Connection connection, string descriptionUrl) : base(connection, descriptionUrl)
        {
        }

        public static async Task<DynamicOpenSearchProvider> Create(string descriptionUrl, Connection connection)
        {
            var provider = new DynamicOpenSearchProvider(connection, descriptionUrl);
            using (var client = new WebClient())
            {
                provider.ReadDescription(await client.DownloadStringTaskAsync(descriptionUrl));
            }
            return provider;
        }
    }

    /// <summary>
    /// Starts a transaction of the connection's system; the query is the transaction code.
    /// </summary>
    public class TransactionSearchProvider : SearchProvider
    {
        public TransactionSearchProvider(Connection connection) : base(connection)
        {
            DisplayName = connection.Name;
            GUID = "TRANSACTION_" + connection.Name;
            Mnemonic = "t";
            Services.Add(new ClassicCanvasSearchService(connection.Url + "?~transaction={0}", CanvasAppType.SAP_GUI));
        }
    }
}
