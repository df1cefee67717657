using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.runtime.implementation.search
{
  internal class NavTreeTypeAheadService : TypeAheadSearchService
  {
    private const int MAX_SHOWN_NAVI_NODES = 25;

    public override async Task<List<SearchItem>> GetSearchItems(SearchProvider searchProvider, string searchText, SortedMatches matchedResults, CancellationToken ct)
    {
      // server menu 
      var nodePrio = searchProvider.SortPriority;
      int linkPrio = nodePrio;
      // No task state is used, so only the cancellation token stops this search.
      TaskState taskState = null;
      string[] subqueries = Match.SplitCamelCasedQueryToLowerCasedSubqueries(searchText);
      var globalMatches = new SortedMatches(MAX_SHOWN_NAVI_NODES);

      bool navTreeInQlEnabled = (bool)NwbcConfig.INSTANCE.GetSinglePropertyValue(CfgEnums.TYPEAHEAD_NAVTREE_ENABLED);

      // navigation tree is not working for CP. Disable the search as the nav tree can not be loaded.
      navTreeInQlEnabled &= !(FederatedRuntime.INSTANCE.ActivePrimaryConnection != null && FederatedRuntime.INSTANCE.ActivePrimaryConnection.Type == ConnectionType.CP);

      try
      {
        Node menuTree = await FederatedRuntime.INSTANCE.GetMenuTree();
        var serverMenuNodes = new List<Node>();

        // The menu tree is loaded even when the search is disabled; its nodes are matched only
        // when it is enabled.
        serverMenuNodes.AddRange(await menuTree.GetChildren());

        if (navTreeInQlEnabled)
        {
          await Matcher.MatchNodes(taskState, nodePrio, subqueries, serverMenuNodes, globalMatches, null, searchProvider, ct);
        }
      }
      catch (TaskInterruptedException)
      {
        // non-recoverable: stop immediately
        throw;
      }
      catch (Exception e)
      {
        // best effort approach: any exception caught, must not bubble up to caller
        Log.LogException(e, "Failed to match server menu items");
      }

      // ok lets try to match user menu but also collect all links in there for subsequent links-level matching (these are no actual nodes)
      var nameAndUrlToLink = new Dictionary<string, Link>();
      Node virtualRoot = FederatedRuntime.VIRTUAL_ROOT;

      // Links are matched only after the node walk, since that walk fills nameAndUrlToLink.
      if (navTreeInQlEnabled)
      {
        await Matcher.MatchNodes(taskState, nodePrio, subqueries, await virtualRoot.GetChildren(), globalMatches, nameAndUrlToLink, searchProvider, ct);
        // Links get the same priority as nodes.
        Matcher.MatchLinks(taskState, linkPrio, subqueries, globalMatches, nameAndUrlToLink, searchProvider, ct);
      }

      // copy matches to list that the caller hands to the UI
      var result = new List<SearchItem>();

      foreach (Match match in globalMatches)
      {
        // matches can be navigation nodes or links; links are converted to nodes
        ObjectWithDisplayNameAndUrlAndClientType navItemToMatch = match.NavigationNodeOrLink;

        if (navItemToMatch is Node matchingNode)
        {
          result.Add(new SearchItemWithNode(matchingNode));
        }
        else
        {
          // Anything that is not a node is taken to be a link here; other types would fail the
          // cast.
          result.Add(new SearchItemWithNode(((Link)navItemToMatch).ToNode()));
        }

        matchedResults.Add(match);
      }

      // At most 10 items reach the UI out of up to 25 matches.
      return result.GetRange(0, Math.Min(10, result.Count));
    }
  }
}
