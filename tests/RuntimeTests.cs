/*
 * Checks the federated runtime against the test system: its merged trees and node lookups, how
 * page URLs resolve, the special client pages for each kind of system, whitelist checks and their
 * trace, the ordered list of search providers, runtime events reaching the console user interface,
 * and the client version strings. Tests take either TestSystem.LoggedOn, a runtime already online
 * to DEV, or TestSystem.NewRuntime, a runtime not yet logged on plus the callback and writer that
 * collect its output.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.app;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.runtime.implementation.search;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using Xunit;

namespace Nwbc.Tests
{
    public class RuntimeTests
    {
        [Fact]
        public async Task TheFederatedTreesAndNodeLookupReachTheLoggedOnSystem()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            string orders = TestSystem.Backend.BaseUrl.Replace("/sap/bc/nwbc/", "/sap/bc/webdynpro/sap/orders");

            // The virtual root merges the system's roles in the order WC_SALES then WC_ADMIN.
            Assert.Equal(new[] { "WC_SALES", "WC_ADMIN" }, (await runtime.GetFederatedVirtualRoot().GetChildren()).Select(n => n.Id));
            Assert.False(await runtime.HasEmptyContent());
            Assert.Equal("Create Sales Order", (await runtime.FindNodeById("SALES_ORDERS")).DisplayName);
            // The menu, help and personalization trees each hold a single child for this system.
            Assert.Equal("MENU_LOGISTICS", (await (await runtime.GetMenuTree()).GetChildren()).Single().Id);
            Assert.Equal("HELP_DOC", (await (await runtime.GetHelpTree()).GetChildren()).Single().Id);
            Assert.Equal("PERS_WC", (await (await runtime.GetPersonalizationTree()).GetChildren()).Single().Id);
            Assert.Equal("MENU_VA03", (await runtime.GetNavigationNode("MENU_VA03", false)).Id);
            // An unknown id gives null rather than throwing.
            Assert.Null(await runtime.GetNavigationNode("NO_SUCH_NODE", false));

            // A page URL known to the tree resolves to its node SALES_LIST, whose one link group
            // holds Customer Master.
            Node resolved = await runtime.ResolveNavigationUrl(runtime.ActivePrimaryConnection, new SapNwbcUrl(orders));
            Assert.Equal("SALES_LIST", resolved.Id);
            Assert.Equal("Customer Master", (await resolved.GetLinks()).Single().Children.Single().DisplayName);
            // An unknown URL below a known page still resolves, to a generic node titled Business
            // Client that keeps the requested URL.
            Node unknown = await runtime.ResolveNavigationUrl(runtime.ActivePrimaryConnection, new SapNwbcUrl(orders + "/unknown"));
            Assert.Equal("Business Client", unknown.DisplayName);
            Assert.Equal(orders + "/unknown", unknown.Url);

            // The pair's key says whether the navigation stays out of history, and the value is
            // the node. For the index page both are set. For an unknown id the key is false and
            // the node is null.
            KeyValuePairAssert(await runtime.FindClientNode(ContentNodeEnum.GetString(ContentNode.IndexPage)), true, ContentNodeEnum.GetString(ContentNode.IndexPage));
            KeyValuePairAssert(await runtime.FindClientNode("NO_SUCH_NODE"), false, null);

            // With technical names on, the display name gains the technical name in parentheses,
            // so Sales becomes Sales (Z_SALES). Turning the setting off again gives the plain name
            // back.
            runtime.ShowTechnicalNames = true;
            Assert.Equal("Sales (Z_SALES)", (await runtime.FindNodeById("WC_SALES")).DisplayName);
            runtime.ShowTechnicalNames = false;
            Assert.Equal("Sales", (await runtime.FindNodeById("WC_SALES")).DisplayName);
        }

        /// <summary>
        /// Compares both halves of the result. The null-conditional lets a missing node match an
        /// expected null id instead of throwing.
        /// </summary>
        private static void KeyValuePairAssert(System.Collections.Generic.KeyValuePair<bool, Node> result, bool preventHistory, string nodeId)
        {
            Assert.Equal(preventHistory, result.Key);
            Assert.Equal(nodeId, result.Value?.Id);
        }

        [Fact]
        public async Task ThePagesOfTheClientAreBuiltForTheRightKindOfSystem()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();

            // With DEV as the primary connection there is an index page, a new-tab page limited to
            // web tables and an easy access page. There is no empty GUI page and no new launchpad
            // page.
            Assert.Equal("http://navtree.local/", runtime.GetIndexPageNode().Url);
            Assert.Equal(CanvasAppType.BACKEND_WEBTABLE_ONLY, runtime.GetNewTabPageNode().CanvAppType);
            Node easyAccess = runtime.GetEasyAccessPageNode();
            // Only the prefix of the easy access URL, up to ~transaction=SMEN, is fixed by the
            // test.
            Assert.StartsWith(TestSystem.Backend.BaseUrl.Replace("/sap/bc/nwbc/", "/sap/bc/gui/sap/its/webgui000;~sysid=DEV;~service=00?~transaction=SMEN"), easyAccess.Url);
            Assert.Null(runtime.GetEmptyGuiPageNode());
            Assert.Null(runtime.GetNewFioriPageNode());

            // Switching the primary connection to the GUI system makes the empty GUI page
            // available.
            runtime.ActivePrimaryConnection = runtime.FindConnection("DEV GUI");
            Node emptyGui = runtime.GetEmptyGuiPageNode();
            Assert.Equal("__EMPTY_GUI_PAGE__", emptyGui.Id);
            // The empty GUI page points at the web GUI with the connection's own name as sysid and
            // service 3131.
            Assert.Equal(TestSystem.Backend.BaseUrl.Replace("/sap/bc/nwbc/", "/sap/bc/gui/sap/its/webgui;~sysid=DEV GUI;~service=3131"), emptyGui.Url);
        }

        [Fact]
        public async Task TheWhitelistOfTheSystemDecidesWhichUrlsItsPagesOpen()
        {
            ConsoleUiCallback ui;
            StringWriter output;
            FederatedRuntime runtime = TestSystem.NewRuntime(out ui, out output);
            Connection dev = runtime.FindConnection("DEV");
            // Before logon a foreign URL is still accepted for DEV.
            Assert.True(Connection.CheckAgainstWhitelist(dev, "http://other.example/sap/bc/page"));
            // After logon the system's whitelist applies: its own host and about:blank pass, and
            // other.example fails.
            await runtime.ActivateConnection(TestSystem.DevGuid, null);
            string host = TestSystem.Backend.BaseUrl.Replace("/sap/bc/nwbc/", "");

            Assert.True(Connection.CheckAgainstWhitelist(dev, host + "/sap/bc/webdynpro/sap/orders"));
            Assert.True(Connection.CheckAgainstWhitelist(dev, "about:blank"));
            string trace = Path.Combine(TestEnvironment.Folder, "trace.log");
            // Verbose logging to the file named by NWBC_TRACE_FILE records the refused check, so
            // the trace text can be asserted. Both settings are restored in finally because
            // environment variables apply to the whole process.
            System.Environment.SetEnvironmentVariable("NWBC_TRACE_FILE", trace);
            Log.Level = System.Diagnostics.TraceLevel.Verbose;
            try
            {
                Assert.False(Connection.CheckAgainstWhitelist(dev, "http://other.example/sap/bc/page"));
            }
            finally
            {
                Log.Level = System.Diagnostics.TraceLevel.Error;
                System.Environment.SetEnvironmentVariable("NWBC_TRACE_FILE", null);
            }
            // The trace names the connection whose whitelist refused the URL.
            Assert.Contains("[Security] > SecurityUtil.IsUrlOkInternal connectionName=DEV", File.ReadAllText(trace));
            Assert.False(SecurityUtil.IsWhiteListEmpty(dev));
            // The GUI system has no whitelist while DEV has one, and asking for DEV a second time
            // gives the same answer.
            Assert.True(SecurityUtil.IsWhiteListEmpty(runtime.FindConnection("DEV GUI")));
            Assert.False(SecurityUtil.IsWhiteListEmpty(dev));
        }

        [Fact]
        public async Task TheSearchProvidersComeFromTheSystemTheClientAndTheLandscapeInTheirOrder()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            // The settings file gives DEV's transaction provider priority -1 and disables the
            // favorites provider for scope DEV.
            File.WriteAllText(Path.Combine(TestEnvironment.ConfigFolder, com.sap.nw.nwbc.settings.Settings.FileName),
                "<settings><setting scope='DEV' key='SP_SortPrio_DEV_TRANSACTION_DEV' value='-1'/>" +
                "<setting scope='DEV' key='SP_IsEnabled_Favorites and Recents_DEV' value='false'/></settings>");

            var providers = await runtime.GetSearchProviders();

            // Expected order: the system's own provider, Enterprise Search, favorites, the
            // navigation tree, then the landscape's Order Search.
            Assert.Equal(new[] { "DEV", "Enterprise Search", "Favorites and Recents", "Standard Navigation Items", "Order Search" },
                providers.Select(p => p.DisplayName));
            // Priorities come back as 0 to 4 in list order, so the -1 from the settings decides
            // the position but is not kept as a value.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, providers.Select(p => p.SortPriority));
            Assert.IsType<TransactionSearchProvider>(providers[0]);
            Assert.IsType<FavoritesSearchProvider>(providers[2]);
            Assert.IsType<NavTreeSearchProvider>(providers[3]);
            // The disabled setting reaches the favorites provider while the navigation tree
            // provider stays enabled.
            Assert.False(providers[2].IsEnabled);
            Assert.True(providers[3].IsEnabled);
            // Only the first four are checked as mixed-in; Order Search is left out of this
            // assertion.
            Assert.True(providers.Take(4).All(p => p.IsMixedIn));
            // Order Search wraps one classic search service of type BACKEND, has mnemonic o and is
            // bound to the primary connection.
            var custom = (ClassicCanvasSearchService)providers[4].Services.Single();
            Assert.Equal(CanvasAppType.BACKEND, custom.Type);
            Assert.Equal("o", providers[4].Mnemonic);
            Assert.Same(runtime.ActivePrimaryConnection, providers[4].Connection);
        }

        [Fact]
        public void TheRuntimeEventsReachTheUserInterface()
        {
            ConsoleUiCallback ui;
            StringWriter output;
            FederatedRuntime runtime = TestSystem.NewRuntime(out ui, out output);
            var session = new SessionId();
            int pressed = -1;

            // Each event is expected to print one console line, in call order.
            runtime.EvTitleChanged(session, "Orders");
            runtime.EvShowModalDialog(1, "Question", "Go on?", 3, ref pressed);
            // An empty hierarchy position prints nothing, so only the SALES_LIST call adds a
            // Highlight line.
            runtime.EvSetHierarchyPosition(session, "");
            runtime.EvSetHierarchyPosition(session, "SALES_LIST");
            runtime.EvGetFlpVersion("1.120");
            runtime.EvDemandLogOff("http://127.0.0.1/logoff");

            // The console callback answers the modal dialog by setting pressed from -1 to 0.
            Assert.Equal(0, pressed);
            Assert.Equal(new[] { "Title of " + session + ": Orders", "Question: Go on?", "Highlight SALES_LIST", "Launchpad version 1.120", "Logged off" },
                output.ToString().Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries));
            // The log-off demand prints Logged off and sets the LoggedOff signal.
            Assert.True(ui.LoggedOff.IsSet);
            // No start URL is known for a fresh session id, so null.
            Assert.Null(runtime.EvGetStartUrl(session));
        }

        [Fact]
        public void AnUnofficialBuildIsNoRelease()
        {
            ConsoleUiCallback ui;
            StringWriter output;
            FederatedRuntime runtime = TestSystem.NewRuntime(out ui, out output);

            // Without version data the runtime reports the "Inofficial Build" text, the full
            // version adds "Unknown Patch Level", and it does not count as a release build.
            Assert.Equal("Inofficial Build", runtime.ClientVersion);
            Assert.Equal("Inofficial BuildUnknown Patch Level", runtime.GetClientVersion());
            Assert.False(runtime.IsReleaseBuildVersion);

            // The instance is not stored, yet the static helpers then report its version, so
            // constructing a runtime is enough for them to pick it up.
            new VersionedRuntime("4.1", "");
            Assert.Equal("4.1", RuntimeUtil.GetClientVersion());
            Assert.Equal("4.1", FederatedRuntimeUtil.GetClientVersion());
            new VersionedRuntime("4.1.1234", "2");
            // Worked example: version 4.1.1234 with patch level 2 is reported as 4.1.2, so the
            // last component is replaced by the patch level. With an empty patch, 4.1 stays 4.1.
            Assert.Equal("4.1.2", RuntimeUtil.GetClientVersion());
        }

        /// <summary>
        /// Overrides the two version properties so the version logic can be driven without build
        /// data.
        /// </summary>
        private class VersionedRuntime : FederatedRuntime
        {
            private readonly string _version, _patch;

            /// <summary>
            /// The empty reader is enough because this runtime never prompts.
            /// </summary>
            public VersionedRuntime(string version, string patch) : base(new ConsoleUiCallback(new StringReader(""), new StringWriter()))
            {
                _version = version;
                _patch = patch;
            }

            public override string ClientVersion { get { return _version; } }

            public override string PatchLevel { get { return _patch; } }
        }
    }
}
