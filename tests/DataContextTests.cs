/*
 * Exercises one shared DataContextInternal through the facades that GetComFacade hands out, each
 * tied to an author made from a canvas or side-panel node. Facades over the same context see each
 * other's entries. The tests cover the namespace write rules, callbacks by method name after
 * publishChanges, the XML export and import, and the shell namespaces that SetCanvasNode fills and
 * clears on navigation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.runtime.implementation.datacontext.core;
using Xunit;

namespace Nwbc.Tests
{
    public class DataContextTests
    {
        /// <summary>
        /// A page's script object, called back by name.
        /// </summary>
        public class Subscriber
        {
            /// <summary>
            /// Replaced with a fresh source before the second wait, because a completed source
            /// cannot signal another call.
            /// </summary>
            public TaskCompletionSource<int> Called = new TaskCompletionSource<int>();
            public int Calls;

            public void OnChange()
            {
                Calls++;
                // TrySetResult does not throw when the source is already completed, so repeated
                // callbacks are harmless.
                Called.TrySetResult(Calls);
            }
        }

        /// <summary>
        /// Used as the author node by several tests; each test builds its own DataContextInternal,
        /// so no entries carry over between tests.
        /// </summary>
        private static readonly Node Page = new MutableNode(SyntheticRuntime.WEB_CONNECTION, "Page", "PAGE", "http://page.example/", CanvasAppType.HTML);

        private static IDataContext Facade(DataContextInternal context, Node node)
        {
            return context.GetComFacade(Author.ForCanvas(node), new CallbackExecutor());
        }

        [Fact]
        public void EntriesAreWrittenReadListedAndRemovedUnderTheNamespaceRules()
        {
            var context = new DataContextInternal();
            IDataContext page = Facade(context, Page);
            IDataContext other = Facade(context, new MutableNode(SyntheticRuntime.WEB_CONNECTION, "Other", "OTHER", "http://other.example/", CanvasAppType.HTML));

            // The page writes "sales" entries with "pageKey" as the fourth argument. Below, the
            // other facade can read them, but its write without that argument throws
            // UnauthorizedAccessException.
            page.write("order", "4711", "sales", "pageKey");
            page.write("customer", "ACME", "sales", "pageKey");
            other.write("shared", "1");

            Assert.Equal("4711", other.read("order", "sales"));
            Assert.Equal("1", page.read("shared"));
            Assert.Equal("ACME", page.entry("customer", "sales").value);
            Assert.Contains("sales", Enumerable.Range(0, page.listNamespaces().count).Select(i => page.listNamespaces().at(i)));
            Assert.Equal(2, page.listKeys("sales").count);
            Assert.Throws<UnauthorizedAccessException>(() => other.write("order", "0815", "sales"));
            // A namespace name that starts with a digit or holds a hyphen is rejected with
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => page.write("x", "y", "1sales"));
            Assert.Throws<ArgumentOutOfRangeException>(() => page.write("x", "y", "sa-les"));

            // Removal passes the same fourth argument as the writes, and the key count in "sales"
            // drops from 2 to 1.
            page.remove("order", "sales", "pageKey");
            Assert.Null(page.read("order", "sales"));
            Assert.Equal(1, page.listKeys("sales").count);
        }

        [Fact]
        public async Task ASubscriberIsCalledBackOnPublishedChangesUntilItUnsubscribes()
        {
            var context = new DataContextInternal();
            IDataContext page = Facade(context, Page);
            var subscriber = new Subscriber();

            // A name holding a semicolon is refused, while the padded " OnChange " below is
            // accepted and still reaches the method.
            Assert.Throws<ArgumentException>(() => page.subscribe("sales", "a; b", subscriber));
            page.subscribe("sales", " OnChange ", subscriber);
            page.write("order", "4711", "sales");
            page.publishChanges();

            // WhenAny returns whichever task ends first, so getting Called back means the callback
            // came within five seconds.
            Assert.Same(subscriber.Called.Task, await Task.WhenAny(subscriber.Called.Task, Task.Delay(5000)));
            page.unsubscribe("sales", " OnChange ", subscriber);
            subscriber.Called = new TaskCompletionSource<int>();
            page.write("order", "4712", "sales");
            page.publishChanges();
            // After unsubscribing, the one-second delay must win, so no callback reached the fresh
            // source.
            Assert.NotSame(subscriber.Called.Task, await Task.WhenAny(subscriber.Called.Task, Task.Delay(1000)));
        }

        [Fact]
        public void TheXmlExportIsReadBackAndAnEmptyNamespaceDoesNotSwallowTheNext()
        {
            var source = new DataContextInternal();
            IDataContext page = Facade(source, Page);
            page.write("order", "4711 & more", "sales");
            // A bracketed key with a comma, and a value with an ampersand, check that the export
            // escapes these characters and the import restores them.
            page.write("LAYOUT[A,B]", "x", "sales");
            var target = new DataContextInternal();
            IDataContext reader = Facade(target, Page);
            reader.write("old", "gone", "sales");

            // With false, the import replaces the target's contents, which is why "old" is gone
            // afterwards.
            reader.fromXml(page.toXml(), false);

            Assert.Equal("4711 & more", reader.read("order", "sales"));
            Assert.Equal("x", reader.read("LAYOUT[A,B]", "sales"));
            Assert.Null(reader.read("old", "sales"));

            // Imported with true, entries are merged, so "sales" survives. The empty "empty"
            // namespace must not absorb the next item, so "k" lands in "next".
            reader.fromXml("<NAMESPACES><item><NAME>empty</NAME><ENTRIES/></item><item><NAME>next</NAME><ENTRIES><item><NAME>k</NAME><VALUE>v</VALUE></item></ENTRIES></item></NAMESPACES>", true);
            Assert.Equal("v", reader.read("k", "next"));
            Assert.Equal("4711 & more", reader.read("order", "sales"));
            reader.fromXml("<values/>", true);
            Assert.Equal("v", reader.read("k", "next"));
        }

        [Fact]
        public async Task NavigationFillsTheShellNamespacesAndClearsWhatThePreviousPageLeft()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            Node orders = await runtime.FindNodeById("SALES_LIST");
            var context = new DataContextInternal();

            // Setting the canvas node fills the system and node namespaces from the node and its
            // connection.
            await context.SetCanvasNode(orders, orders.Url, false, IntPtr.Zero);
            IDataContext page = Facade(context, orders);
            page.write("order", "4711", "pagedata");
            Node panel = (await orders.GetSidePanelApplications())[1];
            context.GetComFacade(Author.ForSidepanel(panel), new CallbackExecutor()).write("note", "call back", "panel");
            Assert.Equal("call back", page.read("note", "panel"));

            Assert.Equal("DEV", page.read("id", context.NamespaceSystem));
            Assert.Equal("000", page.read("client", context.NamespaceSystem));
            Assert.Equal("ABAP", page.read("platform", context.NamespaceSystem));
            Assert.Equal("Sales Order List", page.read("text", context.NamespaceNode));

            Node users = await runtime.FindNodeById("ADMIN_USERS");
            // The second navigation clears what the previous page and its side panel wrote, and
            // reloads the node namespace for the new node.
            await context.SetCanvasNode(users, users.Url, false, IntPtr.Zero);

            Assert.Null(page.read("order", "pagedata"));
            Assert.Null(page.read("note", "panel"));
            Assert.Equal("User Maintenance", page.read("text", context.NamespaceNode));
            Assert.Equal("SU01", page.read("transaction", context.NamespaceNode));
        }
    }
}
