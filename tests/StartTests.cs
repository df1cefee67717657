/*
 * Drives the program's start path end to end: Program.Start with a system name, id or URL, the
 * temporary connections made for start URLs, profile data kept from one start to the next, refusal
 * by configuration, and lookup of connections. Start is expected to return 0 on success and 1 on
 * failure and to write logon and error text to the writer it is given. Several tests pass the same
 * writer to the console callback and to Start, some wrapped in TextWriter.Synchronized, so both
 * outputs land in one text.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.app;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.runtime.implementation;
using Xunit;

namespace Nwbc.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task StartLogsOnWithTheRightPasswordAndPrintsTheFederatedTree()
        {
            TestEnvironment.Init();
            TestSystem.WriteLandscape();
            var output = new StringWriter();
            var ui = new ConsoleUiCallback(new StringReader("demo\nwelcome\n"), TextWriter.Synchronized(output));

            // Start is given the system by name. The reader supplies user demo and the right
            // password.
            Assert.Equal(0, await Program.Start("DEV", ui, output));

            string printed = output.ToString();
            Assert.Contains("Logged on to DEV", printed);
            // The printed tree shows each node with its id in brackets and two spaces of indent
            // per level.
            Assert.Contains("Sales  [WC_SALES]", printed);
            Assert.Contains("  Create Sales Order  [SALES_ORDERS]", printed);
            Assert.Equal(ConnectionState.ONLINE, FederatedRuntime.INSTANCE.FindConnection("DEV").Status.State);
            // A successful start stores the system's id as the last used system.
            Assert.Equal(TestSystem.DevGuid, NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.LAST_USED_SYSTEM_ID));
        }

        [Fact]
        public async Task AWrongPasswordIsShownAndLeavesTheSystemOffline()
        {
            TestEnvironment.Init();
            TestSystem.WriteLandscape();
            var output = new StringWriter();
            var ui = new ConsoleUiCallback(new StringReader("demo\nwrong\n"), output);

            // Start also accepts the landscape id. The wrong password makes it return 1.
            Assert.Equal(1, await Program.Start(TestSystem.DevGuid, ui, output));

            Assert.Contains("Error: Logon: Logon to DEV refused", output.ToString());
            // After the refused logon the connection is left OFFLINE.
            Assert.Equal(ConnectionState.OFFLINE, FederatedRuntime.INSTANCE.FindConnectionById(TestSystem.DevGuid).Status.State);
        }

        [Fact]
        public async Task AUrlStartMakesATemporaryConnectionOnceAndLogsOnThroughIt()
        {
            ConsoleUiCallback ui;
            StringWriter output;
            FederatedRuntime runtime = TestSystem.NewRuntime(out ui, out output);
            // The start URL names the backend with client 000 and user demo in its query.
            string url = "http://localhost:" + TestSystem.Backend.Port + "/sap/bc/nwbc/?sap-client=000&sap-user=demo";

            Connection temporary = runtime.GetOrCreateConnectionForStartup(url, new SapNwbcUrl(url));

            Assert.True(temporary.IsTemporaryConnection);
            // The temporary service takes its client from the URL's sap-client parameter.
            Assert.Equal("000", ((com.sap.nw.nwbc.config.ServiceLandscape.LandscapeServiceNwbc)temporary.LandscapeService).Client);
            // A second call with the same URL returns the same connection rather than adding
            // another.
            Assert.Same(temporary, runtime.GetOrCreateConnectionForStartup(url, new SapNwbcUrl(url)));
            Assert.Contains(temporary, runtime.TempConnections);
            await runtime.ActivateConnection(temporary.LandscapeService.GUID, null);
            Assert.Equal(ConnectionState.ONLINE, temporary.Status.State);
            // Upper-cased so the comparison does not depend on the letter case the system reports.
            Assert.Equal("DEMO", temporary.CurrentUser.ToUpperInvariant());
        }

        [Fact]
        public async Task AUrlStartUsesTheSystemOfThePageAndAKeptTemporaryConnectionStaysTemporary()
        {
            ConsoleUiCallback ui;
            StringWriter output;
            FederatedRuntime runtime = TestSystem.NewRuntime(out ui, out output);
            string page = TestSystem.Backend.BaseUrl.Replace("/sap/bc/nwbc/", "/sap/bc/webdynpro/sap/orders");
            string url = "http://localhost:" + TestSystem.Backend.Port + "/sap/bc/nwbc/?sap-client=000";

            // A page on a known system's host returns that system's connection, and no temporary
            // one is made.
            Assert.Same(runtime.FindConnection("DEV"), runtime.GetOrCreateConnectionForStartup(page, new SapNwbcUrl(page)));
            string kept = runtime.GetOrCreateConnectionForStartup(url, new SapNwbcUrl(url)).LandscapeService.GUID;

            // Resetting the landscape and building a new runtime shows the temporary service was
            // written out: the same URL gets back the same GUID, still marked temporary.
            await com.sap.nw.nwbc.config.ServiceLandscape.Landscape.Instance.ResetInstance();
            runtime = new FederatedRuntime(new ConsoleUiCallback(new StringReader("demo\nwelcome\n"), new StringWriter()));
            Connection again = runtime.GetOrCreateConnectionForStartup(url, new SapNwbcUrl(url));
            Assert.Equal(kept, again.LandscapeService.GUID);
            Assert.True(again.IsTemporaryConnection);
            await runtime.ActivateConnection(kept, null);
            Assert.Equal(ConnectionState.ONLINE, again.Status.State);
            // Logging on through a temporary connection does not make it the last used system.
            Assert.NotEqual(kept, NwbcConfig.INSTANCE.GetSinglePropertyValue(CfgEnums.LAST_USED_SYSTEM_ID));
        }

        [Fact]
        public async Task AFreshProfileKeepsTheFavoritesAndRecentSystemsOfOneStartForTheNext()
        {
            string profile = Directory.CreateDirectory(Path.Combine(TestEnvironment.Folder, "fresh-" + System.Guid.NewGuid().ToString("N"))).FullName;
            // Points XDG_CONFIG_HOME at a new folder so this start writes its profile files there
            // rather than into the shared test folder.
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", profile);
            try
            {
                TestEnvironment.Init();
                TestSystem.WriteLandscape();
                var output = new StringWriter();
                Assert.Equal(0, await Program.Start("DEV", new ConsoleUiCallback(new StringReader("demo\nwelcome\n"), TextWriter.Synchronized(output)), output));
                // Reading the recent systems here comes before the favorite is saved and the
                // recent systems file is checked.
                FederatedRuntime.INSTANCE.RecentSystemsManager.GetRecentSystems(5);
                FavoritesManager favorites = await FederatedRuntime.INSTANCE.GetFavoritesManager();
                favorites.SystemSelectionsRoot.AddFavorite(await FavoritesManager.CreateFavorite(await FederatedRuntime.INSTANCE.FindNodeById("SALES_LIST")));
                favorites.MarkForSave();
                // Gives the save requested by MarkForSave time to complete before the files are
                // read.
                await Task.Delay(1500);

                Assert.Contains(TestSystem.DevGuid, File.ReadAllText(Path.Combine(profile, "SAP", "NWBC", "SAPBCRecentSystems.xml")));
                FederatedRuntime next = await TestSystem.LoggedOn();
                // The next logged-on runtime reads the favorite saved by this one.
                Assert.Equal("Sales Order List", (await next.GetFavorites()).Single().Name);
            }
            finally
            {
                // Restores the folder the other tests expect as their profile.
                System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestEnvironment.Folder);
            }
        }

        [Fact]
        public async Task AStartOnAUrlItCannotReachOrReadShowsTheErrorAndEnds()
        {
            TestEnvironment.Init();
            TestSystem.WriteLandscape();
            var output = new StringWriter();
            var ui = new ConsoleUiCallback(new StringReader("demo\nwelcome\n"), TextWriter.Synchronized(output));

            Assert.Equal(1, await Program.Start("http://localhost:1/sap/bc/nwbc/", ui, output));
            Assert.Equal(1, await Program.Start("http://", ui, output));

            // Splitting on the error prefix and subtracting one counts its occurrences: one per
            // failed start.
            Assert.Equal(2, output.ToString().Split(new[] { "Error: Start: " }, System.StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void AUrlStartRefusedByTheConfigurationWritesNoTemporaryService()
        {
            // The program runs as a separate process against its own config folder, so its
            // configuration file affects nothing else.
            string config = Directory.CreateDirectory(Path.Combine(TestEnvironment.Folder, "refusing")).FullName;
            File.WriteAllText(Path.Combine(config, NwbcConfiguration.FileName),
                "<configuration><property name='ALLOW_TEMPORARY_CONNECTIONS' value='False' readonly='true'/></configuration>");
            TestSystem.WriteLandscape(config);

            // the message box holds the program until the user closes it; then it ends itself
            TestSystem.RunProgram(config, "http://localhost:" + TestSystem.Backend.Port + "/sap/bc/nwbc/", "demo\nwelcome\n", 5000);

            // With ALLOW_TEMPORARY_CONNECTIONS false and read-only, the URL start writes no
            // temporary service into Landscape.xml.
            Assert.DoesNotContain("temporary", File.ReadAllText(Path.Combine(config, "Landscape.xml")));

            // a host of no trusted zone is refused although temporary connections are allowed
            File.WriteAllText(Path.Combine(config, NwbcConfiguration.FileName),
                "<configuration><property name='ALLOW_TEMPORARY_CONNECTIONS' value='True' readonly='true'/></configuration>");
            TestSystem.RunProgram(config, "http://other.example:" + TestSystem.Backend.Port + "/sap/bc/nwbc/", "demo\nwelcome\n", 5000);
            Assert.DoesNotContain("temporary", File.ReadAllText(Path.Combine(config, "Landscape.xml")));
        }

        [Fact]
        public async Task ConnectionsAreFoundByNameIdUrlAndContext()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            Connection dev = runtime.FindConnection("DEV");
            string nodeUrl = TestSystem.Backend.BaseUrl.Replace("/sap/bc/nwbc/", "/sap/bc/nwbc/orders");

            // Once logged on, DEV is the primary connection and is found by name, by id, by a URL
            // below its base and by system context.
            Assert.Same(dev, runtime.ActivePrimaryConnection);
            Assert.Same(dev, runtime.FindConnectionById(TestSystem.DevGuid));
            Assert.Same(runtime.FindConnection("DEV GUI"), runtime.FindConnectionById(TestSystem.GuiGuid));
            // The synthetic web connection is found by id through its name.
            Assert.Same(SyntheticRuntime.WEB_CONNECTION, runtime.FindConnectionById(SyntheticRuntime.WEB_CONNECTION.Name));
            Assert.Same(dev, runtime.FindConnectionByUrl(nodeUrl));
            // A host that no connection serves gives null.
            Assert.Null(runtime.FindConnectionByUrl("http://other.example/sap/bc/nwbc/"));
            Assert.Same(dev, runtime.FindConnectionByContext(RuntimeContextKey.SystemContext, nodeUrl));
            Assert.Equal("DEV", RuntimeUtil.LastActiveConnectionName);
            // A URL on DEV's host is local, another host is remote, and a web GUI URL on the same
            // host is remote only when its sysid is not DEV.
            Assert.False(runtime.IsRemoteNavigation(nodeUrl));
            Assert.True(runtime.IsRemoteNavigation("http://other.example/page"));
            Assert.False(runtime.IsRemoteNavigation(TestSystem.Backend.BaseUrl.Replace("/sap/bc/nwbc/", "/sap/bc/gui/sap/its/webgui;~sysid=DEV")));
            Assert.True(runtime.IsRemoteNavigation(TestSystem.Backend.BaseUrl.Replace("/sap/bc/nwbc/", "/sap/bc/gui/sap/its/webgui;~sysid=QAS")));

            dev.SetStatus(ConnectionState.OFFLINE);
            // Setting the status OFFLINE leaves the last active connection name at DEV.
            Assert.Equal("DEV", RuntimeUtil.LastActiveConnectionName);
            TestSystem.TakeOffline(runtime);
            // After TakeOffline the context lookup finds no connection for DEV's URL.
            Assert.Null(runtime.FindConnectionByContext(RuntimeContextKey.SystemContext, nodeUrl));
        }
    }
}
