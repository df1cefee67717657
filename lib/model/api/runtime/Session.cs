using System.Threading;
using com.sap.nw.nwbc.model.api.runtime.search;

namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// The id of a page session, unique in the process.
    /// </summary>
    public class SessionId
    {
        private static int _last;
        private readonly int _id = Interlocked.Increment(ref _last);

        public override bool Equals(object obj)
        {
            return obj is SessionId other && other._id == _id;
        }

        public override int GetHashCode()
        {
            return _id;
        }

        public override string ToString()
        {
            return "S" + _id;
        }
    }

    /// <summary>
    /// A page session: the node it shows.
    /// </summary>
    public class Session
    {
        public Session(SessionId id, Node node)
        {
            Id = id;
            Node = node;
        }

        public SessionId Id { get; }

        public Node Node { get; }

        /// <summary>
        /// The search provider the shown page offers.
        /// </summary>
        public SearchProvider DynamicSearchProvider { get; set; }
    }

    /// <summary>
    /// A navigation asked for by a page.
    /// </summary>
    public class NavigationContext
    {
        public NavigationContext(Node node, bool hasRfcDestination = false)
        {
            Node = node;
            HasRfcDestination = hasRfcDestination;
        }

        public Node Node { get; }

        public bool HasRfcDestination { get; }
    }

    /// <summary>
    /// The encoded body of a POST navigation.
    /// </summary>
    public class Postbody
    {
        private readonly string _body;

        public Postbody(string body)
        {
            _body = body;
        }

        public override string ToString()
        {
            return _body;
        }
    }

    /// <summary>
    /// The id of a window of the shell, handed out by the user interface.
    /// </summary>
    public class CanvasWindowId
    {
        public CanvasWindowId(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public override string ToString()
        {
            return "W" + Id;
        }
    }

    /// <summary>
    /// The version of a launchpad, as it reports it.
    /// </summary>
    public class FlpVersion
    {
        public FlpVersion(string version)
        {
            Version = version;
        }

        public string Version { get; }

        public override string ToString()
        {
            return Version;
        }
    }
}

namespace com.sap.nw.nwbc.model.api.runtime
{
    public static class PostbodyExtensionMethods
    {
        /// <summary>
        /// Whether there is a body with text.
        /// </summary>
        public static bool IsSet(this Postbody postbody)
        {
            return postbody != null && !string.IsNullOrEmpty(postbody.ToString());
        }
    }
}
