namespace com.sap.nw.nwbc.extension_api.datacontext
{
    /// <summary>
    /// The data context as pages and side panels see it: entries in namespaces, which they
    /// read, write, list and subscribe to.
    /// </summary>
    public interface IDataContext
    {
        void subscribe(string @namespace, string callbackMethod, object callbackObj = null);
        void unsubscribe(string @namespace, string callbackMethod, object callbackObj = null);
        string read(string name, object @namespace = null, object namespaceReadKey = null);
        IDataContextEntry write(string key, string value, object @namespace = null, object namespaceWriteKey = null, object namespaceReadKey = null);
        void remove(string key, object @namespace = null, object namespaceWriteKey = null);
        void publishChanges();
        ImmutableArray listNamespaces();
        ImmutableArray listKeys(string @namespace, object namespaceReadKey = null);
        IDataContextEntry entry(string name, object @namespace = null, object namespaceReadKey = null, object namespaceWriteKey = null);
        void asyncRefresh();
        string toXml();
        void fromXml(string xml, bool mergeWithExisting);
    }

    /// <summary>
    /// One entry: its value and the type of its data.
    /// </summary>
    public interface IDataContextEntry
    {
        string value { get; set; }
        string dataType { get; set; }
    }

    /// <summary>
    /// A list that scripts can read.
    /// </summary>
    public interface ImmutableArray
    {
        int count { get; }
        object at(int i);
    }
}
