namespace com.sap.nw.nwbc.runtime.implementation.services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security;
    using com.sap.nw.nwbc.config;
    using com.sap.nw.nwbc.model.landscape;
    using com.sap.nw.nwbc.model.node;
    using com.sap.nw.nwbc.model.runtime;
    using com.sap.nw.nwbc.nwbcruntime.api;
    using com.sap.nw.nwbc.nwbcruntime.core;
    using com.sap.nw.nwbc.fioriruntime.core;
    using com.sap.nw.nwbc.translation.api;
    using com.sap.nw.nwbc.util;
    using com.sap.nw.nwbc.util.info;
    using com.sap.nw.nwbc.util.trace;
    using com.sap.nw.nwbc.util.trace.ambit;
    using com.sap.nw.nwbc.sapgui_com.api;

    /// <summary>
    /// Provides easy access to the runtime connections / landscapes.
    /// This class also provides PM access to connections.
    /// </summary>
    public class ConnectionService : IConnectionService
    {
        /// <summary>Will be injected</summary>
        [InjectAttribute]
        internal FederatedRuntime FederatedRuntime { get; set; }

        /// <summary>Will be injected</summary>
        [InjectAttribute]
        internal IRemoteService RemoteService { get; set; }

        #region IConnectionService

        /// <summary>
        /// Gets the first primary connection.
        /// </summary>
        /// <value>
        /// The first primary connection.
        /// </value>
        public IPrimaryConnection PrimaryConnection
        {
            get { return FederatedRuntime.ActivePrimaryConnection; }
        }

        /// <summary>
        /// Gets or sets the active connection. 
        /// The Setter is need for url connections (connect dialog).
        /// </summary>
        /// <value>
        /// The active connection.
        /// </value>
        public Connection ActiveConnection
        {
            get
            {
                if (FederatedRuntime.ActivePrimaryConnection != null)
                {
                    return FederatedRuntime.ActivePrimaryConnection.Base;
                }
                else Log<Ambits.Runtime>.Warn("ActivePrimaryConnection is null. Check if user is actually logged in");
                return null;
            }
            // Each set wraps the connection in a new PrimaryConnection; assigning null still
            // stores a wrapper.
            set { FederatedRuntime.ActivePrimaryConnection = new PrimaryConnection(value); }
        }

        /// <summary>
        /// Returns the backend base URL which is known from SystemInfo only. 
        /// If SystemInfo is not available that the connections URL will be returned.
        /// </summary>
        public string ActiveConnectionBaseUrl
        {
            // Throws a NullReferenceException when no connection is active, since ActiveConnection
            // is dereferenced directly.
            get { return ActiveConnection.Backend.GetSysParamValue(SystemInfoParamT.BaseServerUrl) ?? ActiveConnection.Url; }
        }

        /// <summary>
        /// Gets the last used active connection which main purpose is to connect to the lastly used connection when NWBC starts.
        /// Please note: Use system alias connection instead of the real connection name, which will be ignore by this method, 
        /// because network connections are persistent and restricted to the specific computer.
        /// </summary>
        public Connection GetLastUsedActiveConnection(List<Connection> connectionsFromConfig)
        {
            if (connectionsFromConfig != null && connectionsFromConfig.Count > 0)
            {
                foreach (Connection conn in connectionsFromConfig)
                {
                    if (conn != null)
                    {
                        // Secondary ABAP connections are skipped; only the first logged-in
                        // connection of another kind is returned.
                        if (!(conn is AbapSecondaryConnection))
                        {
                            if (conn.Status.State == ConnectionState.LoggedIn)
                            {
                                return conn;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Checks if the given connection is logged in. If connection is not set, it uses ActiveConnection.
        /// </summary>
        /// <param name="connection">The connection to check..</param>
        public bool IsLoggedIn(Connection connection = null)
        {
            try
            {
                // Any exception while reading the login state is logged and reported as not logged
                // in.
                connection = connection ?? ActiveConnection;
                return connection != null && connection.IsLoggedIn;
            }
            catch (System.Exception ex)
            {
                Log.LogException(ex, "Failed to check if logged in.");
            }

            return false;
        }

        /// <summary>
        /// Gets or sets the language of the connection.
        /// </summary>
        /// <value>
        /// The language of the connection.
        /// </value>
        public string LoginLanguage
        {
            get
            {
                var isLoggedIn = IsLoggedIn();
                var con = "";
                // The stored language is refreshed only when the active connection has one;
                // otherwise the last set or cached value is returned, initially the empty string.
                if (ActiveConnection != null && ActiveConnection.Language.IsSet())
                {
                    _loginLang = ActiveConnection.Language;
                    con = " Language=" + _loginLang;
                }

                Log<Ambits.Runtime>.Verbose(isLoggedIn ? "LoggedIn" : "NotLoggedIn", con);
                return _loginLang;
            }
            set { _loginLang = value; }
        }

        /// <summary>
        /// Gets converted login language, using nwbc client translation mechanism.
        /// </summary>
        public string ConvertedLoginLanguage
        {
            get
            {
                var loginLang = LoginLanguage;
                // Falls back to English when no login language is set.
                loginLang = loginLang.IsSet() ? loginLang.ToNwbcClientLanguageString() : NwbcClientLanguage.EN.ToString();
                return loginLang.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Determines whether given connection type is an active connection type.
        /// </summary>
        public bool IsActiveConnectionType(ConnectionType type)
        {
            return (ActiveConnection != null && ActiveConnection.Type == type);
        }

        /// <summary>
        /// Gets the scope for configuration settings - active connection configuration scope or empty string.
        /// </summary>
        public string ActiveConnectionSettingsScope
         {
             get
             {
                 string scope = "";
                 try
                {
                    // Errors while reading the scope are logged and the empty string is returned.
                    scope = (ActiveConnection != null) ? ActiveConnection.SettingsScope : string.Empty;
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "Getting scope for settings failed");
                }
                 return scope;
             }
         }
        #endregion IConnectionService

        #region other methods

        /// <summary>
        /// Returns an informative string, that is specified per connection - otherwise an empty string.
        /// </summary>
        /// <param name="sysInfoType">The sys info enum, that defines text.</param>
        /// <param name="connection">(optional) connection - if not provided ActiveConnection is in use.</param>
        /// <returns>
        /// A text string.
        /// </returns>
        public string GetFormattedSystemInfo(SystemInfoString sysInfoType, Connection connection = null)
        {
            if (connection == null)
            {
                connection = ActiveConnection;
            }
            var sysInfoStr = "";
            // Empty string is returned when there is no connection or its system information is
            // not yet loaded.
            if ((connection != null) && (connection.Backend.IsSystemInfoLoaded))
            {
                sysInfoStr = connection.Backend.GetFormattedSystemInfoString(sysInfoType);
            }
            return sysInfoStr;
        }

        /// <summary>
        /// Find an active connection by its URL
        /// </summary>
        /// <remarks> 
        /// Checks the active connection only.
        /// a) ABAP connections
        /// a.1) URL match AND SAP-client ok = OK
        /// a.1.1) SAP-client match
        /// a.1.2) Connection item does not specify client.
        /// b) non ABAP connections
        /// b.2) URL match = OK
        ///  
        /// </remarks>
        /// <param name="url">       
        /// the url
        /// </param>
        /// <param name="connections">
        /// Not used; the active connection is always checked.
        /// </param>
        /// <param name="ignoreAbsolutePath">If true the absolute path of the connection URL will be ignored.</param>
        /// <returns>
        /// The <see cref="com.sap.nw.nwbc.model.runtime.Connection"/>.
        /// </returns>
        public Connection FindActiveConnectionByUrl(string url, IEnumerable<Connection> connections = null, bool ignoreAbsolutePath = false)
        {
            using (new Footprint("ConnectionService.FindActiveConnectionByUrl: ", url))
            {
                // The connections argument is overwritten, so only the active connection is ever
                // searched; if there is no active connection the list holds a single null entry.
                connections = new List<Connection>{ActiveConnection}; // Returns list of ONE connection.
                return InternalFindConnectionByUrl(url, connections, ignoreAbsolutePath);
            }            
        }

        /// <summary>
        /// Find a (active or logged off) connection by its name
        /// </summary>
        /// <param name="connectionName">
        /// The name of the connection as defined in the NWBC configuration.
        /// </param>
        /// <returns>
        /// The <see cref="com.sap.nw.nwbc.model.runtime.Connection"/>.
        /// </returns>
        public Connection FindConnection(string connectionName)
        {
            var runtimeList = FederatedRuntime.Runtimes;
            foreach (var r in runtimeList)
            {
                foreach (var conn in r.Connections)
                {
                    if (conn.Name == connectionName)
                    {
                        return conn;
                    }
                }
            }
            // Not found, but maybe the web connection is searched for.
            if (connectionName == SyntheticRuntime.WEB_CONNECTION.Name)
            {
                return SyntheticRuntime.WEB_CONNECTION;
            }
            if (connectionName == SyntheticRuntime.TEMP_CONNECTION.Name)
            {
                return SyntheticRuntime.TEMP_CONNECTION;
            }
            if (connectionName == SyntheticRuntime.NO_CONNECTION.Name)
            {
                return SyntheticRuntime.NO_CONNECTION;
            }
            if (connectionName == SyntheticRuntime.LOCAL_CONNECTION.Name)
            {
                return SyntheticRuntime.LOCAL_CONNECTION;
            }
            // No synthetic connection found - return null.
            return null;
        }

        /// <summary>
        /// Find a connection by its context key/node
        /// </summary>
        /// <remarks> 
        /// Requirements:
        ///	Remote M2M
        ///	-- if active connection is not of type flp and the node is no remote navigation, then no change
        ///	-- Any CONNECTION_REGULAR/GLOBAL_NAVIGATION_URL/MASHUP evaluated remotely is searched inside the flp list of secondary connections,
        ///	     first by system id, then by node URL; if not found, null is returned.
        /// </remarks>
        /// <param name="contextKey">
        /// The context key.
        /// </param>
        /// <param name="node">
        /// The node.
        /// </param>
        /// <returns>
        /// The <see cref="com.sap.nw.nwbc.model.runtime.Connection"/>.
        /// </returns>
        public Connection FindConnectionByContext(RuntimeContextKey contextKey, Node node)
        {
            if (node == null)
            {
                // Currently not found or necessary, but connection context can be null too.
                return null;
            }
            using (new Footprint("FindConnectionByContext: ", node.Url))
            {
                var con = ActiveConnection;
                // Without an active connection this shortcut is skipped and the context switch
                // below decides, which can then return null.
                if ((con != null) && !this.RemoteService.IsRemoteNavigationUrl(node) && !(con is FioriConnection))
                {
                    // Every other case: Use active connection instead of primary connection
                    Log.Verbose(string.Format("It is non FLP connection and not a remote navigation, return connection {0}", con));
                    return con;
                }

                // Prepare for M2M issues
                bool cfgAlwaysRemote = CfgSingleProperty.Get<bool>(CfgEnums.REMOTE_NAV_ALWAYS);
                // Remote evaluation happens for Fiori connections, or for any connection when the
                // REMOTE_NAV_ALWAYS setting is on.
                var evaluateRemotely = (con is FioriConnection || cfgAlwaysRemote); // If Fiori connection or configuration value is set.
                Log.Verbose("evaluateRemotely is :" + evaluateRemotely);
                switch (contextKey)
                {
                    case RuntimeContextKey.CONNECTION_REGULAR: // Fall through semantic (same implementation)
                    case RuntimeContextKey.CONNECTION_GLOBAL_NAVIGATION: // Fall through semantic (same implementation)
                    case RuntimeContextKey.CONNECTION_MASHUP: // Fall through semantic (same implementation)
                        {
                            if (evaluateRemotely)
                            { // for a Fiori connection: Search for backing secondary connection
                                Log.Verbose("Active connection is FioriConnection and we evaluate remotely, so search for secondary connection");

                                string systemId;
                                string systemClient;
                                // If the node URL cannot be parsed, systemId is null and the
                                // search goes straight to the URL fallback.
                                GetSystemClientAndSIDFromUrl(node.Url, out systemId, out systemClient);
                                Connection foundConnection = null;
                                // first try to find the secondary by system id if available
                                if (systemId.IsSet())
                                {
                                    Log.Verbose("Search secondary connection by system id : " + systemId);
                                    // The null-conditional means no primary connection yields null
                                    // rather than an exception.
                                    foundConnection = PrimaryConnection?.FindSecondaryConnection(systemId, systemClient);
                                    if (foundConnection != null)
                                    {
                                        Log.Verbose("Following secondary connection was found by system id: " + foundConnection);
                                    }
                                }
                                // Fallback by URL runs whenever the system id lookup found
                                // nothing, including when no system id was present.
                                if (foundConnection == null) // fallback to url if connection is not found by sid
                                {
                                    Log.Verbose("Search secondary connection by url : " + systemId);
                                    foundConnection = PrimaryConnection?.FindSecondaryConnectionByUrl(node.Url);
                                    if (foundConnection != null)
                                    {
                                        Log.Verbose("Following secondary connection was found by url : " + systemId);
                                    }
                                }
                                if (foundConnection != null)
                                {
                                    return foundConnection;
                                }
                                // For remote evaluation a missing secondary connection yields
                                // null; the active connection is never used as a substitute here.
                                return null;
                            }

                            // Every other case: Use active connection instead of primary connection
                            return con;
                        }
                    // Other context keys always resolve to the active connection, which may be
                    // null.
                    default:
                        {
                            return con;
                        }
                }
            }
        }

        /// <summary>
        /// Find a (active or logged off) connection by its landscape ID
        /// </summary>
        /// <param name="serviceId">
        /// The landscape ID of the connection as defined in the NWBC configuration.
        /// </param>
        /// <returns>
        /// The <see cref="com.sap.nw.nwbc.model.runtime.Connection"/>.
        /// </returns>
        public Connection FindConnectionById(string serviceId)
        {
            var runtimeList = FederatedRuntime.Runtimes;
            foreach (var r in runtimeList)
            {
                foreach (var conn in r.Connections)
                {
                    // from the landscapeID
                    if ((conn.LandscapeService != null) && (conn.LandscapeService.GUID == serviceId))
                    {
                        return conn;
                    }
                }
            }

            // Also search the temporary connections.
            foreach (var conn in FederatedRuntime.TempConnections)
            {
                if ((conn.LandscapeService != null) && (conn.LandscapeService.GUID == serviceId))
                {
                    return conn;
                }
            }

            // Not found, but maybe the web connection is searched for.
            if (serviceId == SyntheticRuntime.WEB_CONNECTION.Name)
            {
                return SyntheticRuntime.WEB_CONNECTION;
            }
            if (serviceId == SyntheticRuntime.TEMP_CONNECTION.Name)
            {
                return SyntheticRuntime.TEMP_CONNECTION;
            }
            if (serviceId == SyntheticRuntime.NO_CONNECTION.Name)
            {
                return SyntheticRuntime.NO_CONNECTION;
            }
            if (serviceId == SyntheticRuntime.LOCAL_CONNECTION.Name)
            {
                return SyntheticRuntime.LOCAL_CONNECTION;
            }
            // No synthetic connection found - return null.
            return null;
        }

        /// <summary>
        /// Find a (active or logged off) connection by its URL
        /// </summary>
        /// <param name="url">
        /// the url
        /// </param>
        /// <param name="connections">
        /// An optional list of connections to be used instead of the ones of the active
        /// runtime.</param>
        /// <param name="ignoreAbsolutePath">If true the absolute path of the connection URL will be ignored.</param>
        /// <param name="includeTempConnections">If true, then also temp connections will be checked for the URL.</param>
        /// <returns>
        /// The <see cref="com.sap.nw.nwbc.model.runtime.Connection"/>.
        /// </returns>
        public Connection FindConnectionByUrl(string url, IEnumerable<Connection> connections = null, bool ignoreAbsolutePath = false, bool includeTempConnections = false)
        {
            using (new Footprint("ConnectionService.FindConnectionByUrl: ", url))
            {
                if (connections == null)
                {
                    connections = FederatedRuntime.Connections;
                }

                var conFound = InternalFindConnectionByUrl(url, connections, ignoreAbsolutePath);
                // Temp connections are searched only as a second pass, so a regular connection
                // always takes precedence for the same URL.
                if (conFound == null && includeTempConnections)
                {
                    conFound = InternalFindConnectionByUrl(url, FederatedRuntime.TempConnections, ignoreAbsolutePath);
                }

                return conFound;
            }
        }

        /// <summary>
        /// Enhance HttpWebRequest with connection specific settings provided in NWBC.Config
        /// </summary>
        /// <param name="connection">
        /// The connection.
        /// </param>
        /// <param name="request">
        /// The request.
        /// </param>
        public void EnhanceRequestWithHeaderSettings(Connection connection, ref HttpWebRequest request)
        {
            string originalUserAgent = BasicSystemInformation.GetOriginalUserAgent();
            
            // WEBSERVICE connections get SOAP headers with an empty quoted SOAPAction; all other
            // types get form-encoded content type. Headers.Add is used, so calling this twice on
            // one request adds duplicate values.
            if (connection.Type == ConnectionType.WEBSERVICE)
            {
                request.KeepAlive = true;
                request.ContentType = "text/xml; charset=utf-8";
                request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");
                request.UserAgent = originalUserAgent;
                request.Headers.Add("SOAPAction", "\"\"");
                request.Headers.Add("Pragma", "no-cache");
                request.Headers.Add("Cache-Control", "no-cache");
                var acceptLang = WebUtil.GetAcceptLanguage();
                if (acceptLang.IsSet())
                {
                    request.Headers.Add(HttpRequestHeader.AcceptLanguage, acceptLang);
                }
            }
            else
            {
                Log.Verbose("Request data:");
                Log.Verbose("\t\tURL :\t", request.RequestUri);
                Log.Verbose("\t\tMETHOD :\t", request.Method);
                request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");
                request.Headers.Add(HttpRequestHeader.CacheControl, "no-cache");
                request.Headers.Add(HttpRequestHeader.Pragma, "no-cache");
                request.ContentType = "application/x-www-form-urlencoded";
                request.UserAgent = originalUserAgent;
            }
        }

        /// <summary>
        /// Enhance HttpWebRequest with connection specific settings provided in NWBC.Config
        /// </summary>
        /// <param name="connection">
        /// The connection.
        /// </param>
        /// <param name="request">
        /// The request.
        /// </param>
        public void EnhanceRequestWithHeaderSettings(Connection connection, ref WinInetHttpRequest request)
        {
            Log.Verbose("Request data:");
            Log.Verbose("\t\tURL :\t", request.Uri);
            Log.Verbose("\t\tMETHOD :\t", request.Method);

            if (connection.Type == ConnectionType.WEBSERVICE)
            {
                request.Headers["User-Agent"] = BasicSystemInformation.GetOriginalUserAgent();
                request.Headers.Add("Content-Type", "text/xml; charset=utf-8");
                request.Headers.Add("SOAPAction", "\"\"");
                var acceptLang = WebUtil.GetAcceptLanguage();
                if (acceptLang.IsSet())
                {
                    request.Headers.Add("Accept-Language", acceptLang);
                }
            }
            else
            {
                request.Headers["User-Agent"] = BasicSystemInformation.GetOriginalUserAgent();

                // Content-Type is sent only with POST, since other methods here carry no form
                // body.
                if (request.Method == "POST")
                {
                    request.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                }
            }
        }

        public void GetProxyCredentials(Connection connection, out string proxyUser, out SecureString proxyPassword)
        {
            proxyUser = null;
            proxyPassword = null;

            // Connections that are not HttpBaseConnection have no proxy credentials; both outputs
            // stay null.
            var httpBaseConnection = connection as HttpBaseConnection;
            if (httpBaseConnection != null)
            {
                proxyUser = httpBaseConnection.ProxyUser;
                proxyPassword = httpBaseConnection.ProxyPassword;
            }
        }


        public void SetProxyCredentials(Connection connection, string proxyUser, SecureString proxyPassword)
        {
            // Setting credentials on a connection that is not an HttpBaseConnection does nothing.
            var httpBaseConnection = connection as HttpBaseConnection;
            if (httpBaseConnection != null)
            {
                httpBaseConnection.ProxyUser = proxyUser;
                httpBaseConnection.ProxyPassword = proxyPassword;
            }
        }

        /// <summary>
        /// Enhance URL with connection specific settings provided in NWBC.Config
        /// </summary>
        /// <param name="addSapClientAndNwbcContext">
        /// The add sap client and nwbc context.
        /// </param>
        /// <param name="connection">
        /// The connection.
        /// </param>
        /// <param name="url">
        /// The url.
        /// </param>
        public void EnhanceUrl(bool addSapClientAndNwbcContext, Connection connection, ref string url)
        {
            var nwbcConn = connection as NwbcConnection;
            if (nwbcConn != null)
            {
                // add nwbcContext
                if (addSapClientAndNwbcContext && !url.Contains("sap-nwbc-context=")
                    && nwbcConn.Backend.IsSystemInfoLoaded)
                {
                    // System info is available
                    char delimiter;
                    // Choose '?' for the first query parameter and '&' when a query already
                    // exists.
                    if (url.IndexOf('?') >= 0)
                    {
                        delimiter = '&';
                    }
                    else
                    {
                        delimiter = '?';
                    }

                    url = url + delimiter + nwbcConn.Backend.SystemInfo.UserInfo.DefaultContext;
                }

                // add client if configured
                if (addSapClientAndNwbcContext && nwbcConn.Client.IsSet() && !url.Contains("sap-client="))
                {
                    BaseUrlUtil.AddOrReplaceUrlParameter(ref url, "sap-client", nwbcConn.Client);
                }
            }
        }
        #endregion other methods

        #region internal methods

        /// <summary>
        /// Internal helper method to find the connection by url
        /// </summary>
        /// <param name="url">
        /// the url
        /// </param>
        /// <param name="connections">
        /// the connections
        /// </param>
        /// <param name="ignoreAbsolutePath">If true the absolute path of the connection URL will be ignored.</param>
        /// <returns>
        /// The <see cref="Connection"/>.
        /// </returns>
        private Connection InternalFindConnectionByUrl(string url, IEnumerable<Connection> connections, bool ignoreAbsolutePath = false)
        {
            using (var fp = new Footprint())
            {
                try
                {
                    Log<Ambits.Runtime>.Verbose("Try to find connection for the following URL: ", url);

                    // An empty or null URL, or one ending in "ViewModel", is not a connection
                    // address, so the search ends with null before a Uri is built; new Uri below
                    // would throw for a relative or malformed string and land in the outer catch.
                    if (!url.IsSet() || (url != null && url.EndsWith("ViewModel")))
                    {
                        fp.SetResult("<null>");
                        return null;
                    }

                    var uri = new Uri(url);
                    // Resource ("res") and "ls-ibn" scheme URLs never map to a server connection,
                    // so they are rejected before any host comparison.
                    if ("res".Equals(uri.Scheme, StringComparison.InvariantCultureIgnoreCase) || "ls-ibn".Equals(uri.Scheme, StringComparison.InvariantCultureIgnoreCase))
                    {
                        fp.SetResult("<null>");
                        return null;
                    }
                    var targetHostLeft = uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
                    // The resolved server is a second candidate prefix, so a connection configured
                    // with the other form of the host name still matches.
                    var targetResolvedHost = uri.GetResolvedServer();
                    var targetClient = ParseClient(uri);

                    Log<Ambits.Runtime>.Verbose("Searching through all connections....");
                    foreach (var con in connections)
                    {
                        string msg = "";
                        string conUrl = con.Url;
                        try
                        {
                            if (conUrl == null)
                            {
                                Log<Ambits.Runtime>.Warn("Connection '" + con.Name + "' has no URL specified!");
                                continue;
                            }
                            msg = "Name = " + con.Name + "; URL = " + conUrl;
                            Log<Ambits.Runtime>.Verbose(msg);

                            // A host mismatch skips the connection only; a later connection may
                            // still match, so this must stay a continue rather than a return.
                            // Scheme, host and port are compared whole, so a longer host name or
                            // another port does not match.
                            string conHostLeft = new Uri(conUrl).GetLeftPart(UriPartial.Authority).ToLowerInvariant() + "/";
                            if (!conHostLeft.StartsWith(targetHostLeft + "/") &&
                                !conHostLeft.StartsWith(targetResolvedHost + "/"))
                            {
                                Log<Ambits.Runtime>.Verbose("Host does not fit !!!");
                                continue;
                            }

                            Log<Ambits.Runtime>.Verbose("Validate clients, client from URL is ", targetClient, ", client on connection ", con.Client);

                            // Connections of this runtime have matching 
                            // servers. Now compare the path parts
                            if (ignoreAbsolutePath && TryToValidateClient(con, targetClient))
                            {
                                // ignore the absolute path of the connection URL,
                                // because their operations are platform specific 
                                // and only primary connections are supported
                                Log<Ambits.Runtime>.Verbose("Clients are equal, ignore absolute path => following connection found : ", con); 
                                return con;
                            }

                            var conPath = new Uri(conUrl).AbsolutePath;

                            var urlPath = uri.AbsolutePath;
                            if (con.Type == ConnectionType.ABAP)
                            {
                                Log<Ambits.Runtime>.Verbose("Connection type ABAP");

                                // The canvas part of the URL is not relevant for ABAP connections
                                var indexHtml = urlPath.IndexOf("/~canvas");
                                // Index zero is treated as not found, so a path that begins with
                                // "/~canvas" falls to the exact comparison in the else branch.
                                if (indexHtml > 0)
                                {
                                    Log<Ambits.Runtime>.Verbose("Connection type ABAP");
                                    urlPath = urlPath.Substring(0, indexHtml);
                                    Log<Ambits.Runtime>.Verbose("Compare path : ", conPath, " with " + urlPath, " and validate clients");
                                    if (conPath.ToLowerInvariant().StartsWith(urlPath.ToLowerInvariant()) && TryToValidateClient(con, targetClient))
                                    {
                                        Log<Ambits.Runtime>.Verbose("Both paths and clients are equal, return connection : " + con);
                                        fp.SetResult(con);
                                        return con;
                                    }
                                }
                                else
                                {
                                    // Exact path comparison ignoring case and trailing slashes, so
                                    // "/sap/bc/" and "/SAP/bc" are equal.
                                    if ((conPath.ToLowerInvariant().StripTrailingSlashes() == urlPath.ToLowerInvariant().StripTrailingSlashes()) && TryToValidateClient(con, targetClient))
                                    {
                                        Log<Ambits.Runtime>.Verbose("Both paths using strip trailing slashes and client are equal, return connection : " + con);
                                        return con;
                                    }
                                } // else
                            }
                            else // non ABAP connection
                            {
                                Log<Ambits.Runtime>.Verbose("Connection type non ABAP");

                                // Networking web part check
                                if (conPath.ToLowerInvariant().StripTrailingSlashes() != urlPath.ToLowerInvariant().StripTrailingSlashes())
                                {
                                    // Check next connection
                                    Log<Ambits.Runtime>.Verbose("Connection path : ", conPath, " and " + urlPath,
                                        " not equal, continue comparison with other connection");
                                    continue;
                                }

                                fp.SetResult(con);

                                Log<Ambits.Runtime>.Verbose("Both paths and client are equal, return connection : " + con);
                                return con;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log<Ambits.Runtime>.LogException(ex, "Exception while matching connection '" + con.Name + "', url: " + conUrl);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log<Ambits.Runtime>.LogException(ex, "Failed to find connection for url: " + url);
                }
                fp.SetResult("<null>");
                return null;
            }
        }

        private bool TryToValidateClient(Connection connection, string client)
        {
            // A null connection never validates.
            if(connection == null) { return false; }
            // An empty client from the URL means the URL does not restrict the client, so any
            // connection client is accepted. A set client must equal the connection client
            // exactly, including case.
            if (client.IsSet()) 
            {
                if (client.Equals(connection.Client))
                {
                    return true;
                }
                return false;
            }
            return true;  // client ignored
        }

        /// <summary>
        /// Parse the URL is the client parameter and returns the parsed value; if no client is contained an empty
        ///   string is returned.
        /// </summary>
        /// <param name="uri">
        /// The <see cref="Uri"/> which will be parsed for the sap-client parameter.
        /// </param>
        /// <returns>
        /// The valid client.
        /// </returns>
        private string ParseClient(Uri uri)
        {
            try
            {
                if (!uri.Query.IsSet())
                {
                    return "";
                }

                // The query is lowercased so "SAP-CLIENT=" is found too; the returned client is
                // lowercased as well.
                var query = uri.Query.ToLowerInvariant();
                var index = query.IndexOf("sap-client=", StringComparison.Ordinal);
                if (index >= 0)
                {
                    // Exactly three characters after "sap-client=" are taken. Example:
                    // "?sap-client=100&x=1" gives "100". Fewer than three remaining characters
                    // make Substring throw, which the catch turns into an empty string.
                    return query.Substring(index + "sap-client=".Length, 3);
                }

                return "";
            }
            catch (Exception ex)
            {
                Log<Ambits.Runtime>.LogException(ex, "Parsing of sap-client failed for nwbc url: " + uri);
                return "";
            }
        }

        private void GetSystemClientAndSIDFromUrl(string currentUrl, out string oSystemId, out string oSystemClient) 
        {
            // Both outputs stay null when the URL cannot be parsed, so callers must handle a null
            // system id and client.
            oSystemId = null;
            oSystemClient = null; 
            try
            {
                SapguiUrl url = new SapguiUrl(currentUrl);
                oSystemId = url.SystemId;
                oSystemClient = url.Client;
            }
            catch (Exception ex)
            {
                Log.Verbose("Not possible to get system if from URL: " + currentUrl, ex.Message);
            }
        }

        private string _loginLang = "";
        #endregion internal methods
    }
}
