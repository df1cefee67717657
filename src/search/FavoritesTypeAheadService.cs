/*
 * Typeahead service over favorites and recents. It splits the query into lower-cased subqueries
 * and lets Matcher fill a SortedMatches bounded to 25 entries. Only node matches are passed on,
 * both to the returned list and to the caller's matchedResults.
 */
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.runtime.implementation.search
{
  internal class FavoritesTypeAheadService : TypeAheadSearchService
  {
    private const int MAX_SHOWN_NAVI_NODES = 25;

    public override async Task<List<SearchItem>> GetSearchItems(SearchProvider searchProvider, string searchText, SortedMatches matchedResults, CancellationToken ct)
    {
      var nodePrio = searchProvider.SortPriority;
      // Recents get the same priority as favorites, so their order comes from the match quality
      // and the secondary priority set in Matcher.
      int recentPrio = nodePrio;
      string[] subqueries = Match.SplitCamelCasedQueryToLowerCasedSubqueries(searchText);
      var globalMatches = new SortedMatches(MAX_SHOWN_NAVI_NODES);

      // When favorites are disabled, nothing is matched and an empty list is returned.
      if ((bool)NwbcConfig.INSTANCE.GetSinglePropertyValue(CfgEnums.FAVORITES_ENABLED) == true)
      {
        await Matcher.MatchFavorites(nodePrio, subqueries, globalMatches, searchProvider, ct);
        await Matcher.MatchRecents(recentPrio, subqueries, globalMatches, searchProvider, ct);
      }

      // copy matches to list that the caller hands to the UI
      var result = new List<SearchItem>();

      foreach (Match match in globalMatches)
      {
        if (ct.IsCancellationRequested)
        {
          break;
        }

        // only matches that are nodes are handed on
        if (match.NavigationNodeOrLink is Node matchingNode)
        {
          result.Add(new SearchItemWithNode(matchingNode));
          // matchedResults can receive up to 25 matches, while the returned list is cut to 10
          // below.
          matchedResults.Add(match);
        }
      }

      return result.GetRange(0, Math.Min(10, result.Count));
    }
  }
}
