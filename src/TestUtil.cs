/*
 * Test helpers that build simulated connections and drive navigation against them.
 * CreatePortalConnection and CreateAbapConnection both go through CreateConnection, which
 * registers canned responses in TestContentSimulator, adds an active HttpConnection to the shared
 * HttpRuntime.INSTANCE.Connections, loads its navigation tree and then resets Landscape.Instance.
 * ResolveAndNavigate and ResolveAndNavigateObn build a throwaway node and session for the
 * connection. They compute the cache key the connection's root will look up, store the given
 * response under that key, and then call connection.ResolveAndNavigate. Because all of this state
 * lives in singletons, a connection must be created before navigating on it.
 */
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.misc;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.navigation.portal;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.model.api.runtime.simulator;
using com.sap.nw.nwbc.model.api.runtime.systeminfo;
using com.sap.nw.nwbc.translation.implementation;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.runtime.implementation
{
  internal static class TestUtil
  {
    public static Task<Connection> CreatePortalConnection(string systemInfo, string stringNavtree, string stringUrlPrefixResponse)
    {
      // The portal variant passes stringUrlPrefixResponse as the canned answer for the
      // system-alias resolution call.
      return CreateConnection(systemInfo, stringNavtree, stringUrlPrefixResponse, ConnectionType.PORTAL);
    }

    public static Task<Connection> CreateAbapConnection(string stringSystemInfo, string stringNavtree)
    {
      // The named argument skips stringResponse, leaving it null; the ABAP branch never reads it.
      return CreateConnection(stringSystemInfo, stringNavtree, type: ConnectionType.ABAP);
    }

    private static async Task<Connection> CreateConnection(string stringSystemInfo, string stringNavTree, string stringResponse = null, ConnectionType type = ConnectionType.ABAP)
    {
      // Simulation is switched on globally and is never switched off here, so it stays on for
      // later code in the same process.
      TestContentSimulator.UseSimulator = true;
      // Stays empty for ABAP when SystemInfo.Parse returns null, so the connection is created with
      // an empty Url.
      string url = "";

      if (type.Equals(ConnectionType.ABAP))
      {
        TestContentSimulator.Instance.SetSimulationResponseAsString("~api/getnavigationtree", stringNavTree, false);
        SystemInfo systemInfoObject = SystemInfo.Parse(stringSystemInfo);

        if (systemInfoObject != null)
        {
          // The ABAP URL comes from the parsed system info, so the system-info string must carry a
          // configuration with a base URL.
          url = systemInfoObject.Configuration.FullBaseUrl;
        }
      }
      else if (type.Equals(ConnectionType.PORTAL))
      {
        TestContentSimulator.Instance.SetSimulationResponseAsString("~api/getnavigationtree", stringNavTree, false);
        TestContentSimulator.Instance.SetSimulationResponseAsString("~api/resolvesystemalias", stringResponse, false);
        // The portal branch does not parse system info, so it uses a fixed URL instead.
        url = "http://dummy.portal.example:50000/irj/portal";
      }

      // The system-info response is registered for both connection types.
      TestContentSimulator.Instance.SetSimulationResponseAsString("~api/getsysteminfo", stringSystemInfo);
      TestContentSimulator.Instance.StoreNavigationContext = true;
      var tempLandscapeService = new LandscapeService { Name = "temp" };
      var activeTempConnection = new HttpConnection(HttpRuntime.INSTANCE, ConnectionState.ACTIVE, type, tempLandscapeService) { Url = url };
      // The connection is registered in the shared runtime before its tree is loaded, and it is
      // not removed here.
      HttpRuntime.INSTANCE.Connections.Add((Connection)activeTempConnection);

      // The navigation tree is loaded against the simulated responses first, and the landscape is
      // reset only after that.
      await activeTempConnection.InitializeRootAndLoadNavigationTree();
      await Landscape.Instance.ResetInstance();

      return activeTempConnection;
    }

    /// <summary>
    /// navTargetForCache lets the cache key be built for a different target than the one actually
    /// resolved.
    /// </summary>
    public static async Task ResolveAndNavigate(string navTarget, Connection connection, LsapiNavMode mode = LsapiNavMode.INPLACE, string postBodyString = null, string responseContent = null, bool storeNavContext = true, string navTargetForCache = null)
    {
      var postBody = new Postbody(postBodyString);
      // The Guid keeps node IDs unique across repeated calls.
      var node = new MutableNode(connection, "NAV:" + Guid.NewGuid()) { Change = { Url = "http://egal.de", DisplayName = "Dummy Node"} };
      var session = connection.CreateSession(node);
      var navRequestData = new NavTargetResolvingRequest(navTarget, mode, "", "1", postBody, "", session, "", "", "", storeInHistory: false);
      var httpConnection = (HttpConnection)connection;
      HttpNavigationVirtualRoot root = httpConnection.Root;
      // The key is built from the same mode, post body and request that are sent, so the seeded
      // cache entry is the one the navigation looks up.
      string cacheKey = CalculateCacheKey(connection, mode, postBody, navRequestData, navTargetForCache);

      // The cache is seeded only when a response is supplied; otherwise navigation gets whatever
      // the cache or simulator already holds.
      if (BasicExtensionMethods.IsSet(responseContent))
      {
        root.UpdateCache(responseContent, cacheKey);
      }

      // Overrides the true that CreateConnection set, per call; the default keeps it true.
      TestContentSimulator.Instance.StoreNavigationContext = storeNavContext;

      await connection.ResolveAndNavigate(navRequestData);
    }

    public static async Task ResolveAndNavigateObn(string systemAlias, string objectName, string obnParams, string methodName, Connection connection, string postBody = null, string responseContent = null)
    {
      var httpConnection = (HttpConnection)connection;
      await httpConnection.InitializeRootAndLoadNavigationTree();
      // The cast assumes an ABAP root; any other root type throws InvalidCastException.
      var root = (ABAPNavigationVirtualRoot)httpConnection.Root;
      var node = new MutableNode(connection, "NAV:" + Guid.NewGuid()) { Change = { Url = "http://egal.de", DisplayName = "Dummy Node" } };
      Session session = connection.CreateSession(node);
      LsapiNavMode mode = LsapiNavMode.NORMAL;
      OBNResolvingRequest navRequestData = new OBNResolvingRequest(systemAlias, objectName, obnParams, methodName, postBody, null, mode, session);
      string cacheKey = ABAPNavigationVirtualRoot.CalcObnCacheKey(httpConnection, navRequestData);

      // Unlike ResolveAndNavigate, the cache is updated even when responseContent is null.
      root.UpdateCache(responseContent, cacheKey);
      await connection.ResolveAndNavigate(navRequestData);
    }

    private static string CalculateCacheKey(Connection connection, LsapiNavMode mode, Postbody postBody, NavTargetResolvingRequest navRequestData, string navTarget = null)
    {
      var httpConnection = (HttpConnection)connection;
      // The parsed post body is used only by the ABAP key below.
      var post = new UrlQueryString(postBody.ToString());

      // Both portal types take their key from the system info and the whole request; every other
      // type uses the ABAP key.
      if (connection.Type.Equals(ConnectionType.PORTAL) || connection.Type.Equals(ConnectionType.CLOUD_PORTAL))
      {
        return PortalNavigationVirtualRoot.CalcDoNavigateCacheKey(httpConnection.SystemInfo, navRequestData);
      }
      else
      {
        // For example, navTargetForCache "X" builds the key for "X" even if the request resolves
        // another target.
        string navTargetUsed = BasicExtensionMethods.IsSet(navTarget) ? navTarget : navRequestData.NavigationTarget;
        string cacheKey = ABAPNavigationVirtualRoot.CalcDoNavigateCacheKey(httpConnection, null, navTargetUsed, mode.ToEpcmNavMode(), post);
        return cacheKey;
      }
    }
  }
}
