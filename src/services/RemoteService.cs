/*
 * Decides whether a navigation node targets a backend other than the active one and, if so, finds
 * or creates an ABAP secondary connection for it. It also resolves an RFC destination system alias
 * through an HTTP request to the backend and parses the XML reply. DetectRemoteNavigation first
 * calls IsRemoteNavigationUrl, reuses the base URL that call produces, and tries lookups by system
 * ID and client, then by URL, before creating a connection. GetRfcDestinationDetails caches parsed
 * replies in a per-instance dictionary, reading and writing it under a lock on that dictionary.
 * Its parsers share one forward-only reader that the nested SYSTEM_DATA and RFC_DEST loops advance
 * in turn.
 */
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.node;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.model.security;

namespace com.sap.nw.nwbc.runtime.implementation.services
{
    public class RemoteService : IRemoteService
    {
        /// <summary>
        /// Element names in the ResolveSystemAlias reply; the nested parsers return when they reach
        /// the end tag with these names.
        /// </summary>
        private const string SYSTEM_DATA = "SYSTEM_DATA";
        private const string RFC_DEST = "RFC_DEST";
        /// <summary>
        /// Log text shared by all three XML parsers' exception handlers.
        /// </summary>
        private const string XML_PARSING_ERROR = "NwbcRuntime: Failed to parse ResolveSystemAlias XML";

        /// <summary>
        /// Dereferenced without a null check in DetectRemoteNavigation; in IsRemoteNavigationUrl
        /// the resulting exception would be caught and give false.
        /// </summary>
        [Inject]
        internal IConnectionService ConnectionService { get; set; }
        /// <summary>
        /// Returns null when the node is not a remote navigation. Otherwise it returns the found or
        /// created secondary connection. That is also null when there is no primary connection or
        /// when the returned connection is not an AbapSecondaryConnection, because of the as casts.
        /// </summary>
        public Connection DetectRemoteNavigation(Node node, Task finishBeforeTryToGetSystemInfo = null)
        {
            using (var f = new Footprint())
            {
                string navigationTargetBaseUrl;
                if (!IsRemoteNavigationUrl(node, out navigationTargetBaseUrl))
                {
                    return null; //no remote navigation
                }
                var navUrl = node.Url;
                var client = BaseUrlUtil.GetUrlParameterValue(navUrl, "sap-client");
                var user = BaseUrlUtil.GetUrlParameterValue(navUrl, "sap-user");
                var language = BaseUrlUtil.GetUrlParameterValue(navUrl, "sap-language");
                var navTarget = "";
                // The URL is parsed as a SapguiUrl only when every bit of the SAP GUI
                // backend-integration mask is set. Otherwise navTarget stays empty and the
                // system-ID lookup below is skipped.
                if ((node.CanvAppType & CanvasAppType.MASK_SAPGUI_BACKEND_INTEGRATION) == CanvasAppType.MASK_SAPGUI_BACKEND_INTEGRATION)
                {
                    var url = new SapguiUrl(navUrl);
                    navTarget = url.SystemId;
                }
                var possibleUrl = navigationTargetBaseUrl + "/nwbc";

                if (client.IsSet()) BaseUrlUtil.AddOrReplaceUrlParameter(ref possibleUrl, "sap-client", client);
                if (user.IsSet()) BaseUrlUtil.AddOrReplaceUrlParameter(ref possibleUrl, "sap-user", user);
                if (language.IsSet()) BaseUrlUtil.AddOrReplaceUrlParameter(ref possibleUrl, "sap-language", language);
                AbapSecondaryConnection secondaryConnection = null;
                //First we try find an existing secondary connection based on system id and client
                //If none found we try based on the url...
                if (navTarget!=null && navTarget.IsSet() && client.IsSet())
                {
                    secondaryConnection = ConnectionService.PrimaryConnection?.FindSecondaryConnection(navTarget, client) as AbapSecondaryConnection;
                }
                // This fallback also runs when the system-ID lookup found a connection that is not
                // an AbapSecondaryConnection, since the cast then yielded null.
                if (secondaryConnection == null) secondaryConnection = ConnectionService.PrimaryConnection?.FindSecondaryConnectionByUrl(possibleUrl) as AbapSecondaryConnection;
                
                if (secondaryConnection == null)
                {
                    // The optional task is only passed on to connection creation; it is not
                    // awaited here.
                    secondaryConnection = ConnectionService.PrimaryConnection?.CreateSecondaryConnection(possibleUrl, user, language, client, ConnectionType.ABAP, navTarget, node.CanvAppType, finishBeforeTryToGetSystemInfo) as AbapSecondaryConnection;
                }
                else Log.Verbose("Found existing secondary connection for remote navigation target. Possible Url = " + possibleUrl + "; System ID = " + navTarget + "; Client = " + client);
                f.SetResult(secondaryConnection);
                return secondaryConnection;
            }
        }

