/*
 * Keeps an in-memory tree of favorites under one virtual root with three fixed subtrees (system,
 * web and easy-access/ABAP), fills it from the SQLite favorites tables and writes it back. Loading
 * clears a subtree and rebuilds it recursively from records sorted per parent id. Saving walks the
 * tree depth-first, gives each item a sort index from its position, and inserts or updates a
 * favorites record together with the linked URL, node and icon records. The root folders are
 * static fields, so all instances and the static helpers share one tree. Connection-state and
 * runtime-content events trigger reloads, and changes go out through the FavoritesChanged event
 * and a data-sync callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.data;
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.backend;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.runtime.implementation.favorites.Import;
using com.sap.nw.nwbc.runtime.implementation.favorites.Legacy;
using com.sap.nw.nwbc.runtime.implementation.history;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.sqlite.DataRecords;
using com.sap.nw.nwbc.util.sqlite.Tables;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.config;
using Task = System.Threading.Tasks.Task;
using UiTask = com.sap.nw.nwbc.uiutil.api.Task;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// Owns the shared favorites tree and its persistence; the tree is only valid after the
    /// asynchronous load started from the constructor has completed.
    /// </summary>
    public class FavoritesManager
    {
        /// <summary>
        /// Raised by UpdateFavorites with the manager itself as sender; it carries no detail of
        /// what changed.
        /// </summary>
        public delegate void FavoriteChangedEventHandler(object sender);

        /// <summary>
        /// Receives each favorite whose URL matched more than one backend node, mapped to the
        /// candidate nodes.
        /// </summary>
        public delegate void AmbiguousFavoritesFoundEventHandler(Dictionary<IFavorite, List<Node>> ambiguousFavorites);

        #region Members

        /// <summary>
        /// Parent of the three fixed root folders; it is never written to the database itself, only
        /// the children of its subtrees are.
        /// </summary>
        private static FavoriteFolder _virtualRoot;
        /// <summary>
        /// Fixed root for system favorites; its Id "0" is the parent id stored for its top-level
        /// records.
        /// </summary>
        internal static FavoriteFolder _systemFavoritesRootFolder;
        /// <summary>
        /// Fixed root for web favorites, whose records are stored with user and connection id -1.
        /// </summary>
        internal static FavoriteFolder _webFavoritesRootFolder;
        /// <summary>
        /// Fixed root for easy-access favorites, which may be rebuilt from the backend favorites
        /// menu instead of the database.
        /// </summary>
        private static FavoriteFolder _easyAccessFavoritesRootFolder;
        /// <summary>
        /// When set, temp-favorite deletion, repair and URL validation are skipped, persisting runs
        /// on the calling thread, and easy-access favorites are read from the database.
        /// </summary>
        internal static bool _isUnitTest;

        #endregion

        /// <summary>
        /// Builds the root folders synchronously; the favorites themselves arrive later through the
        /// asynchronous part of Init.
        /// </summary>
        public FavoritesManager()
        {
            Init();
        }

        /// <summary>
        /// Only the virtual root's item list is emptied; the three static root fields still
        /// reference their folders and contents.
        /// </summary>
        public void Dispose()
        {
            _virtualRoot.Items.Clear();
            SqliteWrapper.Instance.ConnectionStateChanged -= OnConnectionStateChanged;
            FederatedRuntime.INSTANCE.RuntimeContentChanged -= OnRuntimeContentChanged;
        }

        /// <summary>
        /// Events are subscribed before the roots exist, so a handler firing in between can reach
        /// the static fields while they are still being built.
        /// </summary>
        private void Init()
        {
            using (new Footprint())
            {
                SqliteWrapper.Instance.ConnectionStateChanged += OnConnectionStateChanged;
                FederatedRuntime.INSTANCE.RuntimeContentChanged += OnRuntimeContentChanged;

                InitRootFolder();

                // The fixed roots are shown expanded; this state is in memory only, because
                // WriteFavoritesToDatabase writes the roots' children but never the roots.
                SystemFavoritesRoot.Expanded = true;
                EasyAccessRoot.Expanded = true;
                WebFavoritesRoot.Expanded = true;

                // The async lambda runs as an Action: it executes up to its first incomplete await
                // and Init then returns, so the constructor finishes with empty subtrees that are
                // filled later.
                new Action(async () =>
                {
                    // The active service id and name must be set first, because GetNode and
                    // CheckAndRepairFavorites look up connections by them.
                    await InitActiveConnection();

                    if (!_isUnitTest)
                    {
                        await SqliteWrapper.Instance.Favorites.DeleteTempFavorites(FavoritesRootType.ABAP.ToString());
                    }

                    await CollectFavoritesForActiveConnection();
                })();
            }
        }

        /// <summary>
        /// All three fixed roots get Id "0", so their top-level records share parent id "0" and are
        /// told apart only by the root type stored with them.
        /// </summary>
        private void InitRootFolder()
        {
            _virtualRoot = new FavoriteFolder() { IsRoot = true };

            _systemFavoritesRootFolder = (FavoriteFolder)_virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_SYSTEM_FAVORITES_MENU));
            _systemFavoritesRootFolder.Id = "0";
            _systemFavoritesRootFolder.RootType = FavoritesRootType.SYSTEM;

            _webFavoritesRootFolder = (FavoriteFolder)_virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_WEB_FAVORITES_MENU));
            _webFavoritesRootFolder.Id = "0";
            _webFavoritesRootFolder.RootType = FavoritesRootType.WEB;

            _easyAccessFavoritesRootFolder = (FavoriteFolder)_virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_ABAP_FAVORITES_MENU));
            _easyAccessFavoritesRootFolder.Id = "0";
            _easyAccessFavoritesRootFolder.RootType = FavoritesRootType.ABAP;
        }

        /// <summary>
        /// Leaves ActiveServiceId and ActiveServiceName at their previous values when the database
        /// connection is invalid or no record exists for the active connection id.
        /// </summary>
        private async Task InitActiveConnection()
        {
            if (SqliteWrapper.Instance.IsValidConnection)
            {
                var connRec = await SqliteWrapper.Instance.Connections.GetRecordForConnection(SqliteWrapper.Instance.ActiveConnectionId);
                if (connRec != null)
                {
                    ActiveServiceId = connRec.ServiceId;
                    ActiveServiceName = connRec.Name;
                }
            }
        }

        /// <summary>
        /// The order matters: service id and name, then the reload, then the repair, which needs
        /// both the id and a filled tree, and finally the FavoritesChanged notification.
        /// </summary>
        private void OnConnectionStateChanged()
        {
            new Action(async () =>
            {
                await InitActiveConnection();
                await CollectFavoritesForActiveConnection();
                await CheckAndRepairFavorites();
                UpdateFavorites(false);
            })();
        }

        /// <summary>
        /// Same reload as on a connection change but without the repair; ABAP temp favorites are
        /// deleted first, as in Init.
        /// </summary>
        private void OnRuntimeContentChanged(object sender, EventArgs e)
        {
            new Action(async () =>
            {
                if (!_isUnitTest)
                {
                    await SqliteWrapper.Instance.Favorites.DeleteTempFavorites(FavoritesRootType.ABAP.ToString());
                }
                await CollectFavoritesForActiveConnection();
                UpdateFavorites(false);
            })();
        }

        #region Properties

        /// <summary>
        /// Static, so GetNode, CheckAndRepairFavorites and every instance read the same values;
        /// connection lookups try the id first and then fall back to this name.
        /// </summary>
        internal static string ActiveServiceName { get; set; }
        internal static string ActiveServiceId { get; set; }

        /// <summary>
        /// The virtual root; its Items hold the three fixed root folders.
        /// </summary>
        public IFavoriteFolder RootFavFolder
        {
            get { return _virtualRoot; }
        }
        public IFavoriteFolder SystemFavoritesRoot
        {
            get { return _systemFavoritesRootFolder; }
        }
        public IFavoriteFolder WebFavoritesRoot
        {
            get { return _webFavoritesRootFolder; }
        }
        public IFavoriteFolder EasyAccessRoot
        {
            get { return _easyAccessFavoritesRootFolder; }
        }



        #endregion

        #region PublicMethods

        /// <summary>
        /// Returns favorite items from the tree in depth-first order, but only those whose Id
        /// appears among the database records of the active connection.
        /// </summary>
        public static async Task<List<FavoriteItem>> GetAllActiveFavoriteItems()
        {
            using (new Footprint())
            {
                var list = new List<FavoriteItem>();

                var listFavRec = (List<FavoritesRecord>)await SqliteWrapper.Instance.Favorites.GetSortedFavoritesForActiveConnection(true, false);

                // Keys the records by FavoriteId for fast membership tests; a duplicate FavoriteId
                // in the list makes ToDictionary throw.
                var dictFavRecords = listFavRec.ToDictionary(key => key.FavoriteId, value => value);

                // Tree items without a matching record are dropped, and records without a tree
                // item are not returned.
                CollectFavoriteItemsFromRoot(_virtualRoot, dictFavRecords, ref list);

                return list;
            }
        }


        /// <summary>
        /// Builds a new, not yet persisted item with a fresh GUID id from a navigation node, and
        /// works out its URL from the node, an optional postbody and an optional start URL.
        /// </summary>
        public static async Task<FavoriteItem> CreateFavoriteItem(Node node, string startUrl = null, bool overrideWithIntent = false, Postbody postbody = null)
        {
            using (new Footprint())
            {
                // A null node gives null, which the easy-access builders check for and then skip
                // the node.
                if (node == null)
                {
                    Log.Debug("Skipping: node is null");
                    return null;
                }

                var logStartUrl = startUrl.IsSet() ? startUrl : "";
                Log.Verbose("Incoming parameters for CreateFavoriteItem are node.Url = " + node.Url + " and startUrl = " + logStartUrl);

                var favItem = new FavoriteItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = node.DisplayName,
                    Type = node.Connection.Type,
                    NodeId = node.Id,
                    CanvasAppType = node.CanvAppType
                };

                Node backendNode = null;
                // Ids with these prefixes, content-node ids and WEF_RUNTIME connections are not
                // looked up in the backend; GetNode treats the same ids as MutableNodes.
                if (!(favItem.NodeId.StartsWith("QL:") || favItem.NodeId.StartsWith("OBN:") || favItem.NodeId.StartsWith("mutable#") || favItem.NodeId.StartsWith("SYNTH:")
                    || ContentNodeEnum.IsEqual(favItem.NodeId) || favItem.Type == ConnectionType.WEF_RUNTIME || node.Connection == null))
                {
                    backendNode = await node.Connection.Backend.FindNode(node.Id);
                }

                var url = node.Url;
                if (postbody.IsSet() && url.IsSet())
                {
                    var fragment = "";
                    var hashIndex = url.IndexOf('#');
                    if (hashIndex > 0)
                    {
                        fragment = url.Substring(hashIndex);
                        url = url.Substring(0, hashIndex);
                    }
                    var separator = url.IndexOf('?') > 0 ? '&' : '?';
                    url = url + separator.ToString();
                    url += postbody?.ToString();
                    url += fragment;
                }

                // A backend node found by id replaces the whole URL, including any appended
                // postbody; otherwise session parameters are removed from the node URL.
                if (backendNode != null)
                {
                    url = backendNode.Url;
                }
                else
                {
                    UrlTools.RemoveSessionParams(ref url);
                }

                // The start URL takes precedence in this order: an FLP transaction view sets both
                // the URL and the canvas type, an explicit intent override sets the URL, and
                // GUI_WEB nodes without a postbody may only get a new host.
                if (startUrl.IsSet() && startUrl.Contains(FlpUtil.EpFlpTransactionViewPrefix))
                {
                    favItem.CanvasAppType = CanvasAppType.GA_FLP_TRANSACTION;
                    url = startUrl;
                }
                else if (startUrl.IsSet() && overrideWithIntent)
                {
                    url = startUrl;
                }
                else if (startUrl.IsSet() && node.CanvAppType == CanvasAppType.GUI_WEB && !postbody.IsSet())
                {
                    try
                    {
                        var nodeUri = new Uri(url);
                        var startUri = new Uri(startUrl);
                        if (nodeUri.Host != startUri.Host)
                        {
                            var activeConnUri = new Uri(RuntimeServices.Connections.ActiveConnection.Url);
                            if (startUri.Host != activeConnUri.Host)
                            {
                                Log.Verbose("Host of startUrl (" + startUri.Host + ") differs from nodeUrl (" + nodeUri.Host + ") and also active connection host (" + activeConnUri.Host + ")");
                                var uriBuilder = new UriBuilder(nodeUri) { Host = startUri.Host, Port = startUri.Port };
                                url = uriBuilder.Uri.ToString();
                                Log.Verbose("Changed host of nodeUrl to host of startUrl to get actual gui parameters but with host of start URL => " + url);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Log.Warn("Exception occurs in CreateFavorite when try to check hosts of node, start and activeConnection Url. Leave nodeUrl as it is - " + url);
                    }
                }

                favItem.Url = url;
                favItem.IsUsed = false;

                var postbodyString = postbody != null ? postbody.AsStringQuery : "";
                // The proof sample, built from URL, canvas type and postbody, helps find an
                // existing history URL record; when one exists, its favicon fields are copied to
                // the item, otherwise they stay unset.
                var proofSample = HistoryManager.GetProofSampleFromUrl(favItem.Url, favItem.CanvasAppType, postbodyString);

                var urlRecord = await HistoryManager.TryGetExistingUrlRecord(favItem.Url, proofSample, favItem.CanvasAppType, true);
                if (urlRecord != null)
                {
                    var urlIconRecord = await SqliteWrapper.Instance.FavIcons.GetRecordForId(urlRecord.FavIconId);
                    if (urlIconRecord != null)
                    {
                        favItem.FavIconBase64 = urlIconRecord.Base64;
                        favItem.FavIconPath = urlIconRecord.IconPath;
                        favItem.FavIconIsResourceKey = urlIconRecord.IsResourceKey;
                    }
                }

                Log.Verbose(string.Format("Favorite item which will be persisted: {0}", favItem));
                return favItem;
            }
        }

        /// <summary>
        /// Sets Expanded on every folder from the virtual root downwards; UpdateFolder writes only
        /// folders that already have a record.
        /// </summary>
        public void ToggleAllFolders(bool expand)
        {
            ToggleFolder(_virtualRoot, expand);

            UpdateFavorites(false);
        }

        /// <summary>
        /// Database rows go first, recursively for a folder, and the item is then detached from the
        /// tree. FavoritesChanged fires only if the item was found in the tree, while the sync
        /// command is always sent.
        /// </summary>
        public void RemoveFavorite(IFavoriteItem favItem)
        {
            if (favItem == null)
            {
                return;
            }

            if (favItem is IFavoriteFolder)
            {
                RemoveFolderAndContentFromDb(favItem as IFavoriteFolder);
            }
            else
            {
                RemoveFavRecFromDb(favItem.Id);
            }

            if (InternalRemoveFavoriteFromRoot(favItem, _virtualRoot))
            {
                UpdateFavorites(false);
            }

            SendFavoritesChangedCmd(false);
        }

        /// <summary>
        /// Needs both a stored record and a matching tree item; the item returned is the live tree
        /// object, so any change made to it changes the tree.
        /// </summary>
        public static async Task<IFavoriteItem> GetFavoriteItem(string favoriteId)
        {
            using (new Footprint(null, "FavoriteId=", favoriteId))
            {
                IFavoriteItem favItem = null;

                var favRecord = await SqliteWrapper.Instance.Favorites.GetFavorite(favoriteId);
                if (favRecord != null)
                {
                    InternalGetFavoriteItem(favoriteId, _virtualRoot, ref favItem);
                }

                return favItem;
            }
        }

        /// <summary>
        /// Resolves a stored favorite to a navigation node. Plain-URL style ids and web favorites
        /// become a MutableNode on the synthetic web connection or on the active connection; other
        /// ids are looked up in the backend of the connection found by service id or, failing that,
        /// by name.
        /// </summary>
        public static async Task<Node> GetNode(string favoriteId)
        {
            using (new Footprint(null, "FavoriteId=", favoriteId))
            {
                Node node = null;

                var favRec = await SqliteWrapper.Instance.Favorites.GetFavorite(favoriteId);

                if (favRec == null)
                {
                    Log.Warn("FavoriteId (" + favoriteId + ") not found in Favorites table");
                    return null;
                }

                // Builds the item straight from the record, not from the tree, so this works even
                // when the tree isn't loaded yet.
                var favItem = await CreateFavoriteItemFromRecord(favRec);

                if (favItem == null || !favItem.NodeId.IsSet())
                {
                    Log.Warn("Favorite cannot be created from favorite record with " + favoriteId + ".");
                    return null;
                }

                Log.Verbose("Found favorite with name: " + favItem.Name + " and node Id: " + favItem.NodeId);

                if (favItem.NodeId.StartsWith("QL:") || favItem.NodeId.StartsWith("OBN:") || favItem.NodeId.StartsWith("mutable#") || favItem.NodeId.StartsWith("SYNTH:")
                    || ContentNodeEnum.IsEqual(favItem.NodeId) || favItem.RootType == FavoritesRootType.WEB)
                {
                    // Hint : it could be checked the following way alternatively : favItem.CanvasAppType == CanvasAppType.GA_URL
                    Connection conn = (ActiveServiceName == SyntheticRuntime.WEB_CONNECTION.Name) || favItem.RootType == FavoritesRootType.WEB ?
                        SyntheticRuntime.WEB_CONNECTION : null;

                    // The active connection is used only when its landscape GUID equals
                    // ActiveServiceId or its name equals ActiveServiceName, so it must belong to
                    // the service the favorites were loaded for.
                    if (conn == null)
                    {
                        var activeConn = RuntimeServices.Connections.ActiveConnection;

                        if (activeConn != null && (((ILandscapeItem)activeConn.LandscapeService).GUID == ActiveServiceId || activeConn.Name == ActiveServiceName))
                        {
                            conn = activeConn;
                        }
                    }
                    else
                    {
                        Log.Verbose("Detected favorite (" + favItem.NodeId + ") as pure web content. Using synthetic runtime web connection !!! => no window.external");
                    }

                    if (conn == null)
                    {
                        Log.Warn("No suitable connection found. Not possible to rsolve the favorites node Id.");
                        return null;
                    }

                    //find node for favorite
                    node = new MutableNode(conn, favItem.Name, favItem.NodeId, favItem.Url, favItem.CanvasAppType);
                }
                else
                {
                    // find connection for favorite
                    Connection con = RuntimeServices.Connections.FindConnectionById(ActiveServiceId);
                    if (con == null)
                        con = RuntimeServices.Connections.FindConnection(ActiveServiceName);
                    //find node for favorite
                    if (con != null)
                        node = await con.Backend.FindNode(favItem.NodeId);
                }

                if (node != null)
                {
                    // Both flags are set on the node that is returned, whether it was freshly
                    // built or found in the backend.
                    node.IsEasyAccessFavorite = favItem.RootType == FavoritesRootType.ABAP;
                    node.IsFavorite = true;
                }

                if (node != null)
                {
                    Log.Verbose("Found or created node for favorite: " + node.ToString());
                }
                else
                {
                    Log.Warn("No suitable node found for given favorite ID !!!");
                }

                return node;
            }
        }

        /// <summary>
        /// Returns the AND of the file deletion (when requested) and the table deletion; any
        /// exception gives false. The in-memory tree is left as it is.
        /// </summary>
        public static async Task<bool> DeleteAllFavorites(bool includingFiles)
        {
            var retVal = true;

            try
            {
                if (includingFiles)
                {
                    retVal &= FavoritesConverter.DeleteAllFiles();
                }

                var success = await SqliteWrapper.Instance.DeleteFromTable(SqliteWrapper.Instance.Favorites.Table);
                retVal &= success;

                SendFavoritesChangedCmd(false);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Delete all favorites");
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// NWBC specific method. Just for now
        /// </summary>
        /// <param name="favorite"></param>
        /// <returns></returns>
        public static async Task<Node> GetNode(IBaseLink favorite)
        {
            // Resolves a favorite link that brings its own connection name, service id and type,
            // so unlike the string overload it doesn't rely on ActiveServiceId and
            // ActiveServiceName.
            Node retVal = null;

            // Content-node ids are not tested here; instead a link whose connection name is the
            // synthetic web connection's name always takes the MutableNode path.
            if (favorite.NodeId.StartsWith("QL:") || favorite.NodeId.StartsWith("OBN:") || favorite.NodeId.StartsWith("mutable#") || favorite.NodeId.StartsWith("SYNTH:")
                || favorite.ConnectionName == SyntheticRuntime.WEB_CONNECTION.Name)
            {
                // A WEF_RUNTIME link also selects the synthetic web connection; otherwise the
                // active connection is used only if its name equals the link's connection name.
                var conn = favorite.ConnectionName == SyntheticRuntime.WEB_CONNECTION.Name || favorite.Type == ConnectionType.WEF_RUNTIME
                    ? SyntheticRuntime.WEB_CONNECTION : null;
                //==> no window.external present. Directly switch to pure synthetic runtime web connction
                if (conn == null)
                {
                    var activeConn = RuntimeServices.Connections.ActiveConnection;
                    if (activeConn != null && activeConn.Name == favorite.ConnectionName)
                    {
                        conn = activeConn;
                    }
                }
                else
                {
                    Log.Verbose("Detected favorite (" + favorite.NodeId + ") as pure web content. Using synthetic runtime web connection !!! => no window.external");
                }

                if (conn == null)
                {
                    return null;
                }

                retVal = new MutableNode(conn, favorite.DisplayName, favorite.NodeId, favorite.Url, favorite.CanvasAppType);
            }
            else if (!favorite.NodeId.StartsWith(FavfolderPrefix))
            {
                var con = RuntimeServices.Connections.FindConnectionById(favorite.ServiceId);
                // The fallback looks the connection up by its name.
                if (con == null)
                    con = RuntimeServices.Connections.FindConnection(favorite.ConnectionName);

                if (con != null)
                {
                    var node = await con.Backend.FindNode(favorite.NodeId);
                    retVal = node;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Updates in memory only the icon of each tree favorite that references the URL id;
        /// nothing is persisted here. FavoritesChanged fires once after the loop if any record was
        /// found.
        /// </summary>
        public void FavIconChanged(long urlId)
        {
            //get all records that reference the urlId (there can be several different favorites referencing the same url - hence it is a loop)
            new Action(async () =>
            {
                var listFavRecords = await SqliteWrapper.Instance.Favorites.GetFavoritesForActiveConnectionByUrlId(urlId);
                if (listFavRecords.Count > 0)
                {
                    foreach (var favRec in listFavRecords)
                    {
                        // GetFavoriteItem returns the live tree object, so assigning the icon
                        // fields below changes what the UI shows next.
                        var favorite = await GetFavoriteItem(favRec.FavoriteId);
                        if (favorite == null)
                        {
                            continue;
                        }

                        var urlRecord = await SqliteWrapper.Instance.Urls.GetRecordForUrl(urlId, true);
                        favorite.FavIconBase64 = urlRecord.sJoinedFavIconBase64;
                        favorite.FavIconPath = urlRecord.sJoinedFavIconPath;
                        favorite.FavIconIsResourceKey = urlRecord.sJoinedFavIconIsResourceKey;
                    }
                    UpdateFavorites(false);
                }
            })();
        }

        /// <summary>
        /// Checks each stored favorite of the active connection against the backend navigation tree
        /// and re-points it when its node or URL no longer fits. Returns true when favorites
        /// changed and were queued for saving.
        /// </summary>
        public async Task<bool> CheckAndRepairFavorites()
        {
            if (_isUnitTest)
            {
                return false;
            }

            bool favoritesChanged = false;
            var ambiguousFavorites = new Dictionary<IFavorite, List<Node>>();

            Connection connection = RuntimeServices.Connections.FindConnectionById(ActiveServiceId);

            if (connection is null)
            {
                connection = RuntimeServices.Connections.FindConnection(ActiveServiceName);
            }

            // Without a connection found by id or name nothing is checked and the result is false.
            if (connection is null)
            {
                return favoritesChanged;
            }

            //get all favs ==> for now including the ABAP ones
            var allFavorites = await GetAllActiveFavoriteItems();
            foreach (var favorite in allFavorites)
            {
                // Plain-URL ids, GA_URL and WEF_RUNTIME favorites and all ABAP favorites skip the
                // check because they don't point to a backend node.
                if (!favorite.NodeId.IsSet() ||
                    favorite.NodeId.StartsWith("QL:") ||
                    favorite.NodeId.StartsWith("OBN:") ||
                    favorite.NodeId.StartsWith("mutable#") ||
                    favorite.NodeId.StartsWith("SYNTH:") ||
                    ContentNodeEnum.IsEqual(favorite.NodeId) ||
                    favorite.CanvasAppType == CanvasAppType.GA_URL ||
                    favorite.Type == ConnectionType.WEF_RUNTIME ||
                    favorite.RootType == FavoritesRootType.ABAP)
                {
                    continue;
                }

                var node = await connection.Backend.FindNode(favorite.NodeId);

                if (node != null)
                {
                    // The node still exists but no longer matches the favorite's canvas type and
                    // URL, so another node that does match is looked for.
                    if (!node.Matches(favorite.CanvasAppType, favorite.Url))
                    {
                        var matchingNodes = connection.Backend.FindMatchingNodes(favorite.CanvasAppType, favorite.Url);
                        if (matchingNodes.Count > 0)
                        {
                            string log = "Favorite '" + favorite.Name + "': URL didn't match node '" + node.Id + "'. ";
                            // A single match is assigned directly; several matches are collected
                            // so the user can choose through AmbiguousFavoritesFound.
                            if (matchingNodes.Count == 1)
                            {
                                favorite.NodeId = matchingNodes[0].Id;
                                log = log + "Assigned matching node '" + favorite.NodeId + "'.";
                            }
                            else
                            {
                                ambiguousFavorites.Add(favorite, matchingNodes);
                                log = log + "Found several matching nodes. Let user choose later.";
                            }
                            Log.Warn(log);
                        }
                        else
                        {
                            // With no other match, an unchanged canvas type only takes over the
                            // node's current URL; a changed type prefixes "QL:", so "X" becomes
                            // "QL:X", which later checks skip and GetNode resolves as a
                            // MutableNode.
                            if (favorite.CanvasAppType == node.CanvAppType)
                            {
                                // Create favorite again if no new nodeId found BUT canvasAppType still is the same but only the URL is outdated
                                favorite.Url = node.Url;
                            }
                            else
                            {
                                // Create favorite again if no new nodeId found
                                favorite.NodeId = "QL:" + favorite.NodeId;
                                Log.Warn("Favorite '" + favorite.Name + "': URL didn't match node '" + node.Id + "' and no other matching node was found. Switched favorite to plain URL navigation.");
                            }
                        }
                        favoritesChanged = true;
                    }
                }
                else
                {
                    // The old node is gone; a single URL match replaces it, several are left for
                    // the user, and none turns the favorite into "QL:" plus its old id.
                    var matchingNodes = connection.Backend.FindMatchingNodes(favorite.CanvasAppType, favorite.Url);
                    if (matchingNodes.Count > 0)
                    {
                        string log = "Favorite '" + favorite.Name + "': Old node '" + favorite.NodeId + "' not found. ";
                        if (matchingNodes.Count == 1)
                        {
                            favorite.NodeId = matchingNodes[0].Id;
                            log = log + "Assigned matching node '" + favorite.NodeId + "'.";
                        }
                        else
                        {
                            ambiguousFavorites.Add(favorite, matchingNodes);
                            log = log + "Found several matching nodes. Let user choose later.";
                        }
                        Log.Warn(log);
                    }
                    else
                    {
                        favorite.NodeId = "QL:" + favorite.NodeId;
                        Log.Warn("Favorite '" + favorite.Name + "': Old node '" + favorite.NodeId + "' not found and no other matching node was found. Switched favorite to plain URL navigation.");
                    }
                    favoritesChanged = true;
                }
            }

            // When any ambiguity exists and a handler is attached, the handler is called and false
            // is returned without saving; changes already made to other favorites stay in memory
            // only.
            if (ambiguousFavorites.Count > 0 && AmbiguousFavoritesFound != null)
            {
                AmbiguousFavoritesFound(ambiguousFavorites);
                return false;
            }

            if (favoritesChanged)
            {
                // PersistToDB writes the whole tree, not only the repaired favorites.
                PersistToDB();
            }
            return favoritesChanged;
        }

        /// <summary>
        /// Rebuilds all subtrees from storage without raising FavoritesChanged.
        /// </summary>
        public async Task Reload(bool isMigration = false)
        {
            await CollectFavoritesForActiveConnection();
        }

        /// <summary>
        /// NWBC specific. Move collecting of favorites into the welcome page later, when page is ready.
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CollectFavoritesForActiveConnection()
        {
            using (new Footprint())
            {
                // System and easy-access subtrees are cleared and reloaded only with a valid
                // database connection, otherwise they keep their previous content. The web subtree
                // is always reloaded because web records aren't tied to a user or connection.
                if (SqliteWrapper.Instance.IsValidConnection)
                {
                    SystemFavoritesRoot.Items.Clear();
                    EasyAccessRoot.Items.Clear();

                    // SAPGUI is the type used when the active connection has no record; an unknown
                    // type string makes Enum.Parse throw.
                    ConnectionType connectionType = ConnectionType.SAPGUI;

                    var connRec = await SqliteWrapper.Instance.Connections.GetRecordForConnection(SqliteWrapper.Instance.ActiveConnectionId);
                    if (connRec != null)
                    {
                        connectionType = (ConnectionType)Enum.Parse(typeof(ConnectionType), connRec.Type);
                    }

                    await GetFavoritesFromDatabase(FavoritesRootType.SYSTEM, _systemFavoritesRootFolder, connectionType);

                    await InternalCollectEasyAccessFavorites(connectionType);
                }

                WebFavoritesRoot.Items.Clear();
                await GetFavoritesFromDatabase(FavoritesRootType.WEB, _webFavoritesRootFolder, ConnectionType.WEF_RUNTIME);

                return true;
            }
        }

        /// <summary>
        /// Recursively rebuilds one folder level from the records whose parent id is this folder's
        /// Id, starting at "0" for a fixed root and going down through each folder record's
        /// FavoriteId.
        /// </summary>
        private async Task GetFavoritesFromDatabase(FavoritesRootType rootType, FavoriteFolder parentFolder, ConnectionType connectionType)
        {
            var listFavRecords = await SqliteWrapper.Instance.Favorites.GetSortedFavoritesForRoot(rootType.ToString(), parentFolder.Id, rootType != FavoritesRootType.WEB);

            foreach (var favoriteRecord in listFavRecords)
            {
                if (favoriteRecord.Type == FavoriteType.FAVORITE)
                {
                    // Icons are resolved through the URL table, and the record's id, root type and
                    // the passed connection type overwrite what the record gives.
                    var favItem = await CreateFavoriteItemFromRecord(favoriteRecord, true);

                    favItem.Id = favoriteRecord.FavoriteId;

                    favItem.InternalParent = parentFolder;

                    favItem.RootType = rootType;

                    favItem.Type = connectionType;

                    // May replace the URL host, which changes the item in memory only.
                    favItem = ValidateFavorite(favItem);

                    parentFolder.Items.Add(favItem);
                }

                // Records that are neither FAVORITE nor FOLDER are ignored.
                if (favoriteRecord.Type == FavoriteType.FOLDER)
                {
                    var favFolder = new FavoriteFolder();
                    favFolder.Id = favoriteRecord.FavoriteId;
                    favFolder.Name = favoriteRecord.Name;
                    favFolder.Expanded = favoriteRecord.Expanded;
                    favFolder.Hidden = favoriteRecord.Hidden;
                    favFolder.InternalParent = parentFolder;
                    favFolder.RootType = rootType;
                    parentFolder.Items.Add(favFolder);

                    await GetFavoritesFromDatabase(rootType, favFolder, connectionType);
                }
            }
        }

        /// <summary>
        /// Ids with this prefix are folder links, for which GetNode(IBaseLink) returns null.
        /// </summary>
        internal const string FavfolderPrefix = "<favfolder#";

        /// <summary>
        /// Turns a stored record into a detached item; returns null for a null record, and an
        /// unknown root string makes Enum.Parse throw.
        /// </summary>
        internal static async Task<FavoriteItem> CreateFavoriteItemFromRecord(FavoritesRecord favRecord, bool resolveFavIcon = false)
        {
            if (favRecord != null)
            {
                var favItem = new FavoriteItem();

                favItem.Name = favRecord.Name;
                favItem.Id = favRecord.FavoriteId;
                favItem.RootType = (FavoritesRootType)Enum.Parse(typeof(FavoritesRootType), favRecord.Root);
                favItem.FavIconBase64 = "";
                favItem.FavIconPath = "";

                // The node id from the joined column is used if set; otherwise it is read through
                // the record's numeric node reference, and NodeId stays unset when that lookup
                // fails.
                if (favRecord.sJoinedNodeId.IsSet())
                {
                    favItem.NodeId = favRecord.sJoinedNodeId;
                }
                else
                {
                    var nodeRecord = await SqliteWrapper.Instance.Nodes.GetRecordForNodeById(favRecord.NodeId);
                    if (nodeRecord != null)
                    {
                        favItem.NodeId = nodeRecord.NodeId;
                    }
                }

                // The joined URL columns are used only when icons aren't needed; otherwise the URL
                // record is read with its icon join, and icons stay empty strings when it is
                // missing.
                if (favRecord.sJoinedUrl.IsSet() && !resolveFavIcon)
                {
                    favItem.Url = favRecord.sJoinedUrl;

                    if (favRecord.sJoinedCanvasAppType.IsSet())
                    {
                        favItem.CanvasAppType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), favRecord.sJoinedCanvasAppType);
                    }
                }
                else
                {
                    var urlRecord = await SqliteWrapper.Instance.Urls.GetRecordForUrl(favRecord.UrlId, resolveFavIcon);
                    if (urlRecord != null)
                    {
                        favItem.Url = urlRecord.Url;
                        favItem.CanvasAppType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), urlRecord.CanvasAppType);
                        favItem.FavIconBase64 = urlRecord.sJoinedFavIconBase64;
                        favItem.FavIconPath = urlRecord.sJoinedFavIconPath;
                        favItem.FavIconIsResourceKey = urlRecord.sJoinedFavIconIsResourceKey;
                    }
                }
                return favItem;
            }

            return null;
        }

        /// <summary>
        /// Outside unit tests the write is queued on the UI thread and the method returns at once;
        /// in tests it runs on the calling thread up to its first incomplete await.
        /// </summary>
        public void PersistToDB()
        {
            if (!_isUnitTest)
            {
                UI.Thread.BeginRun(new UiTask(async (TaskState ts, object[] p) =>
                {
                    await PersistFavoritesToDB();
                }));
            }
            else
            {
                PersistFavoritesToDB();
            }
        }

        /// <summary>
        /// Writes the subtrees top-down with parent id "0". System and ABAP are written only with a
        /// valid database connection, web always; any exception is logged and gives false without
        /// the sync command.
        /// </summary>
        internal async Task<bool> PersistFavoritesToDB()
        {
            using (new Footprint())
            {
                try
                {
                    if (SqliteWrapper.Instance.IsValidConnection)
                    {
                        await WriteFavoritesToDatabase(FavoritesRootType.SYSTEM, _systemFavoritesRootFolder, "0");

                        await WriteFavoritesToDatabase(FavoritesRootType.ABAP, _easyAccessFavoritesRootFolder, "0");
                    }

                    await WriteFavoritesToDatabase(FavoritesRootType.WEB, _webFavoritesRootFolder, "0");

                    SendFavoritesChangedCmd(false);

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "FavoritesManager.PersistFavorites");
                }
                return false;
            }
        }

        /// <summary>
        /// Writes one folder only if a record for its id exists, keeping the stored sort index and
        /// passing the folder's IsChanged flag to Update; the sync command is sent only on success.
        /// </summary>
        public static async Task<bool> UpdateFolder(IFavoriteFolder folder)
        {
            var retVal = false;

            var existingfavRec = await SqliteWrapper.Instance.Favorites.GetFavorite(folder.Id);

            if (existingfavRec != null)
            {
                var favRec = CreateFavoriteRecordFromFolder(folder, existingfavRec, folder.Parent.Id, existingfavRec.SortIndex);

                retVal = await SqliteWrapper.Instance.Favorites.Update(favRec, folder.IsChanged);

                if (retVal)
                {
                    SendFavoritesChangedCmd(false);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Like UpdateFolder, but building the record also inserts or updates the linked icon, URL
        /// and node records.
        /// </summary>
        public static async Task<bool> UpdateFavoriteItem(IFavoriteItem favItem)
        {
            var retVal = false;

            var existingfavRec = await SqliteWrapper.Instance.Favorites.GetFavorite(favItem.Id);

            if (existingfavRec != null)
            {

                var favRec = await CreateFavoriteRecordFromFavoriteItem(favItem, existingfavRec, favItem.Parent.Id, existingfavRec.SortIndex);

                retVal = await SqliteWrapper.Instance.Favorites.Update(favRec, favItem.IsChanged);

                if (retVal)
                {
                    SendFavoritesChangedCmd(false);
                }
            }
            return retVal;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Sort indexes follow the position among siblings, folders included, and restart at 0
        /// inside each folder. Example: [A, B(C, D), E] stores A 0, B 1, C 0, D 1, E 2. IsChanged
        /// is cleared on each item once its record is written.
        /// </summary>
        private async Task WriteFavoritesToDatabase(FavoritesRootType rootType, IFavoriteFolder rootFolder, string parentId)
        {
            int sortIndex = 0;

            foreach (var item in rootFolder.Items)
            {
                if (item.IsFolder == false)
                {
                    var favItem = item;

                    var existingfavRec = await SqliteWrapper.Instance.Favorites.GetFavorite(favItem.Id);

                    // The record's root comes from the item's own RootType; the rootType parameter
                    // is only handed on in recursion.
                    var favRec = await CreateFavoriteRecordFromFavoriteItem(favItem, existingfavRec, parentId, sortIndex);

                    if (existingfavRec == null)
                    {
                        await SqliteWrapper.Instance.Favorites.Insert(favRec);
                    }
                    else
                    {
                        await SqliteWrapper.Instance.Favorites.Update(favRec, item.IsChanged);
                    }
                }
                else if (item is IFavoriteFolder)
                {
                    var folder = item as IFavoriteFolder;

                    var existingfavRec = await SqliteWrapper.Instance.Favorites.GetFavorite(folder.Id);

                    var favRec = CreateFavoriteRecordFromFolder(folder, existingfavRec, parentId, sortIndex);

                    if (existingfavRec == null)
                    {
                        await SqliteWrapper.Instance.Favorites.Insert(favRec);
                    }
                    else
                    {
                        await SqliteWrapper.Instance.Favorites.Update(favRec, item.IsChanged);
                    }

                    // Empty folders are stored themselves but not descended into.
                    if (folder.HasChildren)
                    {
                        await WriteFavoritesToDatabase(rootType, folder, folder.Id);
                    }
                }
                sortIndex++;
                item.IsChanged = false;
            }
        }

        /// <summary>
        /// Builds the favorites record for an item and, on the way, inserts or updates its icon,
        /// URL and node records so the ids can be linked. The row id, FavoriteId, dates, Expanded
        /// and Hidden are kept from an existing record.
        /// </summary>
        private static async Task<FavoritesRecord> CreateFavoriteRecordFromFavoriteItem(IFavoriteItem favItem, FavoritesRecord existingFavRec, string parentId, long sortIndex)
        {
            var favRec = new FavoritesRecord();

            FavIconsRecord favIconRecord = null;

            favRec.Id = existingFavRec != null ? existingFavRec.Id : 0;
            favRec.FavoriteId = existingFavRec != null ? existingFavRec.FavoriteId : favItem.Id;
            favRec.ParentId = parentId;
            favRec.Name = favItem.Name;
            favRec.Root = favItem.RootType.ToString();
            // Web favorites are stored with user and connection id -1, so they are not bound to
            // any connection.
            favRec.UserId = favItem.RootType == FavoritesRootType.WEB ? -1 : SqliteWrapper.Instance.ActiveUserId;
            favRec.ConnectionId = favItem.RootType == FavoritesRootType.WEB ? -1 : SqliteWrapper.Instance.ActiveConnectionId;
            // This overrides the parentId argument: the item's own parent id is used, or "0" when
            // it has no parent or the parent is a root.
            favRec.ParentId = favItem.Parent == null || favItem.Parent.IsRoot ? "0" : favItem.Parent.Id;
            favRec.Expanded = existingFavRec != null ? existingFavRec.Expanded : false;
            favRec.Hidden = existingFavRec != null ? existingFavRec.Hidden : false;
            favRec.SortIndex = sortIndex;
            favRec.SessionId = SqliteWrapper.Instance.SessionId;
            favRec.DateAdded = existingFavRec != null ? existingFavRec.DateAdded : DateTime.UtcNow;
            favRec.Timestamp = existingFavRec != null ? existingFavRec.Timestamp : DateTime.UtcNow;

            if (favItem.FavIconPath.IsSet() || favItem.FavIconBase64.IsSet())
            {
                var iconPath = favItem.FavIconPath;
                var iconBase64 = favItem.FavIconBase64;

                if (favItem.FavIconPath.IsSet())
                {
                    if (System.Uri.IsWellFormedUriString(favItem.FavIconPath, UriKind.Absolute))
                    {
                        var localfilePath = new Uri(favItem.FavIconPath);
                        iconPath = localfilePath.GetLeftPart(UriPartial.Path);
                    }
                    else
                    {
                        //case of resourceid available in transactiondefinition. isLink is false in this case
                        favItem.FavIconIsResourceKey = true;
                    }
                    favIconRecord = await SqliteWrapper.Instance.FavIcons.GetRecordForIconPath(iconPath);
                }
                else if (favItem.FavIconBase64.IsSet())
                {
                    favIconRecord = await SqliteWrapper.Instance.FavIcons.GetRecordForBase64(favItem.FavIconBase64); ;
                }

                // Without an existing icon record for this path or base64 a new one is inserted;
                // otherwise differing fields are overwritten and the record is updated.
                if (favIconRecord == null)
                {
                    var newfavIconRecord = new FavIconsRecord()
                    {
                        Base64 = (iconBase64.IsSet() ? iconBase64 : ""),
                        IconPath = (iconPath.IsSet() ? iconPath : ""),
                        IsResourceKey = favItem.FavIconPath.IsSet() && !System.Uri.IsWellFormedUriString(favItem.FavIconPath, UriKind.Absolute),
                        Timestamp = DateTime.UtcNow
                    };

                    await SqliteWrapper.Instance.FavIcons.Insert(newfavIconRecord);

                    favIconRecord = newfavIconRecord;
                }
                else
                {
                    if (iconBase64.IsSet() && favIconRecord.Base64 != iconBase64)
                    {
                        favIconRecord.Base64 = iconBase64;
                    }

                    if (iconPath.IsSet() && favIconRecord.IconPath != iconPath)
                    {
                        favIconRecord.IconPath = iconPath;
                    }
                    favIconRecord.IsResourceKey = favItem.FavIconIsResourceKey;

                    await SqliteWrapper.Instance.FavIcons.Update(favIconRecord, true);
                }
            }

            // The URL record is handed to HistoryManager.TryAddUrl, whose returned record gives
            // the UrlId; Param marks ABAP favorites and Unbound marks web ones.
            var urlRecord = new UrlsRecord()
            {
                UserId = SqliteWrapper.Instance.ActiveUserId,
                ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
                FavIconId = favIconRecord != null ? favIconRecord.Id : -1,
                Url = favItem.Url,
                Title = favItem.Name,
                CanvasAppType = favItem.CanvasAppType.ToString(),
                Hidden = false,
                Unbound = favItem.RootType == FavoritesRootType.WEB ? true : false,
                VisitCount = 1,
                ProofSample = "",
                Postbody = "",
                Param = favItem.RootType == FavoritesRootType.ABAP ? favItem.RootType.ToString() : "",
                Timestamp = DateTime.UtcNow
            };

            urlRecord = await HistoryManager.TryAddUrl(urlRecord, favItem.NodeId);

            // One node record per URL id: it is inserted when missing, and its NodeId is updated
            // when the item points to a different node.
            var nodeRecord = await SqliteWrapper.Instance.Nodes.GetRecordForNode(urlRecord.Id);

            if (nodeRecord == null)
            {
                var newNodesRecord = new NodesRecord(urlRecord.Id, favItem.NodeId)
                {
                    UserId = SqliteWrapper.Instance.ActiveUserId,
                    ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
                    Unbound = favItem.RootType == FavoritesRootType.WEB ? true : false,
                    Timestamp = DateTime.UtcNow
                };

                await SqliteWrapper.Instance.Nodes.Insert(newNodesRecord);

                nodeRecord = newNodesRecord;
            }
            else if (nodeRecord.NodeId != favItem.NodeId)
            {
                nodeRecord.NodeId = favItem.NodeId;
                //Note: Causes a lot of UPDATES when navigation nodes have changed. So should happen only once.
                await SqliteWrapper.Instance.Nodes.Update(nodeRecord, true);
            }

            favRec.NodeId = nodeRecord.Id;
            favRec.UrlId = urlRecord.Id;

            return favRec;
        }

        /// <summary>
        /// Folders carry no node or URL (-1 for both) and, unlike items, take Expanded and Hidden
        /// from the in-memory folder.
        /// </summary>
        private static FavoritesRecord CreateFavoriteRecordFromFolder(IFavoriteFolder folder, FavoritesRecord existingFavRec, string parentId, long sortIndex)
        {
            var favRec = new FavoritesRecord();
            favRec.Id = existingFavRec != null ? existingFavRec.Id : 0;
            favRec.FavoriteId = existingFavRec != null ? existingFavRec.FavoriteId : folder.Id;
            favRec.ParentId = parentId;
            favRec.Type = FavoriteType.FOLDER;
            favRec.Name = folder.Name;
            favRec.NodeId = -1;
            favRec.UrlId = -1;
            favRec.Root = folder.RootType.ToString();
            favRec.UserId = folder.RootType == FavoritesRootType.WEB ? -1 : SqliteWrapper.Instance.ActiveUserId;
            favRec.ConnectionId = folder.RootType == FavoritesRootType.WEB ? -1 : SqliteWrapper.Instance.ActiveConnectionId;
            favRec.Expanded = folder.Expanded;
            favRec.Hidden = folder.Hidden;
            favRec.SortIndex = sortIndex;
            favRec.SessionId = SqliteWrapper.Instance.SessionId;
            favRec.DateAdded = existingFavRec != null ? existingFavRec.DateAdded : DateTime.UtcNow;
            favRec.Timestamp = existingFavRec != null ? existingFavRec.Timestamp : DateTime.UtcNow;

            return favRec;
        }


        /// <summary>
        /// Does nothing when no UI callbacks are registered.
        /// </summary>
        private static void SendFavoritesChangedCmd(bool toSender)
        {
            RuntimeServices.UiCallbacks?.CallProcAgentToSyncData(DataSource.FAVORITES, toSender);
        }


        #region statics

        /// <summary>
        /// Depth-first walk in tree order that appends favorite items whose Id is a key of the
        /// dictionary and descends into every folder.
        /// </summary>
        internal static void CollectFavoriteItemsFromRoot(FavoriteFolder rootFolder, Dictionary<string, FavoritesRecord> dictFavRecords, ref List<FavoriteItem> list)
        {
            if (rootFolder.HasChildren)
            {
                foreach (IFavoriteItem item in rootFolder.Items)
                {
                    if (item.IsFolder == false)
                    {
                        //favorite can be added several times with different root types
                        if (dictFavRecords.ContainsKey(item.Id))
                        {
                            list.Add(item as FavoriteItem);
                        }
                    }

                    if (item as FavoriteFolder != null)
                    {
                        CollectFavoriteItemsFromRoot(item as FavoriteFolder, dictFavRecords, ref list);
                    }
                }
            }
        }

        /// <summary>
        /// Searches depth-first by Id and detaches the first match through its own Remove,
        /// returning that result; false when nothing matched.
        /// </summary>
        private bool InternalRemoveFavoriteFromRoot(IFavoriteItem favItem, IFavoriteFolder rootFolder)
        {
            IFavoriteItem snycItemToRemove = null;
            var retVal = false;

            if (rootFolder.HasChildren)
            {
                foreach (IFavoriteItem item in rootFolder.Items)
                {
                    if (item.Id == favItem.Id)
                    {
                        snycItemToRemove = item;
                        break;
                    }

                    if (item as FavoriteFolder != null)
                    {
                        retVal = InternalRemoveFavoriteFromRoot(favItem, item as FavoriteFolder);

                        if (retVal)
                        {
                            break;
                        }
                    }
                }
                if (snycItemToRemove != null)
                {
                    return snycItemToRemove.Remove();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Finds the first item with the id in depth-first order; favItem must be null on entry,
        /// since subfolders are searched only while it is null.
        /// </summary>
        private static void InternalGetFavoriteItem(string favoriteId, IFavoriteFolder rootFolder, ref IFavoriteItem favItem)
        {
            foreach (IFavoriteItem item in rootFolder.Items)
            {
                if (item.Id == favoriteId)
                {
                    favItem = item;
                    return;
                }
                else if (item.IsFolder)
                {
                    if (favItem == null)
                    {
                        InternalGetFavoriteItem(favoriteId, item as IFavoriteFolder, ref favItem);
                    }
                }

                if (favItem != null)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Raised only by CheckAndRepairFavorites, and only when at least one favorite has several
        /// matching nodes.
        /// </summary>
        public event AmbiguousFavoritesFoundEventHandler AmbiguousFavoritesFound;
        #endregion


        #endregion

        internal string DumpActiveRootToString()
        {
            return FavoritesHelper.DumpAllToString(_virtualRoot);
        }

        /// <summary>
        /// Deletes every favorites row whose FavoriteId column equals the id; for a folder this
        /// removes only its own row.
        /// </summary>
        private async Task<bool> RemoveFavRecFromDb(string favoriteId)
        {
            var success = await SqliteWrapper.Instance.Favorites.Delete("FavoriteId", favoriteId);
            return success;
        }

        /// <summary>
        /// Children are removed before the folder, recursing into subfolders, so no child row is
        /// left behind once the folder's row is gone.
        /// </summary>
        private async Task RemoveFolderAndContentFromDb(IFavoriteFolder folder)
        {
            foreach (IFavoriteItem item in folder.Items)
            {
                if (item is IFavoriteFolder)
                {
                    await RemoveFolderAndContentFromDb((item as IFavoriteFolder));
                }
                else
                {
                    await RemoveFavRecFromDb(item.Id);
                }
            }
            await RemoveFavRecFromDb(folder.Id);
        }

        #region statics
        /// <summary>
        /// Walks up to the ancestor directly below the virtual root, which is one of the three
        /// fixed roots; a folder without a parent is returned as is.
        /// </summary>
        internal static FavoriteFolder GetFolderHierarchy(FavoriteFolder folder)
        {
            if (folder.Parent == null || folder.Parent == _virtualRoot)
            {
                return folder;
            }
            return GetFolderHierarchy(folder.InternalParent);
        }

        /// <summary>
        /// Walks up to the ancestor directly below the web root. Example: Web/A/B gives A.
        /// </summary>
        internal static FavoriteFolder GetWebFavFolderHierarchy(FavoriteFolder folder)
        {
            if (folder.Parent == null || folder.Parent == _webFavoritesRootFolder)
            {
                return folder;
            }
            return GetWebFavFolderHierarchy(folder.InternalParent);
        }

        /// <summary>
        /// Collects every favorite item below the folder depth-first, descending into all
        /// subfolders; a null folder adds nothing.
        /// </summary>
        private static void GetFavoriteItems(IFavoriteFolder folder, ref List<FavoriteItem> list)
        {
            if (folder == null)
            {
                return;
            }

            foreach (IFavoriteItem item in folder.Items)
            {
                if (item.IsFolder == false)
                {
                    var fav = item as FavoriteItem;
                    if (fav != null)
                    {
                        list.Add(fav);
                    }
                }
                else
                {
                    GetFavoriteItems(item as IFavoriteFolder, ref list);
                }
            }
        }
        #endregion

        /// <summary>
        /// Sets and writes the folder's own state before its subfolders, so the change is applied
        /// top-down.
        /// </summary>
        private async Task ToggleFolder(IFavoriteFolder rootFolder, bool expand)
        {
            rootFolder.Expanded = expand;

            await UpdateFolder(rootFolder);

            foreach (IFavoriteItem item in rootFolder.Items)
            {
                if (item.IsFolder == true)
                {
                    await ToggleFolder(item as IFavoriteFolder, expand);
                }
            }
        }

        /// <summary>
        /// Returns the same instance, possibly with a new URL host. Nothing changes in unit tests,
        /// without an NwbcConnection, before system info is loaded, or when the node id has '~' as
        /// its fourth character, as in "abc~def".
        /// </summary>
        private static FavoriteItem ValidateFavorite(FavoriteItem favItem)
        {
            if (_isUnitTest)
            {
                return favItem;
            }

            var nwbcConnection = RuntimeServices.Connections.ActiveConnection as NwbcConnection;
            if (nwbcConnection == null || !nwbcConnection.Backend.IsSystemInfoLoaded)
            {
                return favItem;
            }

            var outFavItem = favItem;
            //Url may not contain sap-system parameter in current approach for NW7.18
            var nodeId = (outFavItem.NodeId);
            string url = outFavItem.Url;

            if (nodeId.IsSet() && nodeId.Length > 3 && nodeId.Substring(3, 1).Equals("~"))
            //GUI /sap/bc pattern, always in bc we cannot replace hostname
            {
                Log.Debug("Favorite contains node, nothing to do. node is :" + nodeId);
                return outFavItem;
            }


            //check host for abap web dyn_bsp urls in case of http routing
            if (UrlTools.IsSapGuiUrl(nwbcConnection, url))
            {
                //validate imported url here for host
                try
                {
                    Log.Debug("Favorite url is sap gui url ");

                    var favUrlObj = new SapguiUrl(url);

                    // The host is replaced only when the URL's system id equals the connection's
                    // (ignoring case), HTTP_REL_CLT is set, and the host differs from
                    // HTTP_HOSTNAME.
                    if (favUrlObj.Host != null && favUrlObj.SystemId.ToLower().Equals(nwbcConnection.SystemId.ToLower()) && (nwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.HTTP_REL_CLT)).IsSet()
                        && !favUrlObj.Host.ToLowerInvariant().Equals((nwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.HTTP_HOSTNAME)).ToLowerInvariant()))
                    {
                        Log.Debug("Host of favorite url :" + favUrlObj.Host + " has to be replaced by " + nwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.HTTP_HOSTNAME));

                        UrlTools.ReplaceHostForWebGuiUrl(ref url, nwbcConnection);

                        outFavItem.Url = url;
                    }
                }
                catch (Exception e) // Since 7.17 HCP calls "open device fs" before all urls are well formed? causes url invalide
                {
                    Log.LogException(e, "Validate favorites Url");
                }
            }

            return outFavItem;
        }

        /// <summary>
        /// In unit tests the ABAP subtree is read from the database. Otherwise it is built from the
        /// backend favorites menu only when _mixRemoteFavoritesIntoMenuTree is set, and stays empty
        /// after the earlier Clear when it isn't.
        /// </summary>
        private async Task InternalCollectEasyAccessFavorites(ConnectionType connectionType)
        {
            if (_isUnitTest)
            {
                await GetFavoritesFromDatabase(FavoritesRootType.ABAP, _easyAccessFavoritesRootFolder, connectionType);
                return;
            }

            bool mixRemoteFavorites = FederatedRuntime.INSTANCE._mixRemoteFavoritesIntoMenuTree;

            if (mixRemoteFavorites)
            {
                var runtimeCon = RuntimeServices.Connections.ActiveConnection;
                var con = runtimeCon as NwbcConnection;



                //not clear where cyclic 'Connection not ready problem is from ; connecting is a dead lock if this is not ready','
                if (con != null && con.Backend.Root != null)
                {
                    var navRoot = con.Backend as AbstractBackend;

                    var nodes = navRoot.NavigationRoot.GetFavoritesMenuChildren() as List<Node>;

                    if (nodes != null)
                    {
                        //Already import favorites here. Keep it eventually in an internal temp DB.
                        foreach (var abapNode in nodes)
                        {
                            // Nodes with children become folders filled recursively; leaves become
                            // items, and nodes for which CreateFavoriteItem returns null are
                            // skipped.
                            var hasCh = await abapNode.HasChildren();

                            if (hasCh)
                            {
                                var fav = EasyAccessRoot.AddFolder(abapNode.DisplayName);
                                if (fav != null)
                                {
                                    fav.RootType = FavoritesRootType.ABAP;
                                    //and recursive the fav folder structures...
                                    await ParseEasyAccessFavoritFolder(abapNode, fav);
                                }
                            }
                            else
                            {
                                var fi = await CreateFavoriteItem(abapNode, null);
                                if (fi != null)
                                {
                                    fi.RootType = FavoritesRootType.ABAP;
                                    EasyAccessRoot.AddFavorite(fi);
                                }
                            }
                        }

                        // The rebuilt ABAP subtree is written at once, so these favorites get
                        // records and can be found by id.
                        await WriteFavoritesToDatabase(FavoritesRootType.ABAP, _easyAccessFavoritesRootFolder, "0");
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the backend node hierarchy below rootNode into the folder, keeping the child
        /// order and marking everything as ABAP.
        /// </summary>
        private async Task ParseEasyAccessFavoritFolder(Node rootNode, IFavoriteFolder root)
        {
            var nodes = await rootNode.GetChildren();
            foreach (var node in nodes)
            {
                var hasChilds = await node.HasChildren();
                if (hasChilds)
                {
                    var favFolder = root.AddFolder(node.DisplayName);
                    favFolder.RootType = FavoritesRootType.ABAP;

                    await ParseEasyAccessFavoritFolder(node, favFolder);
                }
                else
                {
                    var favItem = await CreateFavoriteItem(node, null);
                    if (favItem != null)
                    {
                        favItem.RootType = FavoritesRootType.ABAP;
                        root.AddFavorite(favItem);
                    }
                }
            }
        }

        /// <summary>
        /// Imports into one or two caller-supplied folders and attaches each one that received
        /// children to its parent, then saves and notifies. Returns false when no importer exists
        /// for the type or the import fails.
        /// </summary>
        public async Task<bool> ImportFavorites(ImportType importType, string path, FavoriteFolder importFolder, IFavoriteFolder parent, FavoriteFolder secondImportFolder = null, IFavoriteFolder secondParent = null)
        {
            var retVal = true;
            using (new Footprint())
            {
                //import from file into this two root import folders. Then either persist it or ignore it
                var importerFactory = new ImporterFactory();
                var importer = importerFactory.Create(importType, path);

                // The easy-access importer reads from the backend favorites menu, which is
                // available only when the active connection's backend root exists.
                if (importer != null && importType.Equals(ImportType.EASY_ACCESS))
                {
                    var con = RuntimeServices.Connections.ActiveConnection;
                    if (con != null && con.Backend.Root != null)
                    {
                        var navRoot = con.Backend as AbstractBackend;
                        (importer as IEasyAccessFavoritesImporter)?.SetSource(navRoot.NavigationRoot.GetFavoritesMenuChildren() as List<Node>);
                    }
                }

                bool found = importer != null;
                if (found && await importer.Import(importFolder, secondImportFolder))
                {
                    bool changed = false;
                    bool imported = false;
                    // Empty import folders are not attached, so an import that produced nothing
                    // leaves the tree unchanged and returns false.
                    if (importFolder.HasChildren)
                    {
                        parent.Items.Add(importFolder);
                        changed = true;
                        imported = true;
                    }
                    if (secondImportFolder != null && secondImportFolder.HasChildren)
                    {
                        secondParent.Items.Add(secondImportFolder);
                        changed |= retVal;
                        imported |= retVal;
                    }
                    //persist all
                    if (changed)
                    {
                        PersistToDB();

                        UpdateFavorites(false);
                    }
                    return imported;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Raised synchronously by UpdateFavorites on the calling thread; handlers see the tree as
        /// it is at that moment.
        /// </summary>
        public event FavoriteChangedEventHandler FavoritesChanged;

        /// <summary>
        /// Raises FavoritesChanged before the optional save, so handlers run before the data is
        /// written.
        /// </summary>
        public void UpdateFavorites(bool doPersist = false)
        {
            using (new Footprint())
            {
                if (FavoritesChanged != null)
                {
                    FavoritesChanged(this);
                }

                if (doPersist)
                {
                    PersistToDB();
                }
            }
        }
    }
}
