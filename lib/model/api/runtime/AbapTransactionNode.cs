namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// A node that starts a transaction of a system.
    /// </summary>
    public class AbapTransactionNode : MutableNode
    {
        private AbapTransactionNode(Connection connection, string title, string nodeId, string url)
            : base(connection, title, nodeId, url, CanvasAppType.TRANSACTION)
        {
        }

        public static AbapTransactionNode Create(Connection connection, string title, string nodeId, string url)
        {
            return new AbapTransactionNode(connection, title, nodeId, url);
        }
    }
}
