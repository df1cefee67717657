/*
 * Static helpers for the federated runtime, mostly built around the active primary connection held
 * by FederatedRuntime.INSTANCE. They derive a client version string, find the single
 * personalization work center, build escaped file paths under the user's application data folder,
 * and parse '#'-separated favorite rows from an older format. They also rewrite or classify URLs:
 * WebGUI host replacement, portal and SAP GUI detection, and system ids. DetectRemoteNavigation
 * relies on IsRemoteNavigationUrl to decide whether a target lies on another server, then finds or
 * creates a sub connection keyed by a logoff URL built from that target. CreateConnection switches
 * the shared test content simulator on and feeds it canned responses before creating a temporary
 * connection. Many methods catch exceptions, log them and return null, false or a default instead
 * of throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.navigation;
using com.sap.nw.nwbc.model.api.runtime.simulator;
using com.sap.nw.nwbc.model.api.runtime.systeminfo;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.icm;
using System.IO;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.sapguiruntime.core;
using com.sap.nw.nwbc.config.ServiceLandscape;


namespace com.sap.nw.nwbc.runtime.implementation
{
    public static class FederatedRuntimeUtil
    {
        /// <summary>
        /// Returns a client version major.minor.patch.
        /// </summary>
        /// <returns>Client version</returns>
        public static string GetClientVersion()
        {
            //major.minor
            string version = FederatedRuntime.INSTANCE.ClientVersion;
            string patch = FederatedRuntime.INSTANCE.GetPatchLevel();

            // Keeps the first three characters as major.minor; for example "4.0.1234" becomes
            // "4.0". Versions shorter than three characters fall back to "4.0", and a two-digit
            // major would be cut to something like "10.".
            version = (version.IsSet() && version.Length >= 3) ? version.Substring(0, 3) : "4.0";
            // Only the last character of the patch level is appended, so patch "12" on version
            // "4.0" gives "4.0.2" and patch "5" gives "4.0.5"; with no patch level the result
            // stays two-part, such as "4.0".
            version = (patch.IsSet()) ? version + "." + (patch.Substring(patch.Length - 1, 1)) : version;

            // This check rejects any character other than a digit or a dot; for example a client
            // version "4.x" with patch "5" becomes "4.x.5" here and is replaced by "4.0.0".
            if (!version.IsSet() || !IsVersionNumeric(version)) //if no proper version available or version is not valid, set 4.0.0 as version
                return "4.0.0";
            return version;

        }
        /// <summary>
        /// Accepts any string made only of digits and dots without checking their order or count,
        /// so "4..0" and "." also pass; char.IsDigit also accepts non-ASCII decimal digits. Unset
        /// input gives false.
        /// </summary>
        internal static bool IsVersionNumeric(string clientVersion)
        {
            if (!clientVersion.IsSet())
            {
                return false;
            }

            int length = clientVersion.Length;
            for (int i = 0; i < length; i++)
            {
                char c = clientVersion[i];
                if ((!char.IsDigit(c)) && (!c.ToString().Equals(".")))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Loads the personalization tree from the federated runtime and returns its only child
        /// node. Zero children give null, more than one give null with a debug log entry, and any
        /// exception while loading is logged and also gives null.
        /// </summary>
        public static async Task<Node> CheckForPersonalizationWc()
        {
            try
            {
                Node personalizationNode = await FederatedRuntime.INSTANCE.GetPersonalizationTree();
                var arrNodes = await personalizationNode.GetChildren();

                if (arrNodes.Count != 0)
                {
                    int numberOfResults = arrNodes.Count;
                    if (numberOfResults != 1)
                    {
                        Log.Debug("Unexpected number of personalization workcenters: " + numberOfResults);
                        return null;
                    }

                    Node personalizationWc = arrNodes[0];
                    return personalizationWc;
                }
                else
                    return null;
            }
            catch (Exception e)
            {
                Log.LogException(e, "RuntimeUtil.CheckForPersonalizationWc()");
                return null;
            }
        }

        /// <summary>
        /// returns the name of the active primary connection
        /// </summary>    
        public static string ActivePrimaryConnectionName
        {
            get
            {
                Connection activeConnection = FederatedRuntime.INSTANCE.ActivePrimaryConnection;
                // Callers must expect null when no primary connection is active.
                if ( activeConnection == null )
                    return null;
                return activeConnection.Name;
            }
        }

        /// <summary>
        /// <para>Returns the full path of a favorites file name</para>
        /// <para>For example: "c:\USERS\UserName\APPDATA\Roaming\SAP\NWBC\HttpRuntime\Connection1_800\SAPBCFavorites.xml</para>
        /// </summary>
        /// <param name="fileName">Name of the file. (for instance: SAPBCFavorites.xml)</param>
        /// <param name="subPath">Path where the file is located or should be located.</param>
        /// <param name="additionalName">Additional name, which will be added before the extension of file name.</param>
        /// <param name="extension">Extension of the file name.</param>
        /// <returns>Full path and encoded file name.</returns>
        public static string PathAndEncodedFileName(string fileName, string subPath, string additionalName, string extension)
        {
            // The folder is the roaming application data folder joined with subPath; as with any
            // Path.Combine call, a rooted subPath replaces that folder entirely.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), subPath);

            // A null or empty fileName falls back to "Unknown" before escaping.
            string encoded = "Unknown";

            if (!string.IsNullOrEmpty(fileName))
            {
                encoded = fileName;
            }
            encoded = ConvertUtils.EscapeDataStringRfc2396PlusPath(encoded); // file is stored with RFC2396+ escaping
            // additionalName and extension are appended after escaping, so they are used as given;
            // a name needing no escaping, such as "Favs" with "_800" and ".xml", gives
            // "Favs_800.xml" inside the folder.
            encoded = encoded + additionalName;
            encoded = encoded + extension;

            // Creates the folder and any missing parents so the returned path can be written at
            // once; an existing folder is left as it is.
            Directory.CreateDirectory(path);

            encoded = Path.Combine(path, encoded);
            return encoded;
        }

        /// <summary>
        /// Splits an old favorite row on '#': field 0 is the connection name, field 1 a parent id
        /// marked by a leading '1', field 2 a child id marked by "01", and the last field the user
        /// after a one-character prefix. The client comes from a sap-client parameter anywhere in
        /// the row. Any failure, including an unset field 1 or a row with fewer than two fields, is
        /// logged as a warning and sets parsingOk to false, leaving any outputs already assigned.
        /// </summary>
        public static void ParseOldFavoriteRow(String oneRow, out String childObjectId, out String parentObjectId, out String client, out String connectionName, out String user, out bool parsingOk)
        {
            parsingOk = true;
            // init output
            childObjectId = null;
            parentObjectId = null;
            client = null;
            connectionName = null;
            user = null;

            try
            {
                // parse row core, old rows have always the same count of fields
                String[] tabRow = oneRow.Split('#');
                // Substring(0, 1).Contains("1") holds only when the first character is '1'; "1ABC"
                // gives parent id "ABC", while "2ABC" gives null.
                if (tabRow[1].IsSet() && tabRow[1].Substring(0, 1).Contains("1"))
                {
                    parentObjectId = tabRow[1].Substring(1);
                }
                else
                {                    
                    parentObjectId = null;
                }

                // The child id is read only from 12-field rows and must start with "01"; both
                // marker characters are removed. A shorter field 2 gives no child id.
                if (tabRow.Length == 12)
                {
                    if (tabRow[2].Length > 1 && tabRow[2].Substring(0, 2).Contains("01"))
                    {
                        childObjectId = tabRow[2].Substring(2);
                    }
                    else
                    {
                        childObjectId = null;
                    }
                }

                client = FederatedRuntimeUtil.GetClientFromFavoriteRow(oneRow);

                if (!tabRow[1].IsSet())
                {
                    throw new Exception("Migration of Favorites failed, System id is empty");
                }

                // For a 12-field row starting "CONN#1P7#01C9#" and ending "#Xuser", this yields
                // connection "CONN", parent "P7", child "C9" and user "user", and a null client
                // unless sap-client appears.
                connectionName = tabRow[0];
                user = GetUserOfFavorite(oneRow);
            }
            catch (Exception e)
            {
                StringBuilder exp = new StringBuilder("Parsing for following favorite failed: " + oneRow);
                exp.AppendLine();
                exp.Append("Exception: " + e);
                Log.Warn(exp);
                parsingOk = false;
            }
        }


        /// <summary>
        /// Returns the last '#' field without its first character; an empty last field makes
        /// Substring throw, which ParseOldFavoriteRow catches and reports as a parsing failure.
        /// </summary>
        private static string GetUserOfFavorite(string row)
        {
            // Find the user of an upgraded favorite
            string[] tabRow = row.Split('#');
            int ct = tabRow.Length;
            string usernamePart = tabRow[ct - 1];
            string userName = usernamePart.Substring(1, usernamePart.Length - 1);
            return userName;
        }

        /// <summary>
        /// Takes exactly the three characters after the first "sap-client=" (11 characters long),
        /// so "...sap-client=800&amp;x" gives "800". A row without the parameter gives null, and
        /// fewer than three following characters make Substring throw.
        /// </summary>
        private static string GetClientFromFavoriteRow(string oneRow)
        {
            string client = null;
            if (oneRow.Contains("sap-client="))
            {
                int startIndex = oneRow.IndexOf("sap-client=");
                client = oneRow.Substring(startIndex+11, 3);
            }
            return client;
        }


        public static void ReplaceHostForWebGuiUrl(ref string url, HttpConnection connection)
        {

            if (url == null)
            {
                return;
            }
            try
            {
                // If the context root is absent, IndexOf returns -1 and Substring throws; the
                // empty catch then leaves url unchanged, as it does for any other exception.
                var index = url.IndexOf(connection.GetSysParamValue(SystemInfoParamT.CONTEXT_ROOT));
                string host = url.Substring(0, index);
                url = url.Replace(host, connection.GetSysParamValue(SystemInfoParamT.HOST).ToLowerInvariant());
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// DetectRemoteNavigation
        /// </summary>
        /// <param name="context"></param>
        public static SubConnection DetectRemoteNavigation(NavigationContext context)
        {
            string navigationTargetBaseUrl;

            if (!IsRemoteNavigationUrl(context, out navigationTargetBaseUrl))
            {
                return null;
            }

            // the actual URL was modified to be an NWBC launchpad URL so we have to grab the original URL
            string url = context.Node.Url;

            // grab URL parameters that are actually stored inside our connection instance
            string sapclient = RuntimeUtil.GetUrlParameterValue(url, "sap-client");
            string sapuser = RuntimeUtil.GetUrlParameterValue(url, "sap-user");
            string saplanguage = RuntimeUtil.GetUrlParameterValue(url, "sap-language");

            // build logoff URL for the detected system ID
            string urlLogoff = navigationTargetBaseUrl + "/nwbc";

            // add URL parameters that are actually stored inside our connection instance
            if (sapclient.IsSet())
            {
                RuntimeUtil.AddOrReplaceUrlParameter(ref urlLogoff, "sap-client", sapclient);
            }
            if (sapuser.IsSet())
            {
                RuntimeUtil.AddOrReplaceUrlParameter(ref urlLogoff, "sap-user", sapuser);
            }
            if (saplanguage.IsSet())
            {
                RuntimeUtil.AddOrReplaceUrlParameter(ref urlLogoff, "sap-language", saplanguage);
            }

            SubConnection subConnection = FederatedRuntime.INSTANCE.FindSubConnectionByUrl(urlLogoff);
            if (subConnection == null)
            {
                // A new HTTPS sub connection is created only when the node's runtime is an
                // HttpRuntime; otherwise the result stays null.
                HttpRuntime httpRuntime = context.Node.Connection.Runtime as HttpRuntime;
                subConnection = httpRuntime != null ? httpRuntime.CreateSubConnection(urlLogoff, sapuser, saplanguage, sapclient, ConnectionType.HTTPS, null) : null;
            }

            // mark connection as logging in, ther will be a proper hook for resulting system info later because we actually need them to close the connection!
            if (subConnection != null)
            {
                subConnection.Status = ConnectionStatus.Default(ConnectionState.LOGGING_IN);
            }
            return subConnection;
        }

        /// <summary>
        /// Decides whether the node's URL points at another system and, if so, outputs its base
        /// URL. Any exception, such as a relative URL that new Uri rejects or a missing active
        /// primary connection, is logged as a warning and gives false.
        /// </summary>
        internal static bool IsRemoteNavigationUrl(NavigationContext context, out string navigationTargetBaseUrl)
        {
            navigationTargetBaseUrl = null;

            try
            {
                Node node = context.Node;

                // no node => no navigation
                if (node == null)
                {
                    return false;
                }

                string url = context.Node.Url;
                if (url == null)
                {
                    return false;
                }

                Uri urlObject = new Uri(url);

                // (a) ADT remote logon service
                if (node.Connection.Type.Equals(ConnectionType.ICFSERVICE) && node.CanvAppType.Equals(CanvasAppType.ABAP_BROWSER) || (context.HasRfcDestination || node.HasRfcDestination))
                {
                    // Because && binds tighter than ||, this branch runs for an ICF service node
                    // of ABAP browser type, or whenever the context or the node has an RFC
                    // destination, and no host comparison is made.
                    if (urlObject.IsFile)
                    {
                        navigationTargetBaseUrl = urlObject.AbsolutePath; // "file:///[ABS_PATH]/file.html" -> "[ABS_PATH]/"
                    }
                    else
                    {
                        navigationTargetBaseUrl = urlObject.Scheme + "://" + urlObject.Host + ":" + urlObject.Port;
                    }

                    return true;
                }
                else
                {
                    // Otherwise the target must be a well-formed http or https URL that GetIeZone
                    // places outside the Internet and Untrusted zones.
                    SecurityUtil.Zone ieZone = SecurityUtil.InternetSecurityManager.GetIeZone(urlObject.AbsoluteUri);

                    // Zone.INTERNET or Zone.UNTRUSTED
                    bool forbiddenSecurityZone = (ieZone == SecurityUtil.Zone.Internet || ieZone == SecurityUtil.Zone.Untrusted) ? true : false;
                    if (urlObject.IsWellFormedOriginalString() /* basic validity check*/ &&
                        !forbiddenSecurityZone &&
                        (urlObject.Scheme.Equals("http") || urlObject.Scheme.Equals("https")))
                    {
                        Uri activeConnectionUrl = new Uri(FederatedRuntime.INSTANCE.ActivePrimaryConnection.Url);
                        string activeConnectionHostName = activeConnectionUrl.Host + ":" + activeConnectionUrl.Port;
                        string targetUrlHostName = urlObject.Host + ":" + urlObject.Port;
                        if (activeConnectionHostName.Equals(targetUrlHostName))
                        {
                            return false;
                        }

                        // A second comparison uses the PROT_HOST_PORT system parameter, so only a
                        // target that differs from both the connection URL and that parameter
                        // yields true.
                        activeConnectionUrl = new Uri(FederatedRuntime.INSTANCE.ActivePrimaryConnection.GetSysParamValue(SystemInfoParamT.PROT_HOST_PORT));
                        activeConnectionHostName = activeConnectionUrl.Host + ":" + activeConnectionUrl.Port;
                        if (!activeConnectionHostName.Equals(targetUrlHostName))
                        {
                            navigationTargetBaseUrl = urlObject.Scheme + "://" + urlObject.Host + ":" + urlObject.Port;
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "FederatedRuntimeUtil: IsRemoteNavigationUrl");
            }
            // Reached for every non-remote case, including a target equal to PROT_HOST_PORT and a
            // URL failing the zone, scheme or well-formedness checks.
            return false;
        }

        /// <summary>
        /// Returns true when the URL contains any of the known portal or BI path fragments;
        /// matching is case-sensitive, so "/IRJ/" does not match "/irj/".
        /// </summary>
        public static bool IsPortalUrl(string url)
        {
            // no empty url allowed => no portal
            if (!url.IsSet())
            {
                return false;
            }

            // (a) standard portal URLs for BI analysis edit
            string[] snippets = { "sap/bw/BEx", "/irj/", "servlet/prt/portal/prtroot/pcd!3aportal_content", "OpenDocument/opendoc/openDocument.js", "/com.sap.ip.bi.web.portal.mimes/" };
            return snippets.Any(url.Contains);
        }
        /// <summary>
        /// Switches the test content simulator on without switching it off again and registers
        /// canned system info and navigation tree responses. It then adds a temporary LOGGING_IN
        /// HttpConnection to HttpRuntime.INSTANCE. HTTPS takes its URL from the parsed system info,
        /// and PORTAL_HTTPS also registers a navigation URL prefix response and uses a fixed portal
        /// URL.
        /// </summary>
        public static async Task<Connection> CreateConnection(string stringSystemInfo, string stringNavTree, string stringResponse = null, ConnectionType type = ConnectionType.HTTPS)
        {
            TestContentSimulator.UseSimulator = true;
            string urlInformationTree = "";

            // prepare the Simulator:
            // ====================================================================            
            if (type.Equals(ConnectionType.HTTPS))
            {
                TestContentSimulator.Instance.SetSimulationResponseAsString("~api/getnavigationtree", stringNavTree, false);
                SystemInfo systemInfo = SystemInfo.Parse(stringSystemInfo, null);
                if (systemInfo != null)
                {
                    urlInformationTree = systemInfo.Configuration.FullBaseUrl;
                }
            }
            else if (type.Equals(ConnectionType.PORTAL_HTTPS))
            {
                TestContentSimulator.Instance.SetSimulationResponseAsString("~api/getnavigationtree", stringNavTree, false);
                TestContentSimulator.Instance.SetSimulationResponseAsString("getnavigationurlprefix", stringResponse, false);
                urlInformationTree = "http://dummy.example:50000/irj/portal";

            }
            // The system info response is registered for every connection type, unlike the
            // navigation tree.
            TestContentSimulator.Instance.SetSimulationResponseAsString("~api/getsysteminfo", stringSystemInfo, false);
            TestContentSimulator.Instance.StoreNavigationContext = true;
            // trigger connection open
            LandscapeService testService = new LandscapeService()
            {
                Name = "temp"
            };
            HttpConnection activeTempConnection = new HttpConnection(HttpRuntime.INSTANCE, ConnectionState.LOGGING_IN, type, testService) { Url = urlInformationTree };
            HttpRuntime.INSTANCE.Connections.Add(activeTempConnection);
            HttpNavigationVirtualRoot rootNode = activeTempConnection.Root;
            await Landscape.Instance.ResetInstance();


            return activeTempConnection;

        }

        /// <summary>
        /// HTTP connections delegate to HttpRuntimeUtil. SAP GUI connections give the system id,
        /// the name's hash code and "_GUI_", such as "ABC_-1234_GUI_" for a negative hash. No
        /// connection gives a fixed placeholder text, and an exception is logged and returns an
        /// empty string.
        /// </summary>
        public static string GetSettingsScope()
        {
            string result = "";
            try
            {
                Connection activeLeadConnection = FederatedRuntime.INSTANCE.ActivePrimaryConnection;


                if (activeLeadConnection != null && activeLeadConnection is HttpConnection)
                {
                    return HttpRuntimeUtil.GetSettingsScope();

                }
                else if (activeLeadConnection != null && activeLeadConnection is SapGuiConnection)
                {
                    SapGuiConnection sapGuiConnection = activeLeadConnection as SapGuiConnection;
                    int connectionHash = sapGuiConnection.Name.GetHashCode();
                    string guiHashName = connectionHash.ToString();
                    result = sapGuiConnection.SystemId + "_" + guiHashName + "_GUI_";
                }
                else
                {
                    result = "no activeLeadConnection :(";
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Getting scope for settings failed");
            }
            return result;

        }


        /// <summary>
        /// Parses the URL as a SAP GUI URL and returns its system id; a URL that SapguiUrl rejects
        /// is logged at verbose level and gives null.
        /// </summary>
        public static string GetSystemIdFromUrl(string currentUrl)
        {

            try
            {
                SapguiUrl sapGuiUrl = new SapguiUrl(currentUrl);
                string systemId = sapGuiUrl.SystemId;
                return systemId;
            }
            catch (Exception e)
            {
                Log.Verbose("Not possible to get system if from URL: " + currentUrl, e.Message);
            }
            return null;
        }

        /// <summary>
        /// The marker is the connection's CONTEXT_ROOT when the connection exists and that value is
        /// set, else the standard WebGUI path, and the URL is checked for containing it. A null url
        /// or any other exception gives false after a verbose log.
        /// </summary>
        public static bool IsItSapGuiUrl(Connection connection, string url)
        {
            try
            {
                string its_marker = (connection != null && connection.GetSysParamValue(SystemInfoParamT.CONTEXT_ROOT).IsSet()) ? connection.GetSysParamValue(SystemInfoParamT.CONTEXT_ROOT) : "/sap/bc/gui/sap/its/webgui";
                bool isItSapGuiUrl = url.Contains(its_marker);
                return isItSapGuiUrl;
            }
            catch (Exception e)
            {
                Log.Verbose("Not possible to check whether it is web gui URL" + e.Message);
            }
            return false;
        }
      
    }
}
