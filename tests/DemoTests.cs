/*
 * Setting NWBC_DEMO_MODE_SHOW_LOCAL_CFG must make a new runtime add the local demo connection. Its
 * home node then comes first under the federated root, with two children and one group of two
 * links. A runtime built after the variable is cleared must have neither the demo runtime nor any
 * root children.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.app;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.runtime.implementation.demo;
using com.sap.nw.nwbc.util;
using Xunit;

namespace Nwbc.Tests
{
    public class DemoTests
    {
        [Fact]
        public async Task TheDemoWorkcentersJoinTheFederatedTreeOnlyWhenSwitchedOn()
        {
            ConsoleUiCallback ui;
            StringWriter output;
            Environment.SetEnvironmentVariable("NWBC_DEMO_MODE_SHOW_LOCAL_CFG", "true");
            try
            {
                FederatedRuntime runtime = TestSystem.NewRuntime(out ui, out output);
                Assert.Contains(CustomWorkcenters.LOCAL_DEMO, runtime.ActiveConnections);

                Node demo = (await runtime.GetFederatedVirtualRoot().GetChildren()).First();
                Assert.Equal("DEMO_HOME", demo.Id);
                Assert.Equal(new[] { "Client Information", "Order Entry" }, (await demo.GetChildren()).Select(n => n.DisplayName));
                Node orderEntry = (await demo.GetChildren())[1];
                Assert.True((orderEntry.CanvAppType & CanvasAppType.SAP_GUI) != 0);
                // The expected id is the Sha512 extension applied to "Demo ~ Order Entry".
                Assert.Equal("Demo ~ Order Entry".Sha512(), orderEntry.Id);
                Link links = (await demo.GetLinks()).Single();
                Assert.Equal(new[] { "Orders", "Customers" }, links.Children.Select(l => l.DisplayName));
                // Both links must carry distinct ids.
                Assert.Equal(2, links.Children.Select(l => l.Id).Distinct().Count());
            }
            finally
            {
                // Environment variables are process-wide, so this is cleared in finally to keep a
                // failed assertion from leaving demo mode on for later tests.
                Environment.SetEnvironmentVariable("NWBC_DEMO_MODE_SHOW_LOCAL_CFG", null);
            }

            FederatedRuntime plain = TestSystem.NewRuntime(out ui, out output);
            Assert.DoesNotContain(CustomWorkcenters.INSTANCE, plain.Runtimes);
            Assert.Empty(await plain.GetFederatedVirtualRoot().GetChildren());
        }
    }
}
