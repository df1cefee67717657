/*
 * Drives the favorites manager of a logged-on runtime against files in the configuration folder.
 * The tests cover converting the older NWBC.favorites file to BCFavorites.xml, reloads that keep
 * earlier state on a bad file, and edits saved and read back by a new logon. They also cover
 * resolving favorites to nodes, repairing stale node ids, mixing in the system's favorites,
 * imports and deleting the files. ListOfFavorites and WebFavoritesFolder are reached through the
 * class itself, so their contents are shared across managers. Each test therefore begins with
 * LoggedOnWithoutFavorites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.runtime.implementation.favorites;
using Xunit;

namespace Nwbc.Tests
{
    public class FavoritesTests
    {
        /// <summary>
        /// Favorites files sit in the configuration folder, so these tests write and delete files
        /// there.
        /// </summary>
        private static string FavoritesFolder
        {
            get { return TestEnvironment.ConfigFolder; }
        }

        private static async Task<FederatedRuntime> LoggedOnWithoutFavorites()
        {
            FederatedRuntime runtime = await TestSystem.LoggedOn();
            // Removes stored favorites files after logon, so the manager obtained next starts
            // without saved favorites.
            FavoritesManager.DeleteFavoriteFiles(true);
            return runtime;
        }

        private static IEnumerable<string> Names(IFolder folder)
        {
            // Cast throws InvalidCastException for any item that is not an IFavoriteBaseItem,
            // which fails the test instead of skipping it.
            return folder.Items.Cast<IFavoriteBaseItem>().Select(i => i.Name);
        }

        [Fact]
        public async Task TheManagerOfTheActiveSystemConvertsTheOlderFavoritesFile()
        {
            FederatedRuntime runtime = await LoggedOnWithoutFavorites();
            // Two older-format rows: one for client 000 of the logged-on system, one for client
            // 100. The &#10; entity is a line feed separating the folder levels Sales and Lists.
            File.WriteAllText(Path.Combine(FavoritesFolder, "NWBC.favorites"),
                "<favorites><favorite connection='DEV' client='000' user='demo' nodeId='SALES_LIST' caption='Orders' clientType='BACKEND' url='" +
                (await runtime.FindNodeById("SALES_LIST")).Url + "' type='ABAP' hierarchicalPath='Sales&#10;Lists'/>" +
                "<favorite connection='DEV' client='100' user='demo' nodeId='ADMIN_USERS' caption='Other client' clientType='BACKEND' url='u' type='ABAP' hierarchicalPath='Sales&#10;Lists'/></favorites>");

            // Getting the manager converts the older file, turning hierarchicalPath into nested
            // folders and writing BCFavorites.xml.
            FavoritesManager favorites = await runtime.GetFavoritesManager();

            // The root holds the three top folders in this fixed order.
            Assert.Equal(new[] { "System Favorites", "Web Favorites", "Favorites" }, Names(favorites.RootFavFolder));
            IFolder lists = favorites.SystemSelectionsRoot.GetFolderByName("Sales").GetFolderByName("Lists");
            Assert.Equal(new[] { "Orders" }, Names(lists));
            Assert.True(File.Exists(Path.Combine(FavoritesFolder, "BCFavorites.xml")));
            // GetFavorites returns only the client 000 favorite, although the client 100 row was
            // read as well.
            Assert.Equal("Orders", (await runtime.GetFavorites()).Single().Name);

            // a file that fails to parse leaves the favorites loaded before
            File.WriteAllText(Path.Combine(FavoritesFolder, "BCFavorites.xml"), "<SAPBCFavorites version='2.0'><Favorites>" +
                "<Favorite uuid='twice' name='One' nodeId='A' clientType='BACKEND' url='u' type='ABAP'/><Favorite uuid='twice' name='Two' nodeId='B' clientType='BACKEND' url='u' type='ABAP'/></Favorites></SAPBCFavorites>");
            // The duplicate uuid "twice" is what makes this file fail. The expected list is the
            // two rows converted before, including the client 100 one that GetFavorites left out.
            favorites.LoadFavorites(false, true);
            Assert.Equal(new[] { "Orders", "Other client" }, FavoritesManager.ListOfFavorites.Values.Select(f => f.Name));

            // a web favorite of a favorite the file does not hold is left out
            File.WriteAllText(Path.Combine(FavoritesFolder, "BCFavorites.xml"), "<SAPBCFavorites version='2.0'><Favorites>" +
                "<Favorite uuid='w1' name='Web' nodeId='SYNTH:1' clientType='HTML' url='http://www.example.com/' type='WEB'/></Favorites>" +
                "<WebFavorites><WebFavItem uuid='i0' favoriteId='gone'/><WebFavItem uuid='i1' favoriteId='w1'/></WebFavorites></SAPBCFavorites>");
            // The kept item is i1, whose favoriteId matches the uuid w1 of the one favorite the
            // file defines.
            favorites.LoadFavorites(false, true);
            Assert.Equal(new[] { "Web" }, FavoritesManager.WebFavoritesFolder.Items.Cast<IFavoriteBaseItem>().Select(i => i.Name));

            // a row of the oldest format whose child field is too short for a child id
            string child, parent, client, connection, user;
            bool parsed;
            // FederatedRuntimeUtil and RuntimeUtil must both accept the same row. The second call
            // also pins the connection to the text before the first '#'.
            FederatedRuntimeUtil.ParseOldFavoriteRow("DEV#1PARENT#0#a#b#c#d#e#f#g#h#Udemo", out child, out parent, out client, out connection, out user, out parsed);
            Assert.True(parsed);
            RuntimeUtil.ParseOldFavoriteRow("DEV#1PARENT#0#a#b#c#d#e#f#g#h#Udemo", out child, out parent, out client, out connection, out user, out parsed);
            Assert.True(parsed);
            Assert.Equal("DEV", connection);
        }

        [Fact]
        public async Task EditsAreSavedAnnouncedAndComeBackAfterARestart()
        {
            FederatedRuntime runtime = await LoggedOnWithoutFavorites();
            FavoritesManager favorites = await runtime.GetFavoritesManager();
            IFolder sales = favorites.SystemSelectionsRoot.AddFolder("Sales");
            IFolder admin = favorites.SystemSelectionsRoot.AddFolder("Admin");
            // A second folder with an existing name is not created, and null comes back.
            Assert.Null(favorites.SystemSelectionsRoot.AddFolder("Sales"));
            IFolderItem orders = sales.AddFavorite(await FavoritesManager.CreateFavorite(await runtime.FindNodeById("SALES_LIST")));
            IFolderItem create = sales.AddFavorite(await FavoritesManager.CreateFavorite(await runtime.FindNodeById("SALES_ORDERS")));
            IFolderItem users = admin.AddFavorite(await FavoritesManager.CreateFavorite(await runtime.FindNodeById("ADMIN_USERS")));
            admin.Name = "Administration";
            // Moves "create" ahead of "orders" inside Sales, which fixes the order checked after
            // the restart.
            Assert.True(create.InsertBefore(orders));
            // Moving users into Sales first means removing admin below drops no favorite.
            Assert.True(users.MoveTo(sales));
            // A folder cannot be moved into itself.
            Assert.False(sales.MoveTo(sales));
            Assert.True(admin.Remove());
            favorites.ExpandAll();
            favorites.CollapseAll();
            // CollapseAll after ExpandAll must leave folders collapsed.
            Assert.False(sales.Expanded);

            // The save follows MarkForSave with a delay, so the test waits 1.5 seconds before
            // reading the console output and logging on again.
            favorites.MarkForSave();
            await Task.Delay(1500);

            Assert.Contains("Changed FAVORITES (MODIFIED)", TestSystem.LastOutput.ToString());
            // The new logon reads the saved file. Admin was removed, so only Sales remains, with
            // User Maintenance after the two sales favorites.
            runtime = await TestSystem.LoggedOn();
            IFolder restarted = (await runtime.GetFavoritesManager()).SystemSelectionsRoot;
            Assert.Equal(new[] { "Sales" }, Names(restarted));
            Assert.Equal(new[] { "Create Sales Order", "Sales Order List", "User Maintenance" }, Names(restarted.GetFolderByName("Sales")));

            // saved while no system is logged on, the stored selections are written
            string file = Path.Combine(FavoritesFolder, "BCFavorites.xml");
            File.Delete(file);
            // The file was deleted first, so the Contains check below proves that this offline
            // save wrote it.
            TestSystem.TakeOffline(runtime);
            (await runtime.GetFavoritesManager()).SaveFavorites();
            Assert.Contains("Sales Order List", File.ReadAllText(file));
        }

        [Fact]
        public async Task AFolderWithoutFavoritesComesBackAfterARestart()
        {
            FederatedRuntime runtime = await LoggedOnWithoutFavorites();
            (await runtime.GetFavoritesManager()).SystemSelectionsRoot.AddFolder("Empty");
            (await runtime.GetFavoritesManager()).SaveFavorites();

            // The new logon reads the file saved above, and the folder must come back by name
            // though it holds nothing.
            runtime = await TestSystem.LoggedOn();
            Assert.Equal(new[] { "Empty" }, Names((await runtime.GetFavoritesManager()).SystemSelectionsRoot));
        }

        [Fact]
        public async Task AFavoriteResolvesToItsNode()
        {
            FederatedRuntime runtime = await LoggedOnWithoutFavorites();
            FavoritesManager favorites = await runtime.GetFavoritesManager();
            Favorite favorite = await FavoritesManager.CreateFavorite(await runtime.FindNodeById("SALES_LIST"));
            favorites.SystemSelectionsRoot.AddFavorite(favorite);
            // A node on the synthetic web connection; GetNode must give back a node on that same
            // connection object.
            Favorite web = await FavoritesManager.CreateFavorite(new MutableNode(SyntheticRuntime.WEB_CONNECTION, "Example", "SYNTH:1", "http://www.example.com/", CanvasAppType.HTML));
            // A node without a connection yields a favorite of ConnectionType.Default.
            Assert.Equal(ConnectionType.Default, (await FavoritesManager.CreateFavorite(new MutableNode(null, "Loose", "SYNTH:2", "http://loose.example/", CanvasAppType.HTML))).Type);
            favorites.WebFavoritesRoot.AddFavorite(web);

            Assert.Equal("SALES_LIST", (await FavoritesManager.GetNode(favorite.Uuid)).Id);
            Assert.Same(SyntheticRuntime.WEB_CONNECTION, (await FavoritesManager.GetNode(web.Uuid)).Connection);
            // AllActiveFavorites lists the system favorite, then the web favorite, in the order
            // they were added.
            Assert.Equal(new[] { favorite.Uuid, web.Uuid }, favorites.AllActiveFavorites.Select(f => f.Uuid));
            Assert.Equal("SALES_LIST", (await runtime.FindClientNode(favorite.NodeId)).Value.Id);
            // A Recent with an empty Url still resolves through its connection name and node id.
            var byName = new Recent { ConnectionName = "DEV", NodeId = "ADMIN_USERS", Url = "", DisplayName = "Users" };
            Assert.Equal("ADMIN_USERS", (await FavoritesManager.GetNode(byName)).Id);
        }

        [Fact]
        public async Task CheckAndRepairRebindsAMovedNodeAndReportsAnAmbiguousOne()
        {
            FederatedRuntime runtime = await LoggedOnWithoutFavorites();
            FavoritesManager favorites = await runtime.GetFavoritesManager();
            Favorite moved = await FavoritesManager.CreateFavorite(await runtime.FindNodeById("SALES_ORDERS"));
            // Only the node id is wrong; the url still belongs to SALES_ORDERS, and repair rebinds
            // the favorite by that url.
            moved.NodeId = "ADMIN_USERS";
            favorites.SystemSelectionsRoot.AddFavorite(moved);
            Favorite gone = await FavoritesManager.CreateFavorite(await runtime.FindNodeById("SALES_ORDERS"));
            gone.NodeId = "NO_SUCH_NODE";
            // With the url changed as well, no node matches. Repair keeps the favorite and
            // prefixes its node id with "QL:".
            gone.Url += "&gone";
            favorites.SystemSelectionsRoot.AddFavorite(gone);

            // True here; the ambiguous case below makes the same call return false.
            Assert.True(await favorites.CheckAndRepairFavorites());
            Assert.Equal("SALES_ORDERS", moved.NodeId);
            Assert.Equal("QL:NO_SUCH_NODE", gone.NodeId);

            // The SALES_LIST url matches two nodes, SALES_LIST and FAV_ORDERS, so there is no
            // single node to rebind to.
            Favorite ambiguous = await FavoritesManager.CreateFavorite(await runtime.FindNodeById("SALES_LIST"));
            ambiguous.NodeId = "ADMIN_USERS";
            favorites.SystemSelectionsRoot.AddFavorite(ambiguous);
            Dictionary<IFavorite, List<Node>> reported = null;
            // The handler keeps the reported map from each ambiguous favorite to its candidate
            // nodes.
            favorites.AmbiguousFavoritesFound += found => reported = found;
            Assert.False(await favorites.CheckAndRepairFavorites());
            Assert.Equal(new[] { "SALES_LIST", "FAV_ORDERS" }, reported[ambiguous].Select(n => n.Id));
        }

        [Fact]
        public async Task TheSystemsFavoritesMenuIsMixedInWhenTheConfigurationSaysSo()
        {
            // Both mix-in switches live on the shared NwbcConfig.INSTANCE, so they are switched on
            // here and off again in finally.
            NwbcConfig.INSTANCE.SetSinglePropertyValue(CfgEnums.MIXIN_SERVREMOTEFAV_INTONAVTREE, true, false);
#pragma warning disable 618
            NwbcConfig.INSTANCE.SetSinglePropertyValue(CfgEnums.MIXIN_SERVREMOTEFAV_INTOMENUTREE, true, false);
            try
            {
                FederatedRuntime runtime = await LoggedOnWithoutFavorites();
                FavoritesManager favorites = await runtime.GetFavoritesManager();

                Assert.Equal(new[] { "My Orders", "Reports" }, Names(favorites.EasyAccessRoot));
                IFolder monthly = favorites.EasyAccessRoot.GetFolderByName("Reports").GetFolderByName("Monthly");
                Assert.Equal(new[] { "Revenue Report", "Cost Report" }, Names(monthly));
                // With the navigation-tree switch on, the favorite nodes FAV_ORDERS and FAV_FOLDER
                // follow the two workcenters in the federated root.
                Assert.Equal(new[] { "WC_SALES", "WC_ADMIN", "FAV_ORDERS", "FAV_FOLDER" }, (await runtime.GetFederatedVirtualRoot().GetChildren()).Select(n => n.Id));
            }
            finally
            {
                NwbcConfig.INSTANCE.SetSinglePropertyValue(CfgEnums.MIXIN_SERVREMOTEFAV_INTOMENUTREE, false, false);
#pragma warning restore 618
                NwbcConfig.INSTANCE.SetSinglePropertyValue(CfgEnums.MIXIN_SERVREMOTEFAV_INTONAVTREE, false, false);
            }
        }

        [Fact]
        public async Task FavoritesAreImportedFromBrowsersTheSystemAndAnExportedFile()
        {
            FederatedRuntime runtime = await LoggedOnWithoutFavorites();
            FavoritesManager favorites = await runtime.GetFavoritesManager();
            string chrome = Directory.CreateDirectory(Path.Combine(TestEnvironment.Folder, "chrome")).FullName;
            // A bookmarks JSON file whose bar folder holds one url; it is imported as folder "Bar"
            // with favorite "Example".
            File.WriteAllText(Path.Combine(chrome, "Bookmarks"),
                "{\"roots\":{\"bookmark_bar\":{\"type\":\"folder\",\"name\":\"Bar\",\"children\":[{\"type\":\"url\",\"name\":\"Example\",\"url\":\"http://www.example.com/\"}]}}}");
            // The import gets the parent of Links. The Internet shortcut file in Links becomes a
            // favorite named after the file, without its extension.
            string ie = Directory.CreateDirectory(Path.Combine(TestEnvironment.Folder, "ie", "Links")).Parent.FullName;
            File.WriteAllText(Path.Combine(ie, "Links", "Intranet.url"), "[InternetShortcut]\r\nURL=http://intranet/\r\n");
            favorites.SystemSelectionsRoot.AddFavorite(await FavoritesManager.CreateFavorite(await runtime.FindNodeById("SALES_LIST")));
            favorites.SaveFavorites();
            string exported = Path.Combine(TestEnvironment.Folder, "exported.xml");
            // The saved file is copied so it can be imported as an exported file while the live
            // one stays in place.
            File.Copy(Path.Combine(FavoritesFolder, "BCFavorites.xml"), exported, true);

            var chromeFolder = new Folder { Name = "Chrome", Uuid = Guid.NewGuid().ToString() };
            Assert.True(await favorites.ImportFavorites(ImportType.Chrome, chrome, chromeFolder, favorites.WebFavoritesRoot));
            var ieFolder = new Folder { Name = "IE", Uuid = Guid.NewGuid().ToString() };
            Assert.True(await favorites.ImportFavorites(ImportType.IE, ie, ieFolder, favorites.WebFavoritesRoot));
            var systemFolder = new Folder { Name = "System", Uuid = Guid.NewGuid().ToString() };
            // The system import needs no path; it reads the system's own favorites tree, with the
            // same folders as the mix-in test above.
            Assert.True(await favorites.ImportFavorites(ImportType.EasyAccess, null, systemFolder, favorites.SystemSelectionsRoot));
            var fileFolder = new Folder { Name = "File", Uuid = Guid.NewGuid().ToString() };
            Assert.True(await favorites.ImportFavorites(ImportType.File, exported, fileFolder, favorites.SystemSelectionsRoot));

            Assert.Equal("Example", Names(chromeFolder.GetFolderByName("Bar")).Single());
            Assert.Equal("Intranet", Names(ieFolder.GetFolderByName("Links")).Single());
            Assert.Equal(new[] { "My Orders", "Reports" }, Names(systemFolder));
            Assert.Equal(new[] { "Revenue Report", "Cost Report" }, Names(systemFolder.GetFolderByName("Reports").GetFolderByName("Monthly")));
            Assert.Equal(new[] { "Sales Order List" }, Names(fileFolder));
            // The imported folder hangs under the root passed last, so Remove detaches it again
            // before the next import.
            Assert.Same(favorites.SystemSelectionsRoot, fileFolder.Parent);
            Assert.True(fileFolder.Remove());
            string repeated = Path.Combine(TestEnvironment.Folder, "repeated.xml");
            // Two Selection elements each hold a folder named Sales, and the import must merge
            // them into one folder with both favorites.
            File.WriteAllText(repeated, "<SAPBCFavorites><Favorites><Favorite uuid='1' name='Orders' url='http://dev.example/'/><Favorite uuid='2' name='Quotes' url='http://qas.example/'/></Favorites><Selections>" +
                "<Selection><Folder name='Sales'><Item favoriteId='1'/></Folder></Selection><Selection><Folder name='Sales'><Item favoriteId='2'/></Folder></Selection></Selections></SAPBCFavorites>");
            var repeatedFolder = new Folder { Name = "Repeated", Uuid = Guid.NewGuid().ToString() };
            Assert.True(await favorites.ImportFavorites(ImportType.File, repeated, repeatedFolder, favorites.SystemSelectionsRoot));
            Assert.Equal(new[] { "Orders", "Quotes" }, Names(repeatedFolder.GetFolderByName("Sales")));

            // An empty path and a missing file each make the import return false.
            Assert.False(await favorites.ImportFavorites(ImportType.Chrome, "", new Folder { Name = "None" }, favorites.WebFavoritesRoot));
            Assert.False(await favorites.ImportFavorites(ImportType.File, Path.Combine(TestEnvironment.Folder, "missing.xml"), new Folder { Name = "None" }, favorites.WebFavoritesRoot));
        }

        [Fact]
        public async Task TheFavoritesFilesCanBeDeleted()
        {
            FederatedRuntime runtime = await LoggedOnWithoutFavorites();
            (await runtime.GetFavoritesManager()).SaveFavorites();
            // An older-format file is added, so the delete must remove both kinds of file.
            File.WriteAllText(Path.Combine(FavoritesFolder, "NWBC.favorites"), "<favorites/>");

            Assert.True(FavoritesManager.DeleteFavoriteFiles(true));
            Assert.False(File.Exists(Path.Combine(FavoritesFolder, "BCFavorites.xml")));
            Assert.False(File.Exists(Path.Combine(FavoritesFolder, "NWBC.favorites")));
        }
    }
}