        /// <summary>
        /// Returns null without any request when the backend does not report RES_SYS_ALIAS_AS_URL
        /// or the alias name is empty. That parameter's value is used as the URL suffix for the
        /// alias request.
        /// </summary>
        public async Task<RfcDestinationDetails> GetRfcDestinationDetails(Connection connection, string rfcDestinationSystemName)
        {
            var isSupportResolveSystemAlias = connection.Backend.GetSysParamValue(SystemInfoParamT.RES_SYS_ALIAS_AS_URL);
            if (!isSupportResolveSystemAlias.IsSet()) return null;
            if (!rfcDestinationSystemName.IsSet()) return null;
            // The key combines alias and logon client, so the same alias under client 100 and
            // client 200 is cached separately, e.g. "ABC~100".
            string key = rfcDestinationSystemName + "~" + connection.Backend.GetSysParamValue(SystemInfoParamT.CLIENT);
            RfcDestinationDetails cached;
            // The cache is read under the lock it is written under.
            lock (RfcDestinationDetails)
            {
                RfcDestinationDetails.TryGetValue(key, out cached);
            }
            // A cache hit returns the same object to every caller; the cached instance is shared,
            // not a copy.
            if (cached != null)
            {
                return cached;
            }
            else
            {
                // The backend-reported URL takes precedence over the connection URL. The alias is
                // then added as the system_alias parameter.
                var url = (connection.Backend.GetSysParamValue(SystemInfoParamT.URL) ?? connection.Url) + isSupportResolveSystemAlias;
                UrlTools.AppendToUrl("system_alias=", rfcDestinationSystemName, ref url);

                Log.Debug(" Resolving SystemAlias by SERVER: url=[\t" + url + "\t]");
                // The request runs outside the lock, so concurrent calls for one key may each send
                // a request. The ContainsKey check below keeps the first stored result.
                var response = await WebUtil.SendHttpRequestAsync(url, connection);
                //Parse
                string xml;
                bool success;
                // Status and body are copied to locals before the response is disposed.
                using (response)
                {
		            success = response.IsSuccessful;
                    xml = response.ContentString;
                }

                Log.Debug(" The ResolveSystemAlias information is loaded from SERVER with state=" + success);
                Log.Debug(" ResolveSystemAlias Response:");
                Log.Debug(xml);
                Log.Debug(" Parse response ResolveSystemAlias XML ");
                // A failed request or an empty body returns null without caching, so the next call
                // for this key sends the request again.
                if (success && xml.IsSet())
                {
                    var result = ParseRfcDestination(xml, connection);
                    if (result != null)
                    {
                        // While the content simulator is active, results are returned but never
                        // cached, so every call resolves again.
                        if (!TestContentSimulator.UseSimulator)
                        {
                            lock (RfcDestinationDetails)
                            {
                                if (!RfcDestinationDetails.ContainsKey(key))
                                {
                                    RfcDestinationDetails.Add(key, result);
                                }
                            }
                        }
                        return result;
                    }
                }
                return null;
            }
        }

        public bool IsRemoteNavigationUrl(Node node)
        {
            string navigationTargetBaseUrl;
            return IsRemoteNavigationUrl(node, out navigationTargetBaseUrl);
        }

