/*
 * Tests the tab manager of a runtime logged on to the test backend. Each test first gets a tab
 * manager with no stored tabs, then checks one of three things: opening, ordering, selecting and
 * closing tabs; pinned tabs coming back at the next logon; or single-tab mode, the start page and
 * deleting the stored tab files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.util;
using Xunit;

namespace Nwbc.Tests
{
    public class TabsTests
    {
        /// <summary>
        /// Deletes the stored tab files first and then resets the runtime's tab manager, so each
        /// test starts without tabs saved by an earlier one.
        /// </summary>
        private static async Task<TabManager> FreshTabs(FederatedRuntime runtime)
        {
            TabManager.DeleteTabFiles(true);
            runtime.ResetTabManager();
            return runtime.TabManager;
        }

        [Fact]
        public async Task TabsAreOpenedUpdatedOrderedSelectedAndClosed()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            TabManager tabs = await FreshTabs(runtime);
            int changes = 0;
            tabs.CurrentTabChanged += (s, e) => changes++;

            tabs.AddTab("t1", await runtime.FindNodeById("SALES_LIST"), 0);
            tabs.AddTab("t2", await runtime.FindNodeById("ADMIN_USERS"), 1);
            tabs.AddTab("t3", await runtime.FindNodeById("SALES_ORDERS"), 2);
            ITab first = tabs.GetTab("t1");
            Assert.Equal("Sales Order List", first.Title);
            Assert.Equal("DEV", first.ConnectionName);
            Assert.Equal("demo".Sha512(), first.UserId);

            first.CustomTitle = "Mine";
            first.IsCustomTitle = true;
            first.IsPinned = true;
            tabs.UpdateTab(first, true);
            // Moving index 0 to index 2 turns t1, t2, t3 into t2, t3, t1.
            tabs.MoveTab(0, 2);
            Assert.Equal(new[] { "t2", "t3", "t1" }, tabs.SortedTabList.Select(t => t.TabId));
            tabs.ReOrderTabs(new List<string> { "t3", "t1", "t2" });
            Assert.Equal(new[] { "t3", "t1", "t2" }, tabs.SortedTabList.Select(t => t.TabId));
            tabs.MoveTab(0, tabs.GetTab("t2"));
            Assert.Equal(new[] { "t2", "t3", "t1" }, tabs.SortedTabList.Select(t => t.TabId));
            tabs.MoveTab(2, tabs.GetTab("t2"));

            tabs.CurrentTab("t2");
            // Selecting the tab that is already current must not raise a second change event.
            tabs.CurrentTab("t2");
            Assert.Equal("t2", tabs.GetCurrentTab().TabId);
            Assert.Equal(1, changes);

            // From t3, t1, t2, the test expects pinned t1 to stay and unpinned t3 to go, and the
            // remaining sort indexes to be renumbered from 0.
            tabs.RemoveTab("t1");
            tabs.RemoveTab("t3");
            Assert.Equal(new[] { "t1", "t2" }, tabs.SortedTabList.Select(t => t.TabId));
            Assert.Equal(new[] { 0, 1 }, tabs.SortedTabList.Select(t => t.SortIndex));
        }

        /// <summary>
        /// Sets the fields on the tab that GetTab returns for the id and marks it pinned; the
        /// client defaults to "000".
        /// </summary>
        private static ITab Pin(TabManager tabs, string tabId, string nodeId, string url, CanvasAppType type, string client = "000")
        {
            ITab tab = tabs.GetTab(tabId);
            tab.ServiceId = TestSystem.DevGuid;
            tab.ConnectionName = "DEV";
            tab.Client = client;
            tab.NodeId = nodeId;
            tab.Title = tabId;
            tab.Url = url;
            tab.CanvasType = type;
            tab.IsPinned = true;
            return tab;
        }

        [Fact]
        public async Task PinnedTabsComeBackAtTheNextLogonAndAreRepairedByUrl()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            TabManager tabs = await FreshTabs(runtime);
            Node users = await runtime.FindNodeById("ADMIN_USERS");
            Node orders = await runtime.FindNodeById("SALES_LIST");
            // The tab for client "100" should not come back, while the tab with a null client
            // should.
            Pin(tabs, "other client", "ADMIN_USERS", users.Url, users.CanvAppType, "100");
            Pin(tabs, "kept", "ADMIN_USERS", users.Url, users.CanvAppType, null);
            // Only the node ids are stale: "moved" is repaired to ADMIN_USERS through its URL, and
            // "ambiguous" has a URL that two nodes share.
            Pin(tabs, "moved", "OLD_ID", users.Url, users.CanvAppType);
            Pin(tabs, "ambiguous", "OLD_LIST", orders.Url, orders.CanvAppType);
            // No node has this URL, so the node id is expected to come back prefixed with "QL:".
            Pin(tabs, "gone", "OLD_GONE", orders.Url + "?gone", orders.CanvAppType);
            tabs.SaveTabs();

            // A second logon gives a new runtime, whose tab manager reads the tabs saved just
            // above.
            runtime = await TestSystem.LoggedOn();
            var ambiguous = new Dictionary<ITab, List<Node>>();
            List<ITab> pinned = await runtime.TabManager.GetPinnedTabs(ambiguous);

            Assert.Equal(new[] { "kept", "moved", "ambiguous", "gone" }, pinned.Select(t => t.TabId));
            Assert.Equal("ADMIN_USERS", pinned[1].NodeId);
            Assert.Equal(new[] { "SALES_LIST", "FAV_ORDERS" }, ambiguous[pinned[2]].Select(n => n.Id));
            Assert.Equal("QL:OLD_GONE", pinned[3].NodeId);
        }

        [Fact]
        public async Task SingleTabModeKeepsThePinAndTheStoredTabsCanBeDeleted()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            TabManager tabs = await FreshTabs(runtime);
            Node users = await runtime.FindNodeById("ADMIN_USERS");
            Pin(tabs, "pinned", "ADMIN_USERS", users.Url, users.CanvAppType);
            var unpinned = new Tab { TabId = "pinned", ServiceId = TestSystem.DevGuid, ConnectionName = "DEV", NodeId = "ADMIN_USERS", IsPinned = false };

            // With single-tab mode on, the update is expected to keep the pin; with it off, the
            // same update clears it.
            NwbcConfig.INSTANCE.SetSinglePropertyValue(CfgEnums.TABS_SINGLE_TAB_MODE, true, false);
            tabs.UpdateTab(unpinned, true);
            Assert.True(tabs.GetTab("pinned").IsPinned);
            NwbcConfig.INSTANCE.SetSinglePropertyValue(CfgEnums.TABS_SINGLE_TAB_MODE, false, false);
            tabs.UpdateTab(unpinned, true);
            Assert.False(tabs.GetTab("pinned").IsPinned);

            // The wait gives the manager time to save without being asked; the test then looks for
            // the save message and the stored file.
            await Task.Delay(5500);
            Assert.Contains("Changed TABS (SAVED)", TestSystem.LastOutput.ToString());
            Assert.True(File.Exists(TabManager.FilenameServiceUuid));

            ITab start = Pin(tabs, "start", "QI", null, CanvasAppType.UNDEFINED);
            start.Type = TabType.QuickInfo;
            Pin(tabs, "other", "ADMIN_USERS", users.Url, users.CanvAppType);
            // With the start page as entry page, reload is expected to keep the pinned QuickInfo
            // tab and unpin the other one.
            NwbcConfig.INSTANCE.SetSinglePropertyValue(CfgEnums.ENTRY_PAGE, NwbcEntryPage.START_PAGE, false);
            tabs.Reload();
            Assert.True(tabs.GetTab("start").IsPinned);
            Assert.False(tabs.GetTab("other").IsPinned);

            // Deleting with false is expected to report success and remove the stored file.
            Assert.True(TabManager.DeleteTabFiles(false));
            Assert.False(File.Exists(TabManager.FilenameServiceUuid));
        }
    }
}
