/*
 * Checks type-ahead search over the navigation tree and over favorites with recents, and shows
 * that administrator settings can leave providers out. The Search helper, also used by other test
 * classes, takes the provider's single TypeAheadSearchService, runs it with a fresh SortedMatches
 * and returns the display names in the order the service yields them.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.runtime.implementation.search;
using Xunit;

namespace Nwbc.Tests
{
    public class SearchTests
    {
        internal static async Task<string[]> Search(SearchProvider provider, string query)
        {
            // Single throws when the provider offers no type-ahead service or more than one, so
            // the helper fails instead of picking one.
            var service = (TypeAheadSearchService)provider.Services.Single(s => s is TypeAheadSearchService);
            var matches = new SortedMatches(25);
            var items = await service.GetSearchItems(provider, query, matches, CancellationToken.None);
            return items.Select(i => i.DisplayName).ToArray();
        }

        [Fact]
        public async Task TheNavigationTreeIsSearchedByWordStartsAndCamelCase()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            var provider = new NavTreeSearchProvider(runtime.ActivePrimaryConnection) { SortPriority = 1 };

            // "CrSa" matches the word starts of Create Sales, in camel-case fashion.
            Assert.Equal(new[] { "Create Sales Order" }, await Search(provider, "CrSa"));
            // "order" matches a word in three entries, ranked Display, Create, then List.
            Assert.Equal(new[] { "Display Sales Order", "Create Sales Order", "Sales Order List" }, await Search(provider, "order"));
            // Both words must match word starts: cust and mast give Customer Master.
            Assert.Equal(new[] { "Customer Master" }, await Search(provider, "cust mast"));
            Assert.Empty(await Search(provider, "xyz"));

            // Disabling TYPEAHEAD_NAVTREE_ENABLED empties the results. The value is restored in
            // finally because NwbcConfig.INSTANCE is shared by all tests.
            NwbcConfig.INSTANCE.SetSinglePropertyValue(CfgEnums.TYPEAHEAD_NAVTREE_ENABLED, false, false);
            try
            {
                Assert.Empty(await Search(provider, "order"));
            }
            finally
            {
                NwbcConfig.INSTANCE.SetSinglePropertyValue(CfgEnums.TYPEAHEAD_NAVTREE_ENABLED, true, false);
            }
        }

        [Fact]
        public async Task FavoritesAndRecentsAreSearchedTogether()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            // Stored favorites and recents are deleted first so only the two entries added here
            // can match.
            FavoritesManager.DeleteFavoriteFiles(true);
            RecentsManager.DeleteRecentFiles(true);
            FavoritesManager favorites = await runtime.GetFavoritesManager();
            favorites.SystemSelectionsRoot.AddFavorite(await FavoritesManager.CreateFavorite(await runtime.FindNodeById("SALES_LIST")));
            runtime.RecentsManager.AddRecent(await runtime.FindNodeById("ADMIN_USERS"));
            var provider = new FavoritesSearchProvider(runtime.ActivePrimaryConnection);

            // SALES_LIST is reached as a favorite and ADMIN_USERS as a recent, and one provider
            // searches both.
            Assert.Equal(new[] { "Sales Order List" }, await Search(provider, "SaLi"));
            Assert.Equal(new[] { "User Maintenance" }, await Search(provider, "user"));
            // A single letter in both titles returns both, the favorite first.
            Assert.Equal(new[] { "Sales Order List", "User Maintenance" }, await Search(provider, "e"));
            Assert.Empty(await Search(provider, "xyz"));
        }

        [Fact]
        public async Task AnAdministratorsSettingLeavesAProviderOut()
        {
            // Both search-inclusion properties are set false and read-only before the runtime is
            // built, as an administrator's setting would be.
            CfgProperty[] administered = { NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.SEARCH_INCLUDE_NAVTREE), NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.SEARCH_INCLUDE_LOCAL_FAVORITES) };
            foreach (CfgProperty property in administered)
            {
                property.Value = false;
                property.IsReadOnly = true;
            }
            try
            {
                FederatedRuntime runtime = await TestSystem.LoggedOn();
                var providers = await runtime.GetSearchProviders();

                // The navigation tree and favorites providers are left out while the transaction
                // provider remains.
                Assert.DoesNotContain(providers, p => p is NavTreeSearchProvider || p is FavoritesSearchProvider);
                Assert.Contains(providers, p => p is TransactionSearchProvider);
            }
            finally
            {
                // Restores both properties because the configuration instance outlives this test.
                foreach (CfgProperty property in administered)
                {
                    property.Value = true;
                    property.IsReadOnly = false;
                }
            }
        }
    }
}