        /// <summary>
        /// Checks run in order and the first decisive one wins. The order is: null or TEXT node,
        /// missing or non-absolute URL, a security zone beyond TrustedSites, the configured portal
        /// or hybrid home page URL or a non-http(s) scheme, a Fiori background node or RFC
        /// destination, a differing SAP GUI system ID, same authority as the active connection, and
        /// finally a target that differs from the backend's TARGET_SYSTEM_URL. Any exception is
        /// logged and yields false.
        /// </summary>
        public bool IsRemoteNavigationUrl(Node node, out string navigationTargetBaseUrl)
        {
            navigationTargetBaseUrl = null;
            try
            {
                if (node == null || node.CanvAppType == CanvasAppType.TEXT) return false;
                string url = node.Url;
                if (url == null) return false;
                Log.Verbose("Checking if target URL is a remote navigation => " + url);
                Uri targetUri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out targetUri))
                {
                    Log.Verbose("The given URL is not well-formed, therefore remote check failed => " + url);
                    return false;
                }
                //Check if the target URL is inside the Internet Zone
                SecurityUtil.Zone zone = SecurityUtil.InternetSecurityManager.GetIeZone(targetUri.AbsoluteUri);
                // Zones are compared by numeric value, so any zone numbered above TrustedSites,
                // such as Internet or Restricted, rejects the URL.
                if ((uint)zone > (uint)SecurityUtil.Zone.TrustedSites)
                {
                    Log.Verbose(string.Format("The given URL is not in any trusted zone {0}, therefore remote check failed", zone));
                    return false;
                }
                string sapPortalUrl = ConfigManager.Instance.ReadValue<string>(ConfigEntry.NwbcFelogonUrl);
                string hybridHomePageUrl = ConfigManager.Instance.ReadValue<string>(ConfigEntry.NwbcHybridHomePageUrl);
                if (url.Equals(hybridHomePageUrl) || url.Equals(sapPortalUrl) || (!targetUri.Scheme.Equals("http") && !targetUri.Scheme.Equals("https")))
                {
                    return false;
                }
                if (targetUri.IsFile)
                {
                    navigationTargetBaseUrl = targetUri.AbsolutePath;
                }
                else
                {
                    navigationTargetBaseUrl = targetUri.Scheme + "://" + targetUri.Host + ":" + targetUri.Port;
                }

                // In the following check, && binds tighter than ||. A node with an RFC destination
                // therefore counts as remote under any connection type, while BACKGROUND_FIORI
                // nodes count only under a Fiori connection.
                var activeConnection = ConnectionService.ActiveConnection;

                //Fiori Launchpad is always treated as remote
                if (activeConnection is com.sap.nw.nwbc.fioriruntime.core.FioriConnection && node.CanvAppType.Equals(CanvasAppType.BACKGROUND_FIORI) || node.HasRfcDestination)
                {
                    return true;
                }

                // A SAP GUI URL with a system ID is decided by that ID alone. Without one, the
                // check falls through to the authority comparison.
                if (UrlTools.IsSapGuiUrl(activeConnection, url))
                {
                    SapguiUrl navigationURL = new SapguiUrl(url);
                    if (navigationURL.SystemId.IsSet())
                    {
                        //return true if the target systemID differs from active backendID, i.e. from the primary connection
                        return !navigationURL.SystemId.Equals(activeConnection.SystemId);
                    }
                }

                //Now we handle the Hybrid Scenario
                Uri mainBaseUri = new Uri(activeConnection.Url);
                String mainConnectionAuthority = mainBaseUri.Authority.ToLower();
                String targetAuthority = targetUri.Authority.ToLower();

                if (mainConnectionAuthority.Equals(targetAuthority))
                {
                    return false; //target and main connection are on same backend no remote navigation
                }

