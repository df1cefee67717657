using com.sap.nw.nwbc.httpruntime.core;

namespace com.sap.nw.nwbc.httpruntime.util
{
    public static class HttpRuntimeUtil
    {
        /// <summary>
        /// The scope of the user's settings for the HTTP system logged on last: its system id and
        /// client.
        /// </summary>
        public static string GetSettingsScope()
        {
            HttpConnection connection = HttpRuntime.INSTANCE.ActiveConnection;
            return connection == null ? "" : connection.SystemId + "_" + connection.Client + "_HTTP_";
        }
    }
}
