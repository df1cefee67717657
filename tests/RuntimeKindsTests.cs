/*
 * Exercises the kinds of connection the federated runtime handles: one built from simulated system
 * data, sub-connections made when a node points at another host or client, launchpad services
 * added to the landscape, a GUI system that logs on through the GUI program, and connections found
 * or made for shortcut files. Most tests start from TestSystem. LoggedOn gives a runtime already
 * online, and NewRuntime gives a runtime plus the ConsoleUiCallback and writer its output goes to.
 * Some state lives in static members such as HttpRuntime.INSTANCE, Landscape.Instance and
 * TestContentSimulator.UseSimulator, which the tests reset or restore where they rely on it.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.app;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.simulator;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.runtime.implementation.search;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.sapguiruntime.core;
using GuiScripting;
using Xunit;

namespace Nwbc.Tests
{
    public class RuntimeKindsTests
    {
        /// <summary>
        /// Builds a connection from two XML strings, a system-info document and a navigation tree.
        /// It expects the connection to report the base URL, to stay LOGGING_IN, to serve role R1
        /// and page N1, and to be registered with the shared HttpRuntime.
        /// </summary>
        [Fact]
        public async Task AConnectionBuiltOnTheSimulatorLoadsItsTreeFromIt()
        {
            // The baseUrl attribute is what the test expects back as connection.Url.
            const string systemInfo = "<systemInfo systemId='SIM' client='100' baseUrl='http://simulated.example/sap/bc/nwbc/'/>";
            // One role R1 holds one page N1, so the roles level returned by GetNavigationTree has
            // exactly one entry. FindNode looks N1 up by id and yields its title as DisplayName.
            const string tree = "<navigationTree><roles><node id='R1' title='Role'><node id='N1' title='Page' url='http://simulated.example/page' type='BACKEND'/></node></roles></navigationTree>";
            try
            {
                var connection = (HttpConnection)await FederatedRuntimeUtil.CreateConnection(systemInfo, tree);

                Assert.Equal("http://simulated.example/sap/bc/nwbc/", connection.Url);
                // The connection is expected to remain LOGGING_IN even though its tree can be read
                // below.
                Assert.Equal(ConnectionState.LOGGING_IN, connection.Status.State);
                Assert.Equal("R1", (await connection.GetNavigationTree()).Single().Id);
                Assert.Equal("Page", (await connection.FindNode("N1")).DisplayName);
                Assert.Contains(connection, HttpRuntime.INSTANCE.Connections);
            }
            finally
            {
                // Cleared in finally so that later tests do not read from the simulator, even when
                // an assertion above fails.
                TestContentSimulator.UseSimulator = false;
            }
        }

        /// <summary>
        /// A node whose URL names another host counts as remote navigation, and
        /// DetectRemoteNavigation yields a SubConnection for that host and client.
        /// </summary>
        [Fact]
        public async Task ANavigationToAnotherSystemGetsASubConnection()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            var node = new MutableNode(runtime.ActivePrimaryConnection, "Remote", "REMOTE", "http://otherhost:8000/sap/bc/page?sap-client=200&sap-language=DE", CanvasAppType.BACKEND);

            SubConnection sub = FederatedRuntimeUtil.DetectRemoteNavigation(new NavigationContext(node));

            Assert.Equal("http://otherhost:8000/nwbc?sap-client=200&sap-language=DE", sub.Url);
            Assert.Equal(ConnectionState.LOGGING_IN, sub.Status.State);
            // Detecting the same target again returns the same object, so sub-connections are
            // reused rather than duplicated.
            Assert.Same(sub, FederatedRuntimeUtil.DetectRemoteNavigation(new NavigationContext(node)));
            Assert.Contains(sub, runtime.SubConnections);
            var otherClient = new MutableNode(runtime.ActivePrimaryConnection, "Remote", "REMOTE", "http://otherhost:8000/sap/bc/page?sap-client=300&sap-language=DE", CanvasAppType.BACKEND);
            // Same host but client 300 instead of 200 gives a different sub-connection, so the
            // client is part of what tells them apart.
            Assert.NotSame(sub, FederatedRuntimeUtil.DetectRemoteNavigation(new NavigationContext(otherClient)));
            Session session = sub.CreateSession(node);
            // A session created on the sub-connection leads back to it through the runtime's
            // lookup by session id.
            Assert.Same(sub, runtime.FindSubConnectionBySessionId(session.Id));
            // SALES_LIST belongs to the logged-on system itself, so no sub-connection is made and
            // the result is null.
            Assert.Null(FederatedRuntimeUtil.DetectRemoteNavigation(new NavigationContext(await runtime.FindNodeById("SALES_LIST"))));
        }

        /// <summary>
        /// Appends two launchpad services that share the backend URL, reloads the landscape and
        /// checks both. flp logs on and supplies search and context lookup, and oss drives the new
        /// launchpad page node.
        /// </summary>
        [Fact]
        public async Task LaunchpadSystemsAreToldApartByTheirKind()
        {
            TestEnvironment.Init();
            TestSystem.WriteLandscape();
            string landscape = Path.Combine(TestEnvironment.ConfigFolder, LandscapeAccessor.FileName);
            string url = TestSystem.Backend.BaseUrl;
            // Inserting before the closing tag keeps the file well formed. The ampersand is
            // written as &amp; because the query sits inside an XML attribute.
            File.WriteAllText(landscape, File.ReadAllText(landscape).Replace("</Landscape>",
                "<Service kind='Fiori' uuid='flp' name='FLP' url='" + url + "' type='FIORI'/>" +
                "<Service kind='Fiori' uuid='oss' name='OSS' url='" + url + "?sap-client=000&amp;sap-language=EN' type='OSS'/></Landscape>"));
            // Reset so the runtime built next reads the edited file rather than the landscape
            // loaded before.
            await Landscape.Instance.ResetInstance();
            // The reader answers the logon prompts one line each: user demo, password welcome.
            var runtime = new FederatedRuntime(new ConsoleUiCallback(new StringReader("demo\nwelcome\n"), new StringWriter()));
            string page = url.Replace("/sap/bc/nwbc/", "/sap/bc/webdynpro/sap/orders");

            Connection flp = await runtime.ActivateConnection("flp", null);
            Assert.Equal(ConnectionState.ONLINE, flp.Status.State);
            // A page on the same host is expected to resolve by system context to the launchpad
            // connection.
            Assert.Same(flp, runtime.FindConnectionByContext(RuntimeContextKey.SystemContext, page));
            Assert.Contains(await runtime.GetSearchProviders(), p => p.DisplayName == "Enterprise Search");
            // The launchpad's navigation tree is searchable like a classic one, so "order" finds
            // Display Sales Order.
            Assert.Contains("Display Sales Order", await SearchTests.Search(new NavTreeSearchProvider(flp) { SortPriority = 1 }, "order"));

            runtime.ActivePrimaryConnection = runtime.FindConnectionById("oss");
            // For oss the new page keeps sap-client but drops sap-language. For example,
            // url?sap-client=000&sap-language=EN gives url?sap-client=000.
            Assert.Equal(url + "?sap-client=000", runtime.GetNewFioriPageNode().Url);
        }

        [Fact]
        public async Task AGuiSystemLogsOnThroughTheGuiProgramAndBecomesARecentSystem()
        {
            ConsoleUiCallback ui;
            StringWriter output;
            FederatedRuntime runtime = TestSystem.NewRuntime(out ui, out output);
            var gui = (SapGuiConnection)runtime.FindConnection("DEV GUI");

            // Activation by the GUI service id returns the connection already found by name.
            Assert.Same(gui, await runtime.ActivateConnection(TestSystem.GuiGuid, null));
            // Waits until the console callback signals that the GUI program has started, since the
            // session is read only after that.
            await ui.Started.Task;

            Assert.Equal(ConnectionState.ONLINE, gui.Status.State);
            Assert.Equal("DEV", gui.Session.SystemName);
            Assert.Equal("demo", gui.Session.User);
            Assert.Contains(runtime.RecentSystemsManager.GetRecentSystems(5), s => s.ServiceGuid == TestSystem.GuiGuid && s.ServiceName == "DEV GUI");
            // A fresh RecentSystemsManager also lists the system, so the entry outlives the
            // runtime's own manager instance.
            Assert.Contains(new RecentSystemsManager().GetRecentSystems(5), s => s.ServiceGuid == TestSystem.GuiGuid);
        }

        [Fact]
        public async Task AShortcutStartFindsItsSystemOrMakesATemporaryConnection()
        {
            ConsoleUiCallback ui;
            StringWriter output;
            FederatedRuntime runtime = TestSystem.NewRuntime(out ui, out output);
            // dev.sap names system DEV with client 000, which the test expects to match the
            // landscape's DEV GUI entry. qas.sap names QAS, for which a temporary connection has
            // to be made.
            string known = Path.Combine(TestEnvironment.Folder, "dev.sap");
            File.WriteAllText(known, "[System]\nName=DEV\nClient=000\n[User]\nName=demo\n[Function]\nCommand=VA01\n");
            string other = Path.Combine(TestEnvironment.Folder, "qas.sap");
            File.WriteAllText(other, "[System]\nName=QAS\nClient=200\n[User]\nName=tester\nLanguage=DE\n");

            Assert.Same(runtime.FindConnection("DEV GUI"), await runtime.FindOrCreateConnectionForSapShortcut(SapGuiRuntime.Instance, new SapShortcut(known)));
            Connection temporary = await runtime.FindOrCreateConnectionForSapShortcut(SapGuiRuntime.Instance, new SapShortcut(other));
            // The unknown system gets a temporary connection that carries the shortcut's system
            // name.
            Assert.True(temporary.IsTemporaryConnection);
            Assert.Equal("QAS", temporary.SystemId);
            // Asking again with the same file returns the same temporary connection instead of
            // adding another.
            Assert.Same(temporary, await runtime.FindOrCreateConnectionForSapShortcut(SapGuiRuntime.Instance, new SapShortcut(other)));
            var session = (GuiSession)runtime.GetSapGuiShortCutSession(other);
            // The session takes its user from the [User] section of the shortcut file.
            Assert.Equal("tester", session.User);
        }
    }
}
