/*
 * Matching helpers for typeahead search. Each TryMatch overload turns one candidate into a Match
 * scored by Match.GetMatches against the display name, or returns null. MatchNodes walks a node
 * tree depth first and can also gather child links into a dictionary. That dictionary is later
 * scored by MatchLinks, while MatchFavorites and MatchRecents score the user's favorites and
 * recents. Every match is added to the shared SortedMatches passed in by the caller.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using LinkType = com.sap.nw.nwbc.model.api.runtime.LinkType;

namespace com.sap.nw.nwbc.runtime.implementation.search
{
  public class Matcher
  {
    // Single character used to force matching at the beginning. E.g. search for "^yst~" matches
    // system alias "System A" but does NOT match system description "mySystem B", whereas search
    // for "yst~" matches both
    private const string SUBQUERY_START = "^";

    /// <summary>
    /// Interruption throws TaskInterruptedException so the whole search stops, whereas cancellation
    /// just returns null; a null display name is matched as an empty string.
    /// </summary>
    private static Match TryMatch(TaskState taskState, int sortPriority, int secondaryPriority, ObjectWithDisplayNameAndUrlAndClientType node, string[] subqueries, SearchProvider provider, CancellationToken? ct = null)
    {
      if (taskState != null && taskState.IsInterupted)
      {
        // stop background thread: nobody cares about this search result anymore
        throw new TaskInterruptedException();
      }

      if (ct?.IsCancellationRequested == true)
      {
        return null;
      }

      string nodeDisplayName = node.DisplayName ?? "";
      string nodeDisplayNameLower = nodeDisplayName.ToLowerInvariant();
      var match = new Match(node, nodeDisplayNameLower, sortPriority, secondaryPriority);
      match.SearchProvider = provider;

      // match on node display name
      bool matched = Match.GetMatches(nodeDisplayName, nodeDisplayNameLower, subqueries, match, ct);

      if (!matched)
      {
        return null;
      }

      return match;
    }

    /// <summary>
    /// Favorites whose node cannot be found give null; an unset favorite name falls back to the
    /// node's display name.
    /// </summary>
    private static async Task<Match> TryMatch(int sortPriority, IFavorite favorite, string[] subqueries, SearchProvider provider, CancellationToken ct)
    {
      Node node = await FavoritesManager.GetNode(favorite.Uuid);

      if (node == null)
      {
        return null;
      }

      string favDisplayName = favorite.Name;

      if (!favDisplayName.IsSet())
      {
        favDisplayName = node.DisplayName;
      }

      string displayNameLower = favDisplayName.ToLowerInvariant();
      var match = new Match(node, displayNameLower, sortPriority);
      bool matched = Match.GetMatches(favDisplayName, displayNameLower, subqueries, match, ct);
      match.SearchProvider = provider;
      return matched ? match : null;
    }

    /// <summary>
    /// secondaryPriority is 100 minus recentIndex; with three recents, MatchRecents passes 3, 2 and
    /// 1, giving 97, 98 and 99.
    /// </summary>
    private static async Task<Match> TryMatch(int baseMatchPriority, IRecent recent, int recentIndex, string[] subqueries, SearchProvider provider, CancellationToken ct)
    {
      Node node = await FavoritesManager.GetNode(recent);

      if (node == null)
      {
        return null;
      }

      string displayName = node.DisplayName;
      string displayNameLower = displayName.ToLowerInvariant();
      var match = new Match(node, displayNameLower, baseMatchPriority, 100 - recentIndex);
      match.SearchProvider = provider;
      bool matched = Match.GetMatches(displayName, displayNameLower, subqueries, match, ct);

      return matched ? match : null;
    }

    /// <summary>
    /// A disabled node is skipped together with its whole subtree, and children are searched only
    /// when they are already loaded.
    /// </summary>
    public static async Task MatchNodes(TaskState taskState, int sortPriority, string[] subqueries, IEnumerable<Node> inputChildren, SortedMatches outputMatches, Dictionary<string, Link> optionalCollectedLinks, SearchProvider provider, CancellationToken? ct = null)
    {
      foreach (Node child in inputChildren)
      {
        if (ct?.IsCancellationRequested == true)
        {
          return;
        }

        if (child.IsDisabled)
        {
          continue;
        }

        if (optionalCollectedLinks != null)
        {
          // Only the children of each link are collected, not the top-level link itself, and the
          // first link stored for a given name and URL wins.
          foreach (Link unknownTypeLink in await child.GetLinks())
          {
            foreach (Link link in unknownTypeLink.Children)
            {
              if (ct?.IsCancellationRequested == true)
              {
                return;
              }

              string titleAndUrlKey = link.DisplayName + "\n" + link.Url; // theoretically a source could produce children nodes with duplicated display name and URL

              if (!optionalCollectedLinks.ContainsKey(titleAndUrlKey))
              {
                optionalCollectedLinks[titleAndUrlKey] = link;
              }
            }
          }
        }

        // try to match each node before checking whether to drill in
        Match match = TryMatch(taskState, sortPriority, 0, child, subqueries, provider, ct);

        if (match != null)
        {
          outputMatches.Add(match);
        }

        bool hasChildren = await child.HasChildren();

        if (hasChildren && child.ChildrenLoaded)
        {
          await MatchNodes(taskState, sortPriority, subqueries, await child.GetChildren(), outputMatches, optionalCollectedLinks, provider, ct);
        }
      }
    }

    /// <summary>
    /// Links are scored in dictionary order; cancellation stops the loop but keeps matches already
    /// added.
    /// </summary>
    public static void MatchLinks(TaskState taskState, int sortPriority, string[] subqueries, SortedMatches matches, Dictionary<string, Link> nameAndUrlToLink, SearchProvider provider, CancellationToken ct)
    {
      ICollection<Link> links = nameAndUrlToLink.Values;

      foreach (Link link in links)
      {
        if (ct.IsCancellationRequested)
        {
          return;
        }

        Match match = TryMatch(taskState, sortPriority, 0, link, subqueries, provider, ct);

        if (match != null)
        {
          matches.Add(match);
        }
      }
    }

    public static async Task MatchFavorites(int sortPriority, string[] subqueries, SortedMatches matches, SearchProvider provider, CancellationToken ct)
    {
      IList<IFavorite> favorites = (await FederatedRuntime.INSTANCE.GetFavoritesManager()).AllActiveFavorites;

      foreach (IFavorite favorite in favorites)
      {
        if (ct.IsCancellationRequested)
        {
          break;
        }

        Match match = await TryMatch(sortPriority, favorite, subqueries, provider, ct);

        if (match != null)
        {
          matches.Add(match);
        }
      }
    }

    public static async Task MatchRecents(int sortPriority, string[] subqueries, SortedMatches matches, SearchProvider provider, CancellationToken ct)
    {
      IList<IRecent> recents = FederatedRuntime.INSTANCE.RecentsManager.GetRecentsLru();
      
      // The index counts down from the list length, so entries later in the list get a higher
      // secondary priority.
      int recentIndex = recents.Count;

      foreach (IRecent recent in recents)
      {
        if (ct.IsCancellationRequested)
        {
          break;
        }

        Match match = await TryMatch(sortPriority, recent, recentIndex--, subqueries, provider, ct);

        if (match != null)
        {
          matches.Add(match);
        }
      }
    }
  }
}
