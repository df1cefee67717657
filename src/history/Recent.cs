/*
 * Represents one recently used entry and can turn it back into a navigation node. Equality
 * compares the service ID, then the client when both sides have one, and then either the URL alone
 * for the synthetic web connection or the app type and node ID otherwise. GetHashCode throws, so
 * instances cannot be used as keys in hash-based collections. CreateNode first resolves a
 * connection and asks its backend for the node. When the backend has no such node, it builds a
 * mutable node or a transaction node instead.
 */
using System;
using System.Threading.Tasks;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.node;

using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.runtime.implementation;


namespace com.sap.nw.nwbc.runtime.implementation.history
{
  public class Recent :
    IRecent
  {
    
    public string ConnectionName { get; set; }
    
    public string ServiceId { get; set; }

    public string Client { get; set; }
   
    public string NodeId { get; set; }

    public ConnectionType Type { get; set; }
    
    public CanvasAppType CanvasAppType { get; set; }

    public string Url { get; set; }

    public string DisplayName { get; set; }
    
    public string User { get; set; }
    
    public string UserId { get; set; }

    public System.DateTime LastAccessed { get; set; }
    
    public int Count { get; set; }
    
    public string RecentId { get; set; }
    
    public string Postbody { get; set; }

    public string FavIconBase64 { get; set; }
    public string FavIconPath { get; set; }

    public bool Equals(Recent other)
    {
      if (other == null) {
        return false;
      }

      if (ReferenceEquals(this, other)) {
        return true;
      }

      if (other.ServiceId != ServiceId) {
        return false;
      }
      
      // Client only decides equality when both sides are non-empty; for example, Client "" against
      // "100" passes this check.
      if (!string.IsNullOrEmpty(Client) && !string.IsNullOrEmpty(other.Client)) {
        if (other.Client != Client) {
          return false;
        }
      }

      // for synthetic WEB Connection the compare only the URL ...
      if (ConnectionName == SyntheticRuntime.WEB_CONNECTION.Name) {
        // GetUrl maps null to an empty string, so a null URL equals an empty one here.
        return other.GetUrl() == GetUrl();
      }

      // ... else also the transaction and node ID
      if (other.CanvasAppType != CanvasAppType) {
        return false;
      }
      // ServiceId was already found equal above, so only NodeId can still differ at this point.
      return (other.ServiceId == ServiceId) && (other.NodeId == NodeId);
    }

    string GetUrl()
    {
      return Url ?? "";
    }

    public override bool Equals(Object obj)
    {
      return Equals(obj as Recent);
    }

    public override int GetHashCode()
    {
      // Any insert or lookup in a hash-based collection fails here, while Equals still works for
      // lists and linear search.
      throw new System.NotSupportedException("Recents are not designed to be put into a dictionary");
    }

    public static bool operator ==(Recent left, Recent right)
    {
      // Object.Equals returns true for two nulls and false for one null before it calls the
      // virtual Equals, so neither operator throws on null.
      return Object.Equals(left, right);
    }

    public static bool operator !=(Recent left, Recent right)
    {
      return !Object.Equals(left, right);
    }

    /// <summary>
    /// Creates a new node for the recent node returned or null.
    /// </summary>

    public async Task<Node> CreateNode()
    {
      // Lookup order is the synthetic web connection for the WEB type, then by service ID, then by
      // connection name. Each later lookup runs only if the earlier ones gave null.
      Connection connection = Type == ConnectionType.WEB ? SyntheticRuntime.WEB_CONNECTION : null;
      if (connection == null) {
        connection = RuntimeServices.Connections.FindConnectionById(ServiceId);
      }

      if (connection == null) {
        connection = RuntimeServices.Connections.FindConnection(ConnectionName);
      }

      // A connection in the Unknown state skips all node building and ends in the warning and null
      // return at the bottom.
      if (connection != null && connection.Status.State != ConnectionState.Unknown) {
        // The "QL:" prefix is stripped only for the backend lookup. The unstripped NodeId is still
        // used for the prefix checks and for any node created below.
        String nodeId = NodeId.StartsWith("QL:") ?
          NodeId.Substring("QL:".Length) : NodeId;

        // Check either via ID or via URL
        Node node = await connection.Backend.FindNode(nodeId);
        if (node != null) {
          // A found node that does not match the stored app type and URL yields null and does not
          // fall through to the fallbacks below.
          if (node.Matches(CanvasAppType, Url)) {
            return node;
          }
          // Different type (e.g. Transaction vs. Report)
          Log.Warn(new object[] { "Could not create node for recent: ", this });
          return null;
        }

        // Only check for unstable nodes if setting forced
        bool requireStable = CfgSingleProperty.Get<bool>(CfgEnums.REQUIRE_STABLE_RECENTS);
        // The mutable fallback covers "QL:" IDs of non-TA apps, "mutable#" IDs unless stable
        // recents are required, "SYNTH:" IDs, and any web connection.
        if ((NodeId.StartsWith("QL:") && CanvasAppType != CanvasAppType.TA) ||
            (NodeId.StartsWith("mutable#") && !requireStable) ||
            NodeId.StartsWith("SYNTH:") ||
            connection is SyntheticRuntime.WebConnection)
        {
          return new MutableNode(connection, DisplayName, NodeId, Url, CanvasAppType);
        }
        else if (CanvasAppType == CanvasAppType.TA)
        {
          // A TA recent, including one with a "QL:" prefix, gets a transaction node unless the
          // setting is on and RecentsManager reports the node as unstable.
          if (!requireStable || !RecentsManager.IsUnstableNode(NodeId))
          {
            return AbapTransactionNode.Create(connection, DisplayName, NodeId, Url);
          }
        }
      }
      Log.Warn(new object[] { "Could not create node for recent: ", this });
      return null;
    }

    public override string ToString()
    {
      return "[" + ConnectionName + " : " + NodeId + "] " + DisplayName + " -> " + Url;
    }
  }
}
