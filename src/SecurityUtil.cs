/*
 * Decides whether a URL may be loaded for a connection. It either matches the URL against that
 * connection's whitelist patterns or asks the Windows Internet security zone manager which zone
 * the URL belongs to. Whitelist strings are parsed into FuzzyParsedUrl patterns, which allow a
 * leading host wildcard, a whole-port wildcard and a trailing path wildcard. They are built once
 * per connection and kept in a static cache guarded by a lock on that cache. A candidate URL is
 * parsed into a ParsedUrl and tested against each pattern until one returns Matching.
 * ClearWhiteList drops the cache, so the next lookup rebuilds it from the connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.util.win32;
using com.sap.nw.nwbc.translation.api;
using System.Web.Script.Serialization;

namespace com.sap.nw.nwbc.runtime.implementation
{
    public static class SecurityUtil
    {
        /// <summary>
        /// Empty type used only as the type argument that tags this class's Footprint and Log trace
        /// calls.
        /// </summary>
        private class Security : Ambit
        {

        }

        /// <summary>
        /// Cast target for the zone number returned by MapUrlToZone. Members map by position, so 0
        /// is LocalMachine, 1 Intranet, 2 Trusted, 3 Internet and 4 Untrusted.
        /// </summary>
        public enum Zone : uint
        {
            LocalMachine,
            Intranet,
            Trusted,
            Internet,
            Untrusted
        }

        public class InternetSecurityManager
        {
            /// <summary>
            /// Single manager shared by every caller, created on the first read of Instance and
            /// reused afterwards.
            /// </summary>
            private static IInternetSecurityManager __internetSecurityManager;
            private static IInternetSecurityManager Instance
            {
                get
                {
                    if (InternetSecurityManager.__internetSecurityManager == null)
                    {
                        // create the zone manager (the stand-in of stubs/zone, as COM is not there)
                        var type = typeof(InternetZoneManager);
                        object ism = Activator.CreateInstance(type);
                        InternetSecurityManager.__internetSecurityManager = (IInternetSecurityManager)ism;
                    }
                    return InternetSecurityManager.__internetSecurityManager;
                }
            }

            public static Zone GetIeZone(string url)
            {
                using (var Fp = new Footprint<Security>(null, "url=", url))
                {
                    uint result;
                    // Flags of 0 request the default mapping, and the zone comes back through the
                    // out parameter as a number.
                    InternetSecurityManager.Instance.MapUrlToZone(url, out result, 0);
                    var resultZone = (Zone)result;
                    Fp.SetResult(resultZone);
                    return resultZone;
                }
            }
        }

        /// <summary>
        /// Per-thread flag that is true only while GetWhitelist builds a list. If building
        /// re-enters GetWhitelist on the same thread for a connection not yet cached, the inner
        /// call returns an allow-all list instead of recursing. The lock in GetWhitelist does not
        /// stop this, because a thread can re-enter a lock it already holds.
        /// </summary>
        [ThreadStatic] // as we might be in other threads, we cannot use the automatic property stack of Footprint/Scope ....
        private static bool __stackOverFlowPrevention = false;

        /// <summary>
        /// Cache of built whitelists, one per connection, filled by GetWhitelist and emptied by
        /// ClearWhiteList. It is also the lock object for EMPTY_WHITE_LISTS. The lists handed to
        /// callers are the cached instances themselves.
        /// </summary>
        private static readonly Dictionary<Connection, List<FuzzyParsedUrl>> WHITE_LISTS = new Dictionary<Connection, List<FuzzyParsedUrl>>();

        /// <summary>
        /// The connections whose whitelist was built without entries.
        /// </summary>
        private static readonly HashSet<Connection> EMPTY_WHITE_LISTS = new HashSet<Connection>();

        /// <summary>
        /// Reads the ALLOW_AUTOMATION setting, which defaults to false. When the setting is false,
        /// the property returns true without asking. When it is true, the user sees a warning with
        /// reject, allow and always-allow buttons, and only reject yields false. Always-allow also
        /// writes the ALLOW_AUTOMATION setting through SetSinglePropertyValue.
        /// </summary>
        public static bool IsAutomationAllowed
        {
            get
            {
                var automationAllowed = (bool)NwbcConfig.INSTANCE.GetSinglePropertyValue(com.sap.nw.nwbc.config.CfgEnums.ALLOW_AUTOMATION, false);
                if (automationAllowed)
                {
                    string title = Translation.Get(NwbcTextID.SH_SECURITY_WARNING);
                    string message = Translation.Get(NwbcTextID.SH_SCRIPT_SECURITY_WARNING);

                    string reject = Translation.Get(NwbcTextID.SH_BUTTON_REJECT);
                    string allow = Translation.Get(NwbcTextID.SH_BUTTON_ALLOW);
                    string allowAlways = Translation.Get(NwbcTextID.SH_BUTTON_ALWAYSALLOW);

                    var result = FederatedRuntime.INSTANCE.UiCallback.ShowWarning(title
                        , message, reject, new[] { reject, allow, allowAlways });
                    if (result == reject)
                        return false;
                    if (result == allowAlways)
                        NwbcConfig.INSTANCE.SetSinglePropertyValue(com.sap.nw.nwbc.config.CfgEnums.ALLOW_AUTOMATION, false, true);
                }
                return true;
            }
        }

        /// <summary>
        /// Read in GetWhitelist: when it is set, an invalid whitelist entry only sets the
        /// warningBoxShown flag instead of opening a message box and logging an error.
        /// </summary>
        public static Boolean UnitTestMode // suppresses the warning popup during unit test execution
        { get; set; }

        public static bool IsUrlOkUsingNwbcWhitelist(string url, Connection conn)
        {
            using (var Fp = new Footprint<Security>(null, "connectionName=", conn.Name, " url=", url))
            {
                if (!url.IsSet() || url.ToLowerInvariant() == "about:blank")
                {
                    Fp.SetResult("OK, harmless url");
                    return true;
                }

                // The lowercased URL is what reaches the whitelist, and GetWhitelist lowercases
                // the entries too, so matching ignores case on both sides.
                url = url.ToLowerInvariant();
                if (url.StartsWith("res://nwbc.exe"))
                {
                    Fp.SetResult("OK, harmless url");
                    return true;
                }

                if (url.StartsWith("chrome"))
                {
                    Fp.SetResult("OK, harmless url");
                    return true;
                }

                if (URLTools.IsJavascriptWndClosingUrl(url))
                {
                    Fp.SetResult("OK, harmless url");
                    return true;
                }

                if (conn is UnifiedConnection)
                {
                    bool result = false;
                    // The first covering connection wins and is named in the trace result. Unified
                    // connections in the active list are skipped, and with no active connections
                    // the loop does nothing and the URL is rejected.
                    foreach (var c in FederatedRuntime.INSTANCE.ActiveConnections)
                    {
                        if (!(c is UnifiedConnection))
                            result |= IsUrlOkInternal(c, url);
                        if (result)
                        {
                            Fp.SetResult("OK, harmless url (allowed by: " + c.Name + ")");
                            return true;
                        }
                    }

                    Fp.SetResult("RISKY (no active connection permits it)");
                    return false;
                }
                else
                {
                    if (IsUrlOkInternal(conn, url))
                        return true;

                    Fp.SetResult("RISKY");
                    return false;
                }
            }
        }

        /// <summary>
        /// Outcome of FuzzyParsedUrl.Matches, naming the first check that failed; IsUrlOkInternal
        /// accepts only Matching. FuzzyPortMismatch is returned for any port difference against a
        /// non-wildcard pattern port.
        /// </summary>
        internal enum UrlComparison
        {
            Matching,
            ProtocolMismatch,
            FuzzyHostMismatch,
            HostMismatch,
            FuzzyPortMismatch,
            PathMismatch,
            FuzzyPathMismatch
        }

        /// <summary>
        /// Splits a URL or whitelist string into Protocol, Host, Port and AbsolutePath, which are
        /// compared later as plain strings. System.Uri is tried first, and strings it rejects, such
        /// as patterns with a * protocol, go through a manual parse.
        /// </summary>
        internal class ParsedUrl
        {
            internal readonly string Protocol, Host, Port, AbsolutePath;

            public ParsedUrl(String url)
            {
                if (url == null) throw new ArgumentNullException("url");

                // A bare "*" is widened to a pattern covering every protocol, host, port and path.
                if (url.Trim() == "*") url = "*://*:*/*";
                try
                {
                    try
                    {
                        Uri uri = new Uri(url);
                        Protocol = uri.Scheme;
                        Host = uri.Host;
                        // Uri reports -1 for schemes without a known default port, which becomes
                        // an empty Port. For http and https without a written port, Uri supplies
                        // the default numbers.
                        Port = uri.Port < 0 ? "" : uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        // For mailto, the address part before the @ is kept as the path and the
                        // domain stays in Host; ToString puts the two back together.
                        if (Protocol == "mailto")
                            AbsolutePath = uri.UserInfo;
                        else
                            AbsolutePath = uri.AbsolutePath;
                    }
                    catch (Exception e)
                    {
                        DebugUtil.IgnoreException(e, "Could not parse url: " + url);
                        int colonAsIndex = url.IndexOf("://", StringComparison.InvariantCulture);
                        // Covers strings with no "://" at all, or with "://" at index 0. The
                        // protocol ends at the first colon. An empty protocol is rejected, and so
                        // are http, https, ftp or file written without "://". Host and port become
                        // "*", and the lowercased remainder after the colon is the path. The
                        // return below still runs the finally block.
                        if (colonAsIndex <= 0)
                        {
                            int colonIndex = url.IndexOf(":", StringComparison.InvariantCulture);
                            if (colonIndex <= 0)
                                throw new ArgumentException("Invalid URL. Protocol missing: " + url);
                            Protocol = url.Substring(0, colonIndex).ToLowerInvariant();
                            if (IsColonSlashSlashProtocol(Protocol))
                                throw new ArgumentException("Invalid URL. Invalid protocol end marker: " + url);
                            Host = "*";
                            Port = "*";
                            AbsolutePath = url.Substring(colonIndex + 1).ToLowerInvariant();
                            return;
                        }
                        string protocol = url.Substring(0, colonAsIndex).ToLowerInvariant();
                        Protocol = protocol;
                        string rest = url.Substring(colonAsIndex + "://".Length);
                        if (IsHostProtocol(protocol) || protocol == "*")
                        {
                            int slashIndex = rest.IndexOf('/');
                            string hostAndPort, path;
                            // When the slash is missing or at index 0, the whole rest is host and
                            // port, and the path is "/".
                            if (slashIndex <= 0)
                            {
                                hostAndPort = rest; path = "/";
                            }
                            else
                            {
                                hostAndPort = rest.Substring(0, slashIndex); path = rest.Substring(slashIndex);
                            }
                            int colonIndex = hostAndPort.IndexOf(':');
                            string host, port;
                            if (colonIndex >= 0)
                            {
                                host = hostAndPort.Substring(0, colonIndex); port = hostAndPort.Substring(colonIndex + 1);
                                // "host:" with nothing after the colon is rejected rather than
                                // read as a default port.
                                if (port.Length == 0)
                                    throw new ArgumentException("Invalid URL. Port separator without port: " + url);
                            }
                            else
                            {
                                host = hostAndPort;
                                // Without an explicit port, http and https get 80 and 443, so they
                                // compare equal to URLs that Uri parsed with default ports. A *
                                // protocol gets a * port, and other protocols get an empty port.
                                switch (protocol)
                                {
                                    case "http":
                                        port = "80";
                                        break;
                                    case "https":
                                        port = "443";
                                        break;
                                    case "*":
                                        port = "*";
                                        break;
                                    default:
                                        port = "";
                                        break;
                                }
                            }
                            int indexOfStartMarker = path.IndexOf('?');
                            if (indexOfStartMarker >= 0)
                            { // ignore request params for now
                                path = path.Substring(0, indexOfStartMarker);
                            }
                            // The query is dropped and one trailing slash is trimmed, so "/a/?x=1"
                            // becomes "/a"; an empty result becomes "/".
                            if (path.EndsWith("/")) path = path.Substring(0, path.Length - 1);
                            if (path == "") path = "/";
                            Host = host;
                            Port = port;
                            AbsolutePath = path;
                        }
                        else
                        {
                            // ignore rest for now ... we do not need that for our whitelist-purposes 
                            Host = "*";
                            Port = "*";
                            // Non-host protocols written with "://" keep everything after it,
                            // unchanged, as the path, with wildcard host and port.
                            AbsolutePath = rest;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit, including the early return, and turns backslashes into
                    // forward slashes. It is skipped when an exception left the path unset.
                    if (AbsolutePath != null)
                    {
                        AbsolutePath = AbsolutePath.Replace("\\", "/");
                    }
                }
            }

            /// <summary>
            /// file counts here as a "://" protocol but not as a host protocol, so it is never
            /// split into host and port.
            /// </summary>
            internal static bool IsColonSlashSlashProtocol(string p)
            {
                return p == "http" || p == "https" || p == "ftp" || p == "file";
            }
            internal static bool IsHostProtocol(string p)
            {
                return p == "http" || p == "https" || p == "ftp";
            }

            /// <summary>
            /// Rebuilds a readable URL, which appears in trace results; for mailto, Host is
            /// re-attached after "@".
            /// </summary>
            public override string ToString()
            {
                if (IsColonSlashSlashProtocol(Protocol) || Protocol == "*")
                {
                    return Protocol + "://" + Host + (Port.IsSet() ? ":" + Port : "") + AbsolutePath;
                }
                else if (Protocol == "mailto")
                {
                    return Protocol + ":" + AbsolutePath + (Host.IsSet() ? "@" + Host : "");
                }
                else
                {
                    return Protocol + ":" + AbsolutePath;
                }
            }
        }

        /// <summary>
        /// A whitelist entry. The constructor rejects wildcards outside the allowed places: the
        /// host may only start with *, the port may only be * by itself, and the path may only end
        /// with *. Each allowed wildcard sets the fuzzy flag that Matches reads.
        /// </summary>
        internal class FuzzyParsedUrl : ParsedUrl
        {
            private readonly bool _isFuzzyHost, _isFuzzyPort, _isFuzzyPath;

            public FuzzyParsedUrl(string url)
                : base(url)
            {
                // LastIndexOf finds the final asterisk, so "*.d" passes, while "a*" or "**d" fails
                // because its last asterisk is not at index 0.
                int firstAsterisk = Host.LastIndexOf("*", StringComparison.InvariantCulture);
                if (firstAsterisk >= 0)
                {
                    if (firstAsterisk != 0)
                        throw new ArgumentException("Invalid whitelist entry. Host wildcard not at beginning: " + url);
                    _isFuzzyHost = true;
                }
                int portAsterisk = Port.IndexOf("*", StringComparison.InvariantCulture);
                if (portAsterisk >= 0)
                {
                    if (Port.Length > 1)
                        throw new ArgumentException("Invalid whitelist entry. If port contains wildcard, it must be exclusive: " + url);
                    _isFuzzyPort = true;
                }
                string fp = AbsolutePath;
                if (fp == "/")
                    fp = "/*";
                firstAsterisk = fp.IndexOf("*", StringComparison.InvariantCulture);
                if (firstAsterisk >= 0)
                {
                    if (firstAsterisk != fp.Length - 1)
                        throw new ArgumentException("Invalid whitelist entry. Path wildcard not at end: " + url);
                    _isFuzzyPath = true;
                }
            }

            /// <summary>
            /// Checks the protocol, then host and port for http, https, ftp, * and mailto patterns,
            /// then the path, and returns at the first failed check.
            /// </summary>
            public UrlComparison Matches(ParsedUrl parsedUrl)
            {
                string actualPort = parsedUrl.Port;
                if (Protocol != "*" && Protocol != parsedUrl.Protocol)
                {
                    // An http pattern also admits the https form of the same URL. The port is then
                    // taken from the pattern itself, so the port check passes whatever port the
                    // https URL uses.
                    if (Protocol == "http" && parsedUrl.Protocol == "https") // accept https instead of http
                        actualPort = Port;
                    else
                        return UrlComparison.ProtocolMismatch;
                }
                string actualPath = parsedUrl.AbsolutePath;
                bool isMail = Protocol == "mailto";
                if (ParsedUrl.IsHostProtocol(Protocol) || Protocol == "*" || isMail)
                {
                    if (_isFuzzyHost) // check whether the requested host ends with the configured host suffix
                    {                      
                        string hostSubstring = Host;
                        // "*.d" matches d itself and any host ending in ".d", but not "xd". "*d"
                        // is a plain suffix test. "*" alone leaves an empty suffix that every host
                        // ends with.
                        bool dotBoundary = hostSubstring.StartsWith("*.");
                        hostSubstring = hostSubstring.Substring(dotBoundary ? 2 : 1);
                        bool hostMatches = dotBoundary
                            ? parsedUrl.Host == hostSubstring || parsedUrl.Host.EndsWith("." + hostSubstring)
                            : parsedUrl.Host.EndsWith(hostSubstring);
                        if (!hostMatches)
                            return UrlComparison.FuzzyHostMismatch;
                    }
                    else
                    {
                        if (Host != parsedUrl.Host)
                            return UrlComparison.HostMismatch;
                    }
                    // mailto patterns and * ports skip the port check; an empty pattern port
                    // matches only an empty URL port.
                    if (!_isFuzzyPort && !isMail && Port != actualPort)
                        return UrlComparison.FuzzyPortMismatch;
                }

                // now we only have to compare the paths ...
                string wildcardAffectedWhitelistPath = AbsolutePath;
                if (_isFuzzyPath)
                {
                    string wlPath = wildcardAffectedWhitelistPath.Substring(0, wildcardAffectedWhitelistPath.Length - 1);
                    bool wlFuzzyTemp = wlPath.EndsWith("/");
                    bool contentFuzzyLengthRule = (actualPath.Length == wildcardAffectedWhitelistPath.Length - 1);
                    if (wlFuzzyTemp && contentFuzzyLengthRule)
                    {
                        if (!wlPath.StartsWith(actualPath))
                            return UrlComparison.FuzzyPathMismatch;
                    }
                    if (wlPath != "/" && !actualPath.StartsWith(wlPath))
                        return UrlComparison.FuzzyPathMismatch;
                }
                else
                {
                    // Without a wildcard, the path must match character for character.
                    if (wildcardAffectedWhitelistPath != actualPath)
                        return UrlComparison.PathMismatch;
                }
                return UrlComparison.Matching;
            }
        }

        /// <summary>
        /// Convenience overload that discards the warning flag.
        /// </summary>
        internal static List<FuzzyParsedUrl> GetWhitelist(Connection conn)
        {
            bool dummy;
            return GetWhitelist(conn, out dummy);
        }

        /// <summary>
        /// Builds and caches the list on the first call for a connection and returns the cached
        /// list afterwards, so warningBoxShown can only become true on the building call. Entries
        /// are trimmed and lowercased, blank ones are skipped, and unparsable ones are reported and
        /// left out. With no usable entries, the connection is marked empty and an allow-all
        /// pattern is added. Each built list then also gets a pattern admitting any protocol and
        /// port on the connection's own server host.
        /// </summary>
        internal static List<FuzzyParsedUrl> GetWhitelist(Connection conn, out bool warningBoxShown)
        {

            using (var Fp = new Footprint<Security>(null, "connectionName=", conn.Name))
            {
                warningBoxShown = false;
                var returnList = new List<FuzzyParsedUrl>();
                lock (WHITE_LISTS)
                {
                    if (!WHITE_LISTS.ContainsKey(conn))
                    {
                        if (__stackOverFlowPrevention)
                        {
                            // Same-thread re-entry while this connection's list is being built: an
                            // allow-all list is returned and not cached.
                            returnList.Add(new FuzzyParsedUrl("*://*:*/*"));
                            return returnList;
                        }
                        __stackOverFlowPrevention = true;
                        try
                        {
                            // A null Whitelist is treated as having no entries.
                            foreach (string u in conn.Whitelist ?? new string[0])
                            {
                                string url = u.Trim().ToLowerInvariant();

                                if (url.IsSet())
                                {
                                    try
                                    {
                                        returnList.Add(new FuzzyParsedUrl(url));
                                        Log<Security>.Verbose("added whitelist entry: ", url);
                                    }
                                    catch (Exception e)
                                    {
                                        if (UnitTestMode)
                                        {
                                            warningBoxShown = true;
                                        }
                                        else
                                        {
                                            Native.MessageBox(IntPtr.Zero, Translation.Get(NwbcTextID.SH_SECURITY_INVALID_WHITELIST, url)
                                                , Translation.Get(NwbcTextID.SH_SECURITY_WARNING), Native.MessageBoxOptions.Ok);
                                            Log<Security>.Error("Error while parsing whitelist: ", e.Message);
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Cleared in finally so that an exception while reading entries cannot
                            // leave the thread handing out allow-all lists.
                            __stackOverFlowPrevention = false;
                        }

                        if (returnList.Count == 0)
                        {
                            Log<Security>.Debug("Adding AllowAll whitelist entry (as no entries explicitly specified) for '" + conn.Name + "'");
                            EMPTY_WHITE_LISTS.Add(conn);
                            returnList.Add(new FuzzyParsedUrl("*")); // ALLOW ALL
                        }
                        else
                        {
                            // A rebuild after ClearWhiteList can move a connection into or out of
                            // the empty set.
                            EMPTY_WHITE_LISTS.Remove(conn);
                        }

                        string loginUrl = conn.Url;
                        try
                        {
                            HttpConnection hconn = conn as HttpConnection;
                            string host = new Uri(loginUrl).Host;
                            if (hconn != null && !hconn.IsFiori)
                            {
                                string nodeLocation = conn.GetSysParamValue(SystemInfoParamT.NODE_LOCATION);
                                if (nodeLocation.IsSet()) { host = new Uri(nodeLocation).Host; }
                            }
                            string u = "*://" + host + ":*/*";
                            Log<Security>.Debug("Adding default whitelist entry for used application server '" + conn.Name + "': ", u);
                            returnList.Add(new FuzzyParsedUrl(u));
                        }
                        catch (Exception e)
                        {
                            Log.Warn("Failed to parse loginUrl (from connection setup): ", loginUrl, " - ", e.Message);
                        }
                        Fp.SetResult(returnList.Count + " whitelist entries added");
                        // The list is cached even when it holds only the allow-all or server
                        // entry, and callers receive this same instance.
                        WHITE_LISTS[conn] = returnList;
                    }
                    return WHITE_LISTS[conn];
                }
            }
        }

        /// <summary>
        /// Forces the whitelist to be built first, because the connection is marked empty as a
        /// side effect of building it.
        /// </summary>
        public static bool IsWhiteListEmpty(Connection connection)
        {
            // True means no configured entry was usable, so the connection's list allows
            // everything.
            GetWhitelist(connection);
            lock (WHITE_LISTS)
            {
                return EMPTY_WHITE_LISTS.Contains(connection);
            }
        }

        public static void ClearWhiteList()
        {
            lock (WHITE_LISTS)
            {
                // Only WHITE_LISTS is cleared. EMPTY_WHITE_LISTS is corrected when a list is
                // rebuilt, which IsWhiteListEmpty forces before reading it.
                if (WHITE_LISTS.Count > 0) WHITE_LISTS.Clear();
            }
        }

        private static bool IsUrlOkInternal(Connection conn, string url)
        {
            using (var Fp = new Footprint<Security>(null, "connectionName=", conn.Name, " url=", url))
            {
                // Fetched before the try, so only failures while parsing or matching the URL are
                // caught below and turned into false.
                List<FuzzyParsedUrl> whitelist = GetWhitelist(conn);
                try
                {
                    var parsedUrl = new ParsedUrl(url);
                    foreach (var whitePattern in whitelist)
                    {
                        // Patterns are tried in list order, and the first Matching one decides. A
                        // URL that both Uri and the manual parse reject is logged and refused.
                        if (whitePattern.Matches(parsedUrl) == UrlComparison.Matching)
                        {
                            Fp.SetResult("OK, covered by: " + whitePattern);
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Failed to parse URL: ", e.Message);
                }
                return false;
            }
        }


        public static bool IsSapguiUrlOkUsingIeZoneModel(Connection conn, string url)
        {
            using (var Fp = new Footprint<Security>(null, "connectionName=", conn.Name, " url=", url))
            {
                // there might be a security risk for SAPGUI URLs 
                // we want to check that a non SSO logon (ticket or alias)  still works within the local intranet without any whitelist being set
                // we also ened that logons with a connection defined for a portal site are executed within the IE zone "Trusted Sites"
                // that means, by default we accept those two zones for URLs that result from a call of the redirectUrl ABAP callback, see Note 1705160
                var zoned = InternetSecurityManager.GetIeZone(url);
                // Internet, Untrusted and any number outside the enum are refused, and whitelists
                // are not consulted here.
                bool zoneIsOk = zoned == Zone.Intranet || zoned == Zone.Trusted || zoned == Zone.LocalMachine;
                Fp.SetResult(zoneIsOk);
                return zoneIsOk;
            }
        }

        /// <summary>
        /// Exposes the same zone lookup outside the nested manager class; the tracing happens
        /// inside GetIeZone.
        /// </summary>
        public static Zone GetZone(string url)
        {
            return InternetSecurityManager.GetIeZone(url);
        }
    }
}
