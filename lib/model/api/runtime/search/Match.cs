using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace com.sap.nw.nwbc.model.api.runtime.search
{
    /// <summary>
    /// A node or link that matched a query, with its rank: lower priorities come first.
    /// </summary>
    public class Match
    {
        /// <summary>
        /// A sub-query that starts with this character matches only at the start of a word.
        /// </summary>
        public const string WORD_START = "^";

        private static long _count;
        private readonly long _order = Interlocked.Increment(ref _count);

        public Match(ObjectWithDisplayNameAndUrlAndClientType navigationNodeOrLink, string displayNameLower, int sortPriority, int secondaryPriority = 0)
        {
            NavigationNodeOrLink = navigationNodeOrLink;
            SortPriority = sortPriority;
            SecondaryPriority = secondaryPriority;
        }

        public ObjectWithDisplayNameAndUrlAndClientType NavigationNodeOrLink { get; }

        public int SortPriority { get; }

        public int SecondaryPriority { get; }

        public SearchProvider SearchProvider { get; set; }

        /// <summary>
        /// Splits a query into lower-case sub-queries: at blanks, and where an upper-case letter
        /// follows a lower-case one, so that "CrOr" gives "cr" and "or".
        /// </summary>
        public static string[] SplitCamelCasedQueryToLowerCasedSubqueries(string query)
        {
            var parts = new List<string>();
            foreach (string word in (query ?? "").Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var part = new StringBuilder();
                for (int i = 0; i < word.Length; i++)
                {
                    if (i > 0 && char.IsUpper(word[i]) && char.IsLower(word[i - 1]))
                    {
                        parts.Add(part.ToString().ToLowerInvariant());
                        part.Clear();
                    }
                    part.Append(word[i]);
                }
                parts.Add(part.ToString().ToLowerInvariant());
            }
            return parts.ToArray();
        }

        /// <summary>
        /// True when every sub-query is found in the display name, each after the one before.
        /// </summary>
        public static bool GetMatches(string displayName, string displayNameLower, string[] subqueries, Match match, CancellationToken? ct = null)
        {
            int from = 0;
            foreach (string subquery in subqueries)
            {
                if (ct?.IsCancellationRequested == true)
                {
                    return false;
                }

                bool wordStart = subquery.StartsWith(WORD_START);
                string text = wordStart ? subquery.Substring(WORD_START.Length) : subquery;
                int found = displayNameLower.IndexOf(text, from, System.StringComparison.Ordinal);
                while (wordStart && found > 0 && char.IsLetterOrDigit(displayName[found - 1]))
                {
                    found = displayNameLower.IndexOf(text, found + 1, System.StringComparison.Ordinal);
                }
                if (found < 0)
                {
                    return false;
                }
                from = found + text.Length;
            }
            return subqueries.Length > 0;
        }

        internal long Order
        {
            get { return _order; }
        }

        public override string ToString()
        {
            return NavigationNodeOrLink.DisplayName + " (" + SortPriority + "/" + SecondaryPriority + ")";
        }
    }

    /// <summary>
    /// The best matches, in rank order: by priority, then by secondary priority, then in the
    /// order they were found. Holds at most the given number.
    /// </summary>
    public class SortedMatches : IEnumerable<Match>
    {
        private readonly int _max;
        private readonly List<Match> _matches = new List<Match>();

        public SortedMatches(int max)
        {
            _max = max;
        }

        public void Add(Match match)
        {
            lock (_matches)
            {
                _matches.Add(match);
                _matches.Sort((a, b) =>
                {
                    int result = a.SortPriority.CompareTo(b.SortPriority);
                    result = result != 0 ? result : a.SecondaryPriority.CompareTo(b.SecondaryPriority);
                    return result != 0 ? result : a.Order.CompareTo(b.Order);
                });
                if (_matches.Count > _max)
                {
                    _matches.RemoveAt(_max);
                }
            }
        }

        public IEnumerator<Match> GetEnumerator()
        {
            lock (_matches)
            {
                return _matches.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
