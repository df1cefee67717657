using System;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.trace;
using Node = com.sap.nw.nwbc.model.api.runtime.Node;
using CfgEnums = com.sap.nw.nwbc.config.CfgEnums;
using IBaseLink = com.sap.nw.nwbc.model.api.runtime.IBaseLink;
using NwbcConfiguration = com.sap.nw.nwbc.config.NwbcConfiguration;

namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// Class which describes a recent item as understood by the Federated Runtime.
    /// When a recent node is serialized by the model runtime strings are saved
    /// that can later be used to rehydrate a node for navigation.
    /// </summary>
    public class Recent : IRecent, IBaseLink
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
        public DateTime LastAccessed { get; set; }
        public int Count { get; set; }
        public string RecentId { get; set; }

        /// <summary>
        /// Returns whether or not this recent is equivalent to the recent
        /// that was passed by checking a series of fields.
        /// </summary>
        /// <param name="other">The other recent to compare to this recent</param>
        /// <returns>True if this recent is equal to the other</returns>
        public bool Equals(Recent other)
        {
            if ((object)other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // ServiceId must match exactly; two null ids are treated as equal.
            if (other.ServiceId != ServiceId)
            {
                return false;
            }

            // A missing client on either side is not treated as a mismatch.
            if (!string.IsNullOrEmpty(Client) &&
                !string.IsNullOrEmpty(other.Client) &&
                other.Client != Client)
            {
                return false;
            }

            // Only this side's connection name is checked, so equality can differ depending on
            // which Recent is the receiver.
            if (ConnectionName == SyntheticRuntime.WEB_CONNECTION.Name)
            {
                /*
                 * Web applications use the URL then as the ID is the constant SYNTH
                 */
                return other.GetUrl() == GetUrl();
            }

            // Web connection entries return before this point, so canvas type only matters for
            // non-web entries.
            if (other.CanvasAppType != CanvasAppType)
            {
                return false;
            }

            return other.ServiceId == ServiceId && other.NodeId == NodeId;
        }

        /// <summary>
        /// Returns the URL of the recent, or empty string if url is null
        /// </summary>
        /// <returns>The url, non null</returns>
        private string GetUrl()
        {
            return Url ?? "";
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Recent);
        }

        public override int GetHashCode()
        {
            // Equality ignores several fields and treats a missing client as a wildcard, so no
            // hash code can stay consistent with it; putting a Recent into a hashed collection
            // throws.
            throw new NotSupportedException("Recents are not designed to be put into a dictionary");
        }

        public static bool operator ==(Recent left, Recent right)
        {
            // This resolves to object.Equals, which handles null on either side before calling the
            // overridden Equals, so two null references compare equal.
            return Equals(left, right);
        }

        public static bool operator !=(Recent left, Recent right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Using this connection object and the type, query the connection for it's associated node.  If the node id
        /// is mutable, synthetic or a query node, create a mutable node which can represent
        /// the adhoc Recent node information.
        /// </summary>
        public async Task<Node> CreateNode()
        {
            // Web-native entries always use the synthetic web connection; others try the service
            // id first and fall back to the connection name, in that order.
            var connection = Type == ConnectionType.WEB_NATIVE ? SyntheticRuntime.WEB_CONNECTION : null;
            if (connection == null) connection = FederatedRuntime.INSTANCE.FindConnectionById(ServiceId);
            if (connection == null) connection = FederatedRuntime.INSTANCE.FindConnection(ConnectionName);
            // An OFFLINE connection is skipped and null is returned, as if no connection were
            // found.
            if (connection != null && connection.Status.State != ConnectionState.OFFLINE)
            {
                // A "QL:" prefix is stripped only for the lookup; the later prefix checks still
                // test the unstripped NodeId. NodeId must not be null here.
                string nodeId = NodeId.StartsWith("QL:") ? NodeId.Substring("QL:".Length) : NodeId;
                var node = await connection.FindNode(nodeId);
                if (node != null)
                {
                    // A node found on the connection is returned only if it matches the stored
                    // canvas type and URL; a mismatch returns null rather than falling back to a
                    // mutable node.
                    if (node.Matches(CanvasAppType, Url))
                    {
                        return node;
                    }

                    Log.Warn("Could not create node for recent: ", this);
                    return null;
                }

                bool LegacyUINavigation = (bool)NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.ENABLE_LEGACY_UI_NAVIGATION, false);

                // create a mutable node if the node ID is mutable 
                if (NodeId.StartsWith("QL:") && CanvasAppType != CanvasAppType.TRANSACTION ||
                    NodeId.StartsWith("mutable#") && !LegacyUINavigation ||
                    NodeId.StartsWith("SYNTH:") ||
                    connection is SyntheticRuntime.WebConnection)
                {
                    // Mutable nodes do not have a certain model but instead create a model with the information provided
                    return new MutableNode(connection, DisplayName, NodeId, Url, CanvasAppType);
                }

                // create a matching transaction node that matches the connection
                if (CanvasAppType == CanvasAppType.TRANSACTION)
                {
                    // With legacy navigation off, a transaction node is always built; with it on,
                    // only when the node is not reported unstable. Otherwise this falls through
                    // and null is returned.
                    if (!LegacyUINavigation || RecentsManager.IsUnstableNode(NodeId) == false)
                    {
                        return AbapTransactionNode.Create(connection, DisplayName, NodeId, Url);
                    }
                }
            }

            Log.Warn("Could not create node for recent: ", this);
            return null;
        }

        public override string ToString()
        {
            return $"[{ConnectionName} : {NodeId}] {DisplayName} -> {Url}";
        }
    }

    /// <summary>
    /// Class used to compare models based upon their Recent (Count, Date) so that the recents list
    /// will be ordered.
    /// </summary>
    public class RecentsCountComparer : System.Collections.Generic.IComparer<IRecent>
    {
        /// <summary>
        /// Compare two recents using the count its recent has been accessed, and if counts are even
        /// by the date on which the recent was last accessed.
        /// </summary>
        /// <param name="recentA">First recent entry</param>
        /// <param name="recentB">Second recent entry</param>
        /// <returns>Negative if recentA sorts first, positive if recentB sorts first, 0 if equal</returns>
        public int Compare(IRecent recentA, IRecent recentB)
        {
            // Higher counts sort first; for example counts 5 and 2 give 2 - 5 = -3 when A has 5,
            // so A comes first. The subtraction assumes counts stay far enough from int limits not
            // to overflow.
            int cmp = recentB.Count - recentA.Count;

            if (cmp == 0)
            {
                /** if the count is the same, sort the more recent date to be higher up */
                cmp = -1 * DateTime.Compare(recentA.LastAccessed, recentB.LastAccessed);
            }

            return cmp;
        }
    }

    /// <summary>
    /// Used to compare recents with strictly their last accessed date not in consideration of ther count accessed.
    /// </summary>
    public class RecentsDateComparer : System.Collections.Generic.IComparer<IRecent>
    {
        /// <summary>
        /// Compare only the dates and return which one was the more recent.
        /// </summary>
        /// <param name="recentA">Left hand side</param>
        /// <param name="recentB">Right hand side</param>
        public int Compare(IRecent recentA, IRecent recentB)
        {
            // Later LastAccessed sorts first; equal dates give 0, so their relative order depends
            // on the sort algorithm used.
            return -1 * DateTime.Compare(recentA.LastAccessed, recentB.LastAccessed);
        }
    }
}
