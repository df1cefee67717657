/*
 * Checks the recents manager and the recent-systems list of a logged-on runtime. Covered are
 * counted revisits and lists capped at ten, limited to the active system, client and user. Also
 * covered are one .recents file per system, merged on reload, the modes that decide whether
 * recents are stored, and newest-first recent systems. Recents files are shared by all tests, so
 * most tests delete them first. The one-second sleeps make file and access times differ, so a
 * newer entry can be told apart.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.app;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.util;
using Xunit;

namespace Nwbc.Tests
{
    public class RecentsTests
    {
        [Fact]
        public async Task AVisitIsRecordedOnceAndARevisitRaisesItsCount()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            RecentsManager.DeleteRecentFiles(true);
            runtime.ResetTabManager();
            var recents = new RecentsManager(runtime);
            Node orders = await runtime.FindNodeById("SALES_LIST");

            Recent first = recents.AddRecent(orders);
            // A repeat visit raises the count of the existing entry instead of adding a second
            // one.
            recents.AddRecent(orders);
            recents.AddRecent(await runtime.FindNodeById("ADMIN_USERS"));
            first.DisplayName = "Orders";
            // After two visits and this update, SALES_LIST is expected with a count of 3 and the
            // new name.
            recents.UpdateRecent(first, true);

            Assert.Equal(2, recents._recents.Count);
            IRecent stored = recents._recents.Single(r => r.NodeId == "SALES_LIST");
            Assert.Equal(3, stored.Count);
            Assert.Equal("Orders", stored.DisplayName);
            // Both orderings put SALES_LIST first: it has the most visits and the latest change.
            Assert.Equal("SALES_LIST", recents.GetRecentsMfu().First().NodeId);
            Assert.Equal("SALES_LIST", recents.GetRecentsLru().First().NodeId);

            // a visit while no system is logged on is recorded, not saved
            TestSystem.TakeOffline(runtime);
            recents.AddRecent(orders);
            // Offline, the count still rises on the same stored object.
            Assert.Equal(4, stored.Count);
        }

        [Fact]
        public async Task TheListsHoldAtMostTenRecentsOfTheLoggedOnSystemAndUser()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            RecentsManager.DeleteRecentFiles(true);
            RecentsManager recents = runtime.RecentsManager;
            Node orders = await runtime.FindNodeById("SALES_LIST");
            // Twelve recents of the active system and client 000, one visit each; both lists must
            // cut them to ten.
            for (int i = 0; i < 12; i++)
            {
                recents.UpdateRecent(new Recent { RecentId = "R" + i, ServiceId = TestSystem.DevGuid, ConnectionName = "DEV", NodeId = "SYNTH:" + i, Url = orders.Url + "?n=" + i, DisplayName = "Page " + i, CanvasAppType = CanvasAppType.BACKEND, Type = ConnectionType.ABAP, Client = "000", LastAccessed = DateTime.Now, Count = 1 });
            }
            // These three get counts of 50 but must stay out: another client, another user hash,
            // and a node id no node has.
            recents.UpdateRecent(new Recent { RecentId = "OTHER_CLIENT", ServiceId = TestSystem.DevGuid, ConnectionName = "DEV", NodeId = "SALES_LIST", Url = orders.Url, DisplayName = "Other client", CanvasAppType = CanvasAppType.BACKEND, Type = ConnectionType.ABAP, Client = "100", Count = 50 });
            Node users = await runtime.FindNodeById("ADMIN_USERS");
            recents.UpdateRecent(new Recent { RecentId = "OTHER_USER", ServiceId = TestSystem.DevGuid, ConnectionName = "DEV", NodeId = "ADMIN_USERS", Url = users.Url, DisplayName = "Other user", CanvasAppType = CanvasAppType.SAP_GUI, Type = ConnectionType.ABAP, UserId = "viewer".Sha512(), Count = 50 });
            recents.UpdateRecent(new Recent { RecentId = "GONE", ServiceId = TestSystem.DevGuid, ConnectionName = "DEV", NodeId = "NO_SUCH_NODE", Url = orders.Url, DisplayName = "Gone", CanvasAppType = CanvasAppType.BACKEND, Type = ConnectionType.ABAP, Count = 50 });

            IRecent[] lru = runtime.GetRecentsLru();
            IRecent[] mfu = runtime.GetRecentsMfu();

            Assert.Equal(10, lru.Length);
            Assert.Equal(10, mfu.Length);
            // Joining every name that does not start with "Page" must give an empty string, so
            // none of the three excluded recents slipped in.
            Assert.Equal("", string.Join(",", lru.Concat(mfu).Select(r => r.DisplayName).Where(n => !n.StartsWith("Page"))));
            // LastAccessed rises with the loop, so Page 11, added last, comes first.
            Assert.Equal("Page 11", lru.First().DisplayName);
            // A synthetic node id from a recent resolves to a node carrying that recent's url.
            Node node = (await runtime.FindClientNode("SYNTH:5")).Value;
            Assert.Equal(orders.Url + "?n=5", node.Url);
        }

        [Fact]
        public async Task RecentsAreKeptPerSystemInTheirFileAndMergedWithANewerOne()
        {
            ConsoleUiCallback ui;
            StringWriter output;
            FederatedRuntime runtime = TestSystem.NewRuntime(out ui, out output);
            await runtime.ActivateConnection(TestSystem.DevGuid, null);
            RecentsManager.DeleteRecentFiles(true);
            var recents = new RecentsManager(runtime);
            recents.AddRecent(await runtime.FindNodeById("SALES_LIST"));

            // Adding a recent saves the file at once and announces NEW_DATA_AVAILABLE on the
            // console output.
            Assert.True(File.Exists(RecentsManager.FilenameServiceUuid));
            Assert.EndsWith(".recents", RecentsManager.FilenameServiceUuid);
            Assert.Contains("Changed RECENTS (NEW_DATA_AVAILABLE)", output.ToString());

            // A second manager on the same runtime reads what the first one saved.
            var other = new RecentsManager(runtime);
            Assert.Equal("SALES_LIST", other.GetRecentsLru().Single().NodeId);
            // Sleeping over a second makes the second manager's save newer, so LoadRecents on the
            // first one merges it in.
            System.Threading.Thread.Sleep(1100);
            other.AddRecent(await runtime.FindNodeById("ADMIN_USERS"));

            recents.LoadRecents(false);
            Assert.Equal(new[] { "ADMIN_USERS", "SALES_LIST" }, recents.GetRecentsLru().Select(r => r.NodeId));

            // another system's file, older than this manager's last save, is read once the system changes
            Connection dev = runtime.ActivePrimaryConnection;
            // Switching the primary connection makes managers use the recents file of DEV GUI.
            runtime.ActivePrimaryConnection = runtime.FindConnection("DEV GUI");
            new RecentsManager(runtime).AddRecent(await runtime.FindNodeById("SALES_LIST"));
            System.Threading.Thread.Sleep(1100);
            runtime.ActivePrimaryConnection = dev;
            // Saved under DEV after the DEV GUI file was written, so that file is older than this
            // manager's last save.
            recents.AddRecent(await runtime.FindNodeById("SALES_LIST"));
            runtime.ActivePrimaryConnection = runtime.FindConnection("DEV GUI");
            // Despite being older, the DEV GUI file is read, leaving only its entry in the list.
            recents.Reload();
            runtime.ActivePrimaryConnection = dev;
            Assert.Equal(new[] { "DEV GUI" }, recents._recents.Select(r => r.ConnectionName));
            RecentsManager.DeleteRecentFiles(true);
        }

        [Fact]
        public async Task TheRecentsModeDecidesWhatIsKept()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            var recents = new RecentsManager(runtime);
            Node orders = await runtime.FindNodeById("SALES_LIST");
            recents.AddRecent(orders);

            // NEVER_REMEMBER removes the recents folder and empties the lists, and a later visit
            // writes no file.
            recents.UpdateRecentsMode(RecentsMode.NEVER_REMEMBER);
            Assert.False(Directory.Exists(RecentsManager.RecentsFolderPath));
            Assert.Empty(recents.GetRecentsLru());
            recents.AddRecent(orders);
            Assert.False(File.Exists(RecentsManager.FilenameServiceUuid));

            recents.UpdateRecentsMode(RecentsMode.REMEMBER);
            // Switching back to REMEMBER writes the file again.
            Assert.True(File.Exists(RecentsManager.FilenameServiceUuid));

            recents.UpdateRecentsMode(RecentsMode.CLEAR_ON_LOGOFF);
            // In CLEAR_ON_LOGOFF mode the logoff call deletes the file; REMEMBER is restored
            // afterwards so later tests store recents again.
            RecentsManager.ClearOnLogOff();
            Assert.False(File.Exists(RecentsManager.FilenameServiceUuid));
            recents.UpdateRecentsMode(RecentsMode.REMEMBER);
        }

        [Fact]
        public async Task TheRecentSystemsComeNewestFirstAndAreReadAgainAtStart()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            File.Delete(runtime.RecentSystemsManager.Filename);
            // Without the file, the list holds only the system just logged on.
            Assert.Equal("DEV", runtime.RecentSystemsManager.GetRecentSystems(5).Single().ServiceName);
            // The sleep gives DEV GUI a later time than DEV, which decides the newest-first order.
            System.Threading.Thread.Sleep(1100);
            runtime.ActivePrimaryConnection = runtime.FindConnection("DEV GUI");

            Assert.Equal(new[] { "DEV GUI", "DEV" }, runtime.RecentSystemsManager.GetRecentSystems(5).Select(s => s.ServiceName));
            // The count argument caps the list, so 1 returns only the newest system.
            Assert.Single(runtime.RecentSystemsManager.GetRecentSystems(1));

            var atStart = new RecentSystemsManager();
            // A new manager's InitialLoad reads the file written above and must give the same
            // order, compared by service guid.
            atStart.InitialLoad();
            Assert.Equal(new[] { TestSystem.GuiGuid, TestSystem.DevGuid }, atStart.InternalFilterRecentSystems(5).Select(s => s.ServiceGuid));
        }
    }
}