                // When this parameter is missing or not a well-formed absolute URL, a target on a
                // different authority still yields false. The target counts as remote only when it
                // differs from both the main URL and this one.
                string subConnectionUrl = activeConnection.Backend.GetSysParamValue(SystemInfoParamT.TARGET_SYSTEM_URL);
                if (Uri.IsWellFormedUriString(subConnectionUrl, UriKind.Absolute))
                {
                    Uri subBaseUri = new Uri(subConnectionUrl);
                    String subConnectionAuthority = subBaseUri.Authority.ToLower();
                    if (!subConnectionAuthority.Equals(targetAuthority))
                    {
                        navigationTargetBaseUrl = targetUri.Scheme + "://" + targetUri.Host + ":" + targetUri.Port;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // After an exception the out value may already hold the base URL even though false
                // is returned.
                Log.Warn(e, "FederatedRuntimeUtil: IsRemoteNavigationUrl");
            }
            return false;
        }
        /// <summary>
        /// Returns an object, possibly with no fields set. Malformed XML is logged and gives null,
        /// so nothing of it is cached.
        /// </summary>
        private RfcDestinationDetails ParseRfcDestination(string xml, Connection connection)
        {
            Log.Debug("Parsing of ResolveSystemAlias response is started ...");
            // Created before parsing, so a well-formed reply with no SYSTEM_DATA element yields an
            // empty object, which the caller then caches.
            var result = new RfcDestinationDetails();
            try { 
                using (var reader = new XmlTextReader(new System.IO.StringReader(xml)))
                {
                    // DTDs are ignored, so DOCTYPE declarations in the reply are neither processed
                    // nor rejected.
                    reader.DtdProcessing = DtdProcessing.Ignore;

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                string name = reader.Name;
                                // The nested parser advances this same reader to the SYSTEM_DATA
                                // end tag. Several SYSTEM_DATA elements write into one object, and
                                // later values overwrite earlier ones.
                                if (SYSTEM_DATA.Equals(name))
                                {
                                    ParseSystemDataAttributes(reader, ref result);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, XML_PARSING_ERROR);
                return null;
            }
            return result;
        }
        /// <summary>
        /// Entries are keyed "alias~client", guarded by locking the dictionary itself, and never
        /// removed here.
        /// </summary>
        private Dictionary<string, RfcDestinationDetails> RfcDestinationDetails = new Dictionary<string, RfcDestinationDetails>();
        
        /// <summary>
        /// Tracks the most recent element name and assigns each text node to the matching field. It
        /// returns on the RFC_DEST end tag, which leaves the reader positioned for the SYSTEM_DATA
        /// loop to continue.
        /// </summary>
        private void ParseRfcDestAttributes(XmlTextReader reader, ref RfcDestinationDetails result)
        {
            string activeParameter = null;
            try
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            activeParameter = reader.Name;
                            break;
                        case XmlNodeType.Text:
                            switch (activeParameter)
                            {
                                case "NAME":
                                    result.RfcDestination = reader.Value;
                                    break;
                                case "USER":
                                    result.User = reader.Value;
                                    break;
                                case "DESCRIPTION":
                                    result.RfcDescription = reader.Value;
                                    break;
                                case "SERVER_NAME":
                                    result.ServerName = reader.Value;
                                    break;
                                case "SYSTEM_ID":
                                    result.SystemId = reader.Value;
                                    break;
                                case "LOAD_BALANCING":
                                    // Only the exact text "X" sets a flag; any other value,
                                    // including lowercase "x", gives false.
                                    result.LoadBalancing = "X".Equals(reader.Value);
                                    break;
                                case "LOAD_BALANCING_GROUP":
                                    result.LoadBalancingGroup = reader.Value;
                                    break;
                                case "SNC":
                                    result.IsSnc = "X".Equals(reader.Value);
                                    break;
                                case "UNICODE":
                                    // An empty value gives 0. A non-numeric value makes
                                    // Convert.ToInt32 throw FormatException, which none of the
                                    // XmlException handlers catch.
                                    result.Unicode = reader.Value.IsSet() ? Convert.ToInt32(reader.Value) : 0;
                                    break;
                                case "KEEP_ALIVE_TIMEOUT":
                                    result.KeepAliveTimeout = reader.Value;
                                    break;
                                case "SNC_QOP":
                                    result.SncQop = reader.Value;
                                    break;
                                case "PNAME_APPL":
                                    result.PnameAppl = reader.Value;
                                    break;
                                case "PNAME_MSG":
                                    result.PnameMsg = reader.Value;
                                    break;
                                case "QRFC_VERS":
                                    result.QrfcVers = reader.Value.IsSet() ? Convert.ToInt32(reader.Value) : 0;
                                    break;
                                case "CONVERT":
                                    result.Convert = reader.Value;
                                    break;
                                case "SAME_USER":
                                    result.SameUser = "X".Equals(reader.Value);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            activeParameter = reader.Name;
                            if (activeParameter == RFC_DEST)
                            {
                                return;
                            }
                            else
                            {
                                break;
                            }
                        default:
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, XML_PARSING_ERROR);
            }
        }
        /// <summary>
        /// Collects LANGUAGE and CLIENT text directly under SYSTEM_DATA and hands each RFC_DEST
        /// element to ParseRfcDestAttributes. It returns on the SYSTEM_DATA end tag.
        /// </summary>
        private void ParseSystemDataAttributes(XmlTextReader reader, ref RfcDestinationDetails result)
        {
            string activeParameter = null;
            try
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            activeParameter = reader.Name;
                            if (RFC_DEST.Equals(activeParameter))
                            {
                                ParseRfcDestAttributes(reader, ref result);
                            }
                            break;
                        case XmlNodeType.Text:
                            switch (activeParameter)
                            {
                                case "LANGUAGE":
                                    result.Language = reader.Value;
                                    break;
                                case "CLIENT":
                                    result.Client = reader.Value;
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            // The closing tag's name becomes the active parameter, so text after
                            // e.g. </CLIENT> would also be stored as the client.
                            activeParameter = reader.Name;
                            if (activeParameter == SYSTEM_DATA)
                            {
                                return;
                            }
                            else
                            {
                                break;
                            }
                        default:
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, XML_PARSING_ERROR);
            }
        }
    }
}
