/*
 * Keeps the user's favorites in a static model shared by all instances: a dictionary of Favorite
 * entries keyed by Uuid, the Selections, References and web favorites read from disk, and a
 * virtual root folder with a system-selections folder, a web-favorites folder and an easy-access
 * folder. Create runs Init, which resets that model and parses a favorites XML file through
 * LoadFavorites. Init then either migrates references to web favorites, when the BC file is
 * absent, or collects into the tree whatever fits the active primary connection, adding system
 * favorites taken from connection menus. SaveFavorites writes the model back as version 2.0 XML
 * with a timestamp that later loads compare against. On a runtime content change the tree is
 * rebuilt for the current connection, repaired against its nodes, and FavoritesChanged is raised;
 * GetNode turns a stored favorite back into a navigable Node.
 */
namespace com.sap.nw.nwbc.runtime.implementation {
   using com.sap.nw.nwbc.runtime.implementation.favorites;
   using com.sap.nw.nwbc.config;
   using com.sap.nw.nwbc.config.ServiceLandscape;
   using com.sap.nw.nwbc.httpruntime.core;
   using com.sap.nw.nwbc.model.api;
   using com.sap.nw.nwbc.model.api.runtime;
   using com.sap.nw.nwbc.sapgui_com.api;
   using com.sap.nw.nwbc.translation.api;
   using com.sap.nw.nwbc.util;
   using com.sap.nw.nwbc.util.trace;
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Linq;
   using System.Threading.Tasks;
   using System.Xml;
   using UI = com.sap.nw.nwbc.uiutil.api.UI;
   using TaskState = com.sap.nw.nwbc.uiutil.api.TaskState;

   /// <summary>
   /// Most state is static, so creating a second instance, including through the simulator
   /// constructors, replaces the collections and roots the first one works on; per-instance state
   /// is limited to LastTimeStamp, the loading and save flags, the simulator fields and the events.
   /// </summary>
   public class FavoritesManager {
      #region members
      /// <summary>
      /// Time of the last save, or the file timestamp seen by the last NeedToLoadFavorites check;
      /// it starts at MinValue so that any real file timestamp counts as newer on the first check.
      /// </summary>
      internal DateTime LastTimeStamp = DateTime.MinValue;

      /// <summary>
      /// Set after every SaveFavorites call, even one whose write failed, and cleared by the next
      /// LoadFavorites that gets past its skip test; while set, it forces that load to parse the
      /// file although the timestamp is unchanged.
      /// </summary>
      static bool _reloadFavorites = false; // reload favorites after software update

      /// <summary>
      /// Every known Favorite keyed by its Uuid; folder items refer to entries here by FavoriteId,
      /// and a lookup that misses leaves the item unbound or not added.
      /// </summary>
      internal static Dictionary<string, Favorite> ListOfFavorites {
         get;
         set;
      } 

       /// <summary>
       /// Favorite trees per system, client and user; InternalCollectFavorites merges the ones
       /// matching the active primary connection into the system-selections folder.
       /// </summary>
       internal static List<Selection> Selections {
         get;
         set;
      } 

      /// <summary>
      /// Items whose folder chain is copied into the virtual root by InternalAddOrMergeRefItem;
      /// MigrateToWebFavorites turns them all into WebFavorites and empties this list.
      /// </summary>
      internal static List<ReferenceItem> References {
         get;
         set;
      }

      /// <summary>
      /// Flat web favorite records, read only on the migration path of InternalCollectFavorites;
      /// the normal path uses WebFavoritesFolder instead.
      /// </summary>
      internal static List<WebFavorite> WebFavorites
      {
         get;
         set;
      }

      /// <summary>
      /// Loaded web favorites tree used by InternalAddWebFavoriteItemsNewFormat; null means there
      /// is nothing to add, and Reload sets it back to null before loading.
      /// </summary>
      internal static Folder WebFavoritesFolder
      {
         get;
         set;
      }

      /// <summary>
      /// The setters keep only Folder instances: any other IFolder is stored as null through the
      /// as-cast.
      /// </summary>
      public IFolder SystemSelectionsRoot {
         get { return _systemSelections; }
         set { _systemSelections = value as Folder; }
      }

      public IFolder WebFavoritesRoot
      {
         get { return _webFavorites; }
         set { _webFavorites = value as Folder; }
      }

      public IFolder EasyAccessRoot
      {
         get { return _easyAccessFavorites; }
         set { _easyAccessFavorites = value as Folder; }
      }

      /// <summary>
      /// _virtualRoot is the root of the displayed tree and the next three fields are its top
      /// folders, set through the public root properties; _virtualAbapRoot is only exposed through
      /// RootSystemFavFolder.
      /// </summary>
      static Folder _virtualRoot;
      static Folder _virtualAbapRoot;
      static Folder _systemSelections;
      static Folder _webFavorites;
      static Folder _easyAccessFavorites;


   
      /// <summary>
      /// Service name and GUID the favorites are bound to; GetNode and CheckAndRepairFavorites pick
      /// their connection by this GUID first and this name second, and the content-changed handler
      /// compares both with the primary connection to choose between rebuilding and reloading.
      /// </summary>
      internal static string ActiveServiceName
      {
         get;
         set;
      }

      internal static string ActiveServiceId
      {
         get;
         set;
      }
      #endregion

      #region Favorite access
      /// <summary>
      /// Public way to obtain a manager, since the constructor is protected and Init must be
      /// awaited; the returned manager has loaded, collected and subscribed to
      /// RuntimeContentChanged.
      /// </summary>
      public static async Task<FavoritesManager> Create(FederatedRuntime federatedRuntime)
      { 
         FavoritesManager favManager = new FavoritesManager();
 
         await favManager.Init(federatedRuntime);
 
         return favManager;
      }

      protected FavoritesManager() { }
      /// <summary>
      /// True until the first LoadFavorites that reaches the parse step, which then makes one
      /// backup of the file before reading it.
      /// </summary>
      bool _bInitialLoading = true;

      /// <summary>
      /// Order matters: collections are reset and the three top folders built, then LoadFavorites
      /// is the only step that can refill Selections, References and the web favorites before the
      /// collect steps read them; the active service name and GUID come from the primary connection
      /// afterwards, though InternalCollectFavorites may overwrite them with a matching selection's
      /// values.
      /// </summary>
      protected async Task Init(FederatedRuntime federatedRuntime) { 
         ListOfFavorites = new Dictionary<string, Favorite>();
         Selections = new List<Selection>();
         References = new List<ReferenceItem>();
         WebFavorites = new List<WebFavorite>();
      
         _virtualRoot = new Folder { IsRoot = true };
         _virtualAbapRoot = new Folder();

         // AddFolder returns the new child, which becomes the stored top folder; the
         // system-selections one is where InternalAddSelection puts matching selections.
         SystemSelectionsRoot    = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_SYSTEM_FAVORITES_MENU));
         WebFavoritesRoot        = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_WEB_FAVORITES_MENU));         
         WebFavoritesRoot.IsWebFavorite = true;
         EasyAccessRoot          = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_ABAP_FAVORITES_MENU));
         EasyAccessRoot.IsSystemFavorite = true;

         // set default folders to be expanded
         SystemSelectionsRoot.Expanded = true;
         EasyAccessRoot.Expanded = true;
         WebFavoritesRoot.Expanded = true;

         LastTimeStamp = DateTime.MinValue;
         // With LastTimeStamp at MinValue and no pending reload, a BC file is skipped here only if
         // its root element is not SAPBCFavorites; any other readable file is parsed.
         LoadFavorites(false);

         // get activeserviceId...        
         ActiveServiceName = FederatedRuntime.INSTANCE.ActivePrimaryConnection.LandscapeService.Name;
         ActiveServiceId = FederatedRuntime.INSTANCE.ActivePrimaryConnection.LandscapeService.GUID;

         // A missing BC file after loading selects the one-time migration: MigrateToWebFavorites
         // saves to FilenameBC, so later starts take the else branch.
         if (!File.Exists(FilenameBC))
         {
            // Migrate favorites to web favorites
            await MigrateToWebFavorites();     
         }
         else {
            InternalCollectFavorites(false);
            await InternalCollectSystemFavorites();
         }

         // Subscribed only after the first collect, so this handler cannot run against the model
         // before it is built.
         federatedRuntime.RuntimeContentChanged += OnFederatedRuntimeRuntimeContentChanged;
      }

       public IFolder RootFavFolder {
         get {
            return _virtualRoot;
         }
      }
       public IFolder RootSystemFavFolder
       {
          get {
             return _virtualAbapRoot;
          }
       }

      /// <summary>
      /// Built fresh on every read from the folder items in the tree plus the used system
      /// favorites.
      /// </summary>
      public List<IFavorite> AllActiveFavorites {
         get {
            List<IFavorite> result = GetActiveFavorites();
            return result;
         }
      }

      /// <summary>
      /// Builds and registers a new Favorite for a node under a fresh GUID, so calling it twice for
      /// one node yields two entries. The stored URL is, in order of precedence: startUrl when the
      /// WEB branch applies, the URL of the node re-found on its connection, or the node's own URL
      /// with postbody merged in and session parameters removed. Returns null only for a null node.
      /// </summary>
      public static async Task<Favorite> CreateFavorite(Node node, string startUrl = null, bool overrideWithIntent = false, Postbody postbody = null) {
         using(new Footprint()) {
            if (node == null) {
               Log.Debug("Skipping: node is null");
               return null;
            }
            Favorite result = new Favorite();

            result.Uuid = Guid.NewGuid().ToString();
            result.Name = node.DisplayName;
            // A node without a connection is stored with ConnectionType.Default.
            result.Type = node.Connection?.Type ?? ConnectionType.Default;
            result.NodeId = node.Id;
             Node foundNode = null;
            // Resolving against the connection is skipped for quick-link, object-navigation,
            // mutable, synthetic and web node ids, because those ids are not entries in the
            // connection's menu tree. A node without a connection is not resolved.
            if (!result.NodeId.StartsWith("QL:") && !result.NodeId.StartsWith("OBN:") && !result.NodeId.StartsWith("mutable#") && !result.NodeId.StartsWith("SYNTH:") && (result.Type != ConnectionType.WEB) && (node.Connection != null)) foundNode = await node.Connection.FindNode(result.NodeId);

            // put all the post parameters that are defined over the appropriate runtime interface to the favorite URL here
            string finalUrl = node.Url;
            // The postbody goes before any fragment: for node URL "/p?x=1#f" and postbody "a=b",
            // '#' is at 6 so the suffix is "#f", and the base "/p?x=1" already has '?' at 2,
            // giving "/p?x=1&a=b#f"; for "/p#f" the result is "/p?a=b#f". A '#' or '?' at index 0
            // is not treated as found.
            if (postbody.IsSet() && finalUrl.IsSet()) {
               string suffix = "";
               int index = finalUrl.IndexOf('#');
               if (index > 0) {
                  suffix = finalUrl.Substring(index);
                  finalUrl = finalUrl.Substring(0, index);
               }

               finalUrl += (finalUrl.IndexOf('?') > 0 ? '&' : '?'); // note, that for very late sapgui urls there is a '#' before the '?'
               finalUrl += postbody;
               finalUrl += suffix;
            }

            // A re-found node replaces the whole URL, including anything appended from postbody;
            // session parameters are stripped only from URLs not taken from such a node.
            if (foundNode != null) {
               finalUrl = foundNode.Url;
            } else {
               URLTools.RemoveSessionParams(ref finalUrl); // only take out session info when there is no _resolve to get a real node
            }

            // '|' binds tighter than '&&' here, so the WEB canvas type and startUrl are used only
            // when startUrl is set and either contains the transaction-view prefix or
            // overrideWithIntent is true; inside that branch the ternary yields startUrl.
            if ((startUrl.IsSet()) && startUrl.Contains(RuntimeUtil.EpFlpTransactionViewPrefix) | overrideWithIntent) {
               result.CanvasAppType = CanvasAppType.WEB;
               finalUrl = startUrl.IsSet() ? startUrl : finalUrl;
            } else {
               result.CanvasAppType = node.CanvAppType;
            }

            result.Url = finalUrl;
            // New favorites start unused; GetActiveFavorites reads IsUsed together with
            // IsSystemFavorite.
            result.IsUsed = false;
            // Registered at once, before the caller places it in any folder; CheckFavorite later
            // clears IsUsed for entries no folder item refers to.
            ListOfFavorites.Add(result.Uuid, result);

            return result;
         }
      }

       /// <summary>
       /// Recomputed on each read by a depth-first walk of the virtual root, listing folder items
       /// in tree order; folders themselves are not included.
       /// </summary>
       public static List<FolderItem> FolderItems {
         get {
          List<FolderItem> tableList = new List<FolderItem>();
            GetFolderItems(_virtualRoot, ref tableList);
            return tableList;
         }
      }

      /// <summary>
      /// Raises FavoritesFoldersReset before changing any flag and FavoritesChanged with id -1
      /// afterwards, passing save as false.
      /// </summary>
      public void ExpandAll() {
         // tell controller to reset all inheriting folders............
         OnFavoritesFoldersReset(true);
         ExpandFolder(_virtualRoot);
         OnFavoritesChanged(-1, false);
      }

      /// <summary>
      /// Sets Expanded on the folder and, recursively, on every subfolder; folder items are not
      /// touched.
      /// </summary>
      void ExpandFolder(IFolder folder) {
         folder.Expanded = true;
         foreach(IFavoriteBaseItem item in folder.Items) {
            if(item.IsFolder) ExpandFolder(item as Folder);
         }
      }

      /// <summary>
      /// Mirror of ExpandAll with expanded false, down to the virtual root itself.
      /// </summary>
      public void CollapseAll() {
         // tell controller to reset all inheriting folders............
         OnFavoritesFoldersReset(false);
         CollapseFolder(_virtualRoot);
         OnFavoritesChanged(-1, false);
      }

      void CollapseFolder(IFolder folder) {
         folder.Expanded = false;
         foreach(IFavoriteBaseItem item in folder.Items) {
            if(item.IsFolder) CollapseFolder(item as Folder);
         }
      }

      /// <summary>
      /// Looks up the favorite by its key and turns it into a Node: ids with a quick-link,
      /// object-navigation, mutable, synthetic or empty-page prefix, and WEB favorites, become a
      /// MutableNode built from the stored name, id, URL and canvas type; other ids are resolved on
      /// the active service's connection. Returns null when the key is unknown, no connection fits
      /// or the node is not found.
      /// </summary>
      public static async Task<Node> GetNode(string favoriteId) {
         using(new Footprint(null, "FavoriteId=", favoriteId)) {
            Node node = null;
            if(!ListOfFavorites.ContainsKey(favoriteId)) {
               Log.Warn("FavoriteId - " + favoriteId + " not found in ListOfFavorites");
               return null;
            }
            Favorite favorite = ListOfFavorites[favoriteId];

            Log.Verbose("Found favorite with name: " + favorite.Name + " and node Id: " + favorite.NodeId);
            if (favorite.NodeId.StartsWith("QL:") || favorite.NodeId.StartsWith("OBN:") || favorite.NodeId.StartsWith("mutable#") || favorite.NodeId.StartsWith("SYNTH:") ||
               favorite.NodeId.StartsWith("__EMPTY_GUI_PAGE__") || favorite.Type == ConnectionType.WEB) { // Favorites stored in former NWBC versions have fully qualified URLs as second part.
               // The synthetic web connection is used when the active service is that connection
               // or the favorite is WEB; otherwise the first active connection whose GUID or name
               // equals the active service is taken.
               Connection conn = (ActiveServiceName == SyntheticRuntime.WEB_CONNECTION.Name || favorite.Type == ConnectionType.WEB ? SyntheticRuntime.WEB_CONNECTION : null);
               if (conn == null)
               {
                  foreach (Connection c in FederatedRuntime.INSTANCE.ActiveConnections) {
                     if (c.LandscapeService.GUID == ActiveServiceId || c.Name == ActiveServiceName) { // work arround for favorite has no ServiceId and only one connection to AS-ABAP
                        conn = c;
                        break;
                     }
                  }
               } else {
                  Log.Verbose("Detected favorite (" + favorite.NodeId + ") as pure web content. Using synthetic runtime web connection !!! => no window.external");
               }
               if (conn == null) {
                  Log.Warn("No suitable connection found. Not possible to rsolve the favorites node Id.");
                  return null;
               }
               // The stored URL drives navigation for these ids, which is why
               // CheckAndRepairFavorites prefixes 'QL:' to favorites it can no longer match to a
               // node.
               node = new MutableNode(conn, favorite.Name, favorite.NodeId, favorite.Url, favorite.CanvasAppType);
            } else {
               // GUID first with the name as fallback, the same order CheckAndRepairFavorites
               // uses.
               var con = FederatedRuntime.INSTANCE.FindConnectionById(ActiveServiceId);
               if (con == null) {
                  con = FederatedRuntime.INSTANCE.FindConnection(ActiveServiceName);
               }
               if (con != null) { 
                  node = await con.FindNode(favorite.NodeId);
               }
            }
            // The flags are set on the returned node whether it was built here or returned by
            // FindNode.
            if(node != null) {
               node.IsSystemFavorite = favorite.IsSystemFavorite;
               node.IsFavorite = true;
               Log.Verbose("Found or created node for favorite: " + node.ToString());
            } else {
               Log.Warn("No suitable node found for given favorite ID !!!");
            }
            return node;
         }
      }

      /// <summary>
      /// Overload for links that carry their own ConnectionName and ServiceId instead of the active
      /// service. Prefixed ids and links on the synthetic web connection become a MutableNode; ids
      /// starting with FavfolderPrefix return null; the rest are looked up on the connection found
      /// by ServiceId, then by ConnectionName. Unlike the other overload, no favorite flags are set
      /// on the result.
      /// </summary>
      public static async Task<Node> GetNode(IBaseLink favorite) {
         Node node = null;
         if (favorite.NodeId.StartsWith("QL:") || favorite.NodeId.StartsWith("OBN:") || favorite.NodeId.StartsWith("mutable#") || favorite.NodeId.StartsWith("SYNTH:") ||
            favorite.ConnectionName == SyntheticRuntime.WEB_CONNECTION.Name) {
            // For the MutableNode branch a WEB link also selects the synthetic web connection;
            // otherwise an active connection with exactly the link's ConnectionName is required,
            // and without one the result is null.
            Connection conn = (favorite.ConnectionName == SyntheticRuntime.WEB_CONNECTION.Name || favorite.Type == ConnectionType.WEB ? SyntheticRuntime.WEB_CONNECTION : null);
            if (conn == null) {
               foreach (Connection c in FederatedRuntime.INSTANCE.ActiveConnections) {
                  if (c.Name == favorite.ConnectionName) {
                     conn = c;
                     break;
                  }
               }
            } else {
               Log.Verbose("Detected favorite (" + favorite.NodeId + ") as pure web content. Using synthetic runtime web connection !!! => no window.external");
            }
            if (conn == null)
               return null;
            node = new MutableNode(conn, favorite.DisplayName, favorite.NodeId, favorite.Url, favorite.CanvasAppType);
         } else if (!favorite.NodeId.StartsWith(FavfolderPrefix)) {
            Connection con = FederatedRuntime.INSTANCE.FindConnectionById(favorite.ServiceId);
            if (con == null) {
               // The name-based fallback.
               con = FederatedRuntime.INSTANCE.FindConnection(favorite.ConnectionName);
            }
            if (con != null) {
               node = await con.FindNode(favorite.NodeId);
            }
         }
         return node;
      }

      #endregion

       #region Loading / Saving
      /// <summary>
      /// Rebuilds the model from disk with isRefresh true, so a BC file is parsed even when its
      /// timestamp is unchanged; without any favorites file or backup, old favorites are converted
      /// instead. Unlike Init it keeps LastTimeStamp, clears WebFavoritesFolder, leaves the new
      /// folders at their default expand state and does not subscribe again; isMigration only
      /// reaches LoadFavorites, while the collect step here uses the new format.
      /// </summary>
      public async Task Reload(bool isMigration = false) {
          ListOfFavorites = new Dictionary<string, Favorite>();
          Selections = new List<Selection>();
          References = new List<ReferenceItem>();
          WebFavorites = new List<WebFavorite>();

         _virtualRoot = new Folder { IsRoot = true };
         _virtualAbapRoot = new Folder();
         WebFavoritesFolder = null;
         SystemSelectionsRoot    = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_SYSTEM_FAVORITES_MENU));
         WebFavoritesRoot        = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_WEB_FAVORITES_MENU));
         WebFavoritesRoot.IsWebFavorite = true;
         EasyAccessRoot           = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_ABAP_FAVORITES_MENU));
         EasyAccessRoot.IsSystemFavorite = true;
         LoadFavorites(isMigration, true);
         
          InternalCollectFavorites();
         await InternalCollectSystemFavorites();
      }

      /// <summary>
      /// Serializes the dictionary, the selections and the web-favorites folder into one XML
      /// document and overwrites FilenameBC. Errors are logged, not thrown, and the steps after the
      /// write still run: the reload flag is set and the change is broadcast.
      /// </summary>
      public void SaveFavorites() {
         using(new Footprint()) {
            string filename = FilenameBC;
            try {
               XmlDocument xDoc = new XmlDocument();
               XmlElement xRoot = xDoc.CreateElement("SAPBCFavorites");
               xDoc.AppendChild(xRoot);
               xRoot.SetAttribute("version", "2.0");
                // The same value is kept in memory and written with millisecond precision;
                // ToString truncates, so a save at 10:15:30.4567 is written as 101530.456, and the
                // reparsed value is not later than LastTimeStamp, so NeedToLoadFavorites treats
                // this manager's own file as unchanged.
                LastTimeStamp = System.DateTime.Now;
               xRoot.SetAttribute("timestamp", LastTimeStamp.ToString("yyyyMMdd_HHmmss.fff"));

               FavoritesSerializer.PersistFavorites(ListOfFavorites, xRoot, xDoc);
               // Selections are persisted relative to this connection: the synthetic connection
               // under the simulator, otherwise the active primary one.
               Connection conn = _useSimulator ? _simulatorConnection : FederatedRuntime.INSTANCE.ActivePrimaryConnection;
               FavoritesSerializer.PersistSelections(Selections, xRoot, xDoc, _systemSelections, conn);
               FavoritesSerializer.PersistWebFavorites(_webFavorites, xRoot, xDoc);

               // FileMode.Create replaces any existing file rather than appending to it.
               using (FileStream fos = new FileStream(filename, FileMode.Create)) {
                  using (StreamWriter sw = new StreamWriter(fos)) {
                     try {
                        xDoc.Save(sw);
                        sw.Flush();
                        sw.Close();
                     } catch (Exception e) {
                        Log.LogException(e, "Failed to persist favorites.");
                     }
                  }
               }
            } catch(Exception e) {
               Log.LogException(e, "Failed to persist favorites");
            }

            // Set even when writing failed, so the next LoadFavorites parses whatever is on disk.
            _reloadFavorites = true;
            bool isWebLink = false;
            // With a WEB_LINK primary connection the change command is also sent back to the
            // sender; without a runtime instance or primary connection, isWebLink stays false.
            if (FederatedRuntime.INSTANCE != null && FederatedRuntime.INSTANCE.ActivePrimaryConnection != null) { 
               isWebLink = FederatedRuntime.INSTANCE.ActivePrimaryConnection.Type.Equals(ConnectionType.WEB_LINK) ? true : false;
            }
            SendFavoritesChangedCmd(isWebLink);
         }
      }
       
       /// <summary>
       /// Broadcasts a FAVORITES / MODIFIED persisted-data change; does nothing when there is no
       /// runtime instance.
       /// </summary>
       private static void SendFavoritesChangedCmd(bool toSender)
       {
            if (FederatedRuntime.INSTANCE != null)
  
               FederatedRuntime.INSTANCE.SendPersistedDataChangedCmd(
                          PersistedDataType.FAVORITES, RefreshDataState.MODIFIED, toSender);
         }

      /// <summary>
      /// Deletes favorites files and their backups: Filename and FilenameBC are always removed,
      /// OldFilename and FilenameNwbc only when allFiles is true. Missing files are skipped; the
      /// first exception stops all further deletions and makes the result false.
      /// </summary>
      public static bool DeleteFavoriteFiles(bool allFiles) {
         bool fileDeleted = true;
         try {
            IOrderedEnumerable<string> backups = null;
            if(allFiles) {   
               // old favorites file (NWBC > 7.x.x.x)
               string filename = OldFilename;
               if(File.Exists(filename))
                  File.Delete(filename);

               // Backups are listed even when the main file was absent, so backups without a main
               // file are removed too.
               backups = FileBackup.GetListOfBackups(filename);
               if(backups != null)
                  foreach(string bak in backups) {
                     if(File.Exists(bak))
                        File.Delete(bak);
                  }

               // new favorites file (NWBC 7.x.x.x)
               filename = FilenameNwbc;
               if(File.Exists(filename))
                  File.Delete(filename);

               backups = FileBackup.GetListOfBackups(filename);
               if(backups != null)
                  foreach(string bak in backups) {
                     if(File.Exists(bak))
                        File.Delete(bak);
                  }
            }

            // old SAPFavorites file (NWBC <= 7.01.295)
            string sapFilename = Filename;
            if(File.Exists(sapFilename))
               File.Delete(sapFilename);

            backups = FileBackup.GetListOfBackups(sapFilename);
            if(backups != null)
               foreach(string bak in backups) {
                  if(File.Exists(bak))
                     File.Delete(bak);
               }

            // new BC favorities file format 
            string bcFilename = FilenameBC;
            if(File.Exists(bcFilename))
               File.Delete(bcFilename);

            backups = FileBackup.GetListOfBackups(bcFilename);
            if(backups != null)
               foreach(string bak in backups) {
                  if(File.Exists(bak))
                     File.Delete(bak);
               }
         } catch(Exception e) {
            Log.LogException(e, "Delete favorite files");
            fileDeleted = false;
         }
         return fileDeleted;
      }
      #endregion

      #region Check and repair

      /// <summary>
      /// Receives each favorite whose URL matched several nodes, together with those candidate
      /// nodes.
      /// </summary>
      public delegate void AmbiguousFavoritesFoundEventHandler(Dictionary<IFavorite, List<Node>> ambiguousFavorites);

      public event AmbiguousFavoritesFoundEventHandler AmbiguousFavoritesFound;

      /// <summary>
      /// Re-validates active favorites resolved through the active connection's node tree. When the
      /// stored node no longer matches the canvas type and URL, or is gone, nodes matching the
      /// stored URL are searched: one match takes over the NodeId, several are reported through
      /// AmbiguousFavoritesFound, none leaves the favorite navigable by URL. Returns whether
      /// anything changed and saves then; with ambiguities and a subscriber it returns false
      /// without saving.
      /// </summary>
      public  async Task<bool> CheckAndRepairFavorites()
       {
        bool favoritesChanged = false;

         Dictionary<IFavorite, List<Node>> ambiguousFavorites = new Dictionary<IFavorite, List<Node>>();

         
         Connection conn = FederatedRuntime.INSTANCE.FindConnectionById(ActiveServiceId);
         if (conn == null) {
            conn = FederatedRuntime.INSTANCE.FindConnection(ActiveServiceName);
         }

         if (conn != null) {
            // Iterate over all favorites
            foreach (IFavorite favorite in GetActiveFavorites()) {
               // Favorites with a prefixed id, WEB type or the system flag are not checked, so a
               // favorite once switched to 'QL:' stays on URL navigation in later runs.
               if (!favorite.NodeId.StartsWith("QL:") && !favorite.NodeId.StartsWith("OBN:") && !favorite.NodeId.StartsWith("mutable#") && !favorite.NodeId.StartsWith("SYNTH:") && !(favorite.Type == ConnectionType.WEB) && (favorite.IsSystemFavorite == false)) {

                  Node nodeFoundByOldNodeId = await conn.FindNode(favorite.NodeId);
                  if (nodeFoundByOldNodeId != null) {
                     // Is the favorite still valid? 

                     // Current node Id or URL has changed
                     if (!nodeFoundByOldNodeId.Matches(favorite.CanvasAppType, favorite.Url)) {
                        // Try to find a node that matches the favorite by its URL

                        List<Node> matchingNodes = conn.FindMatchingNodes(favorite.CanvasAppType, favorite.Url);
                        // Example: node N1 still exists but no longer matches; if the stored URL
                        // matches only node N7, the NodeId becomes N7; if it matches N7 and N9,
                        // the favorite is reported as ambiguous and keeps N1.
                        int matchCount = matchingNodes.Count;

                        if (matchCount > 0) {
                           string message = "Favorite '" + favorite.Name + "': URL didn't match node '" + nodeFoundByOldNodeId.Id + "'. ";
                           if (matchCount == 1) {
                              // If unique just take it and update the favorite
                              favorite.NodeId = matchingNodes[0].Id;
                              message += "Assigned matching node '" + favorite.NodeId + "'.";
                           } else {
                              // otherwise store it to be handled by user later
                              ambiguousFavorites.Add(favorite, matchingNodes);
                              message += "Found several matching nodes. Let user choose later.";
                           }

                           Log.Warn(message);
                        } else {
                           // If no matching node could be found fallback to URL but update URL (it may have changed)
                           if (favorite.CanvasAppType == nodeFoundByOldNodeId.CanvAppType) {
                              favorite.Url = nodeFoundByOldNodeId.Url;
                           } else {
                              // protect favorite by using _resolve mechanism 
                              favorite.NodeId = "QL:" + favorite.NodeId;
                              Log.Warn("Favorite '" + favorite.Name + "': URL didn't match node '" + nodeFoundByOldNodeId.Id + "' and no other matching node was found. Switched favorite to plain URL navigation.");
                           }
                        }

                        favoritesChanged = true;
                     }
                  } else {
                     // Favorite not valid, node Id doesn't exist anymore

                     // Try to find a node that matches the favorite by its URL                                      
                     List<Node> matchingNodes = conn.FindMatchingNodes(favorite.CanvasAppType, favorite.Url);
                     int matchCount = matchingNodes.Count;

                     // Same matching as above for a node id that no longer exists in the
                     // connection's tree.
                     if (matchCount > 0) {
                        string message = "Favorite '" + favorite.Name + "': Old node '" + favorite.NodeId + "' not found. ";
                        if (matchCount == 1) {
                           // If unique just take it and update the favorite
                           favorite.NodeId = matchingNodes[0].Id;
                           message += "Assigned matching node '" + favorite.NodeId + "'.";
                        } else {
                           // otherwise store it to be handled by user later
                           ambiguousFavorites.Add(favorite, matchingNodes);
                           message += "Found several matching nodes. Let user choose later.";
                        }

                        Log.Warn(message);
                     } else {
                        // If no matching node could be found mark as Url-Only url
                        favorite.NodeId = "QL:" + favorite.NodeId;
                        Log.Warn("Favorite '" + favorite.Name + "': Old node '" + favorite.NodeId + "' not found and no other matching node was found. Switched favorite to plain URL navigation.");
                     }

                     favoritesChanged = true;
                  }
               }
            }
         }

         // With ambiguities and a subscriber, saving is left to the handler, so the other repairs
         // made in this run stay in memory for now; without a subscriber, ambiguous favorites keep
         // their old ids and the remaining changes are saved.
         if (ambiguousFavorites.Count > 0 && AmbiguousFavoritesFound != null) {
            AmbiguousFavoritesFound(ambiguousFavorites);
            // Delay saving
            return false;
        }
         if (favoritesChanged) {
            SaveFavorites();
         }
        return favoritesChanged;
      }
      #endregion

      /// <summary>
      /// Text dump of the whole displayed tree, for diagnostics.
      /// </summary>
      internal string DumpActiveRootToString() {
         return FavoritesHelper.DumpAllToString(_virtualRoot);
      }

      #region Internal methods
      /// <summary>
      /// Removes only the dictionary entry; folder items pointing at it stay in the tree and no
      /// longer find a favorite in later lookups.
      /// </summary>
      public void RemoveFavorite(string favId)
      {
         if (ListOfFavorites.ContainsKey(favId))
             ListOfFavorites.Remove(favId);
      }

      /// <summary>
      /// Recursively removes from the dictionary every favorite referenced by a folder item under
      /// dir; the folder tree itself is left unchanged.
      /// </summary>
      public void RemoveAllFavoritesInFolder(Folder dir)
       {
           if (!dir.HasFolderItems && !dir.HasFolders)
               return;
           foreach (IFavoriteBaseItem item in dir.Items)
           {
         FolderItem fav = item as FolderItem;
               if (fav != null)
               {
                   RemoveFavorite(fav.FavoriteId);
               }
         else
               {
            Folder subDir = item as Folder;
                   if(subDir != null)
                  {
                      RemoveAllFavoritesInFolder(subDir);
                  }
               }

           }
       }

      /// <summary>
      /// Builds the tree for the active primary connection from the loaded model. A selection
      /// belongs to the connection when its GUID or name matches; it is shown when client and
      /// hashed user equal the connection's, or, for non-WEB_LINK connections, when both pass
      /// IsEqualOnlyIfSet. Every selection of that connection, shown or not, then takes the
      /// connection's current GUID and name. References and web favorites are merged after the
      /// selections.
      /// </summary>
      internal void InternalCollectFavorites(bool isMigration = false) { 
         Connection activeConn = FederatedRuntime.INSTANCE.ActivePrimaryConnection;
         if(activeConn == null) return; // connection are destroyed in tasklist export validate connection
         foreach(Selection selection in Selections) {
            if(selection.ServiceId == activeConn.LandscapeService.GUID || selection.ServiceName == activeConn.Name) {
               // 1.03.2013.3166.2602: changed this to prevent new clients, i.e. user mapping to pollute other systems
               // with their selections.
               string userSha512 = activeConn.CurrentUser.IsSet() ? activeConn.CurrentUser.ToLowerInvariant().Sha512() : null;
               if(selection.Client == activeConn.Client && selection.UserId == userSha512 || 
                  activeConn.Type != ConnectionType.WEB_LINK && selection.Client.IsEqualOnlyIfSet(activeConn.Client) && selection.UserId.IsEqualOnlyIfSet(userSha512)) {
                  selection.ActiveSelection = true;
                  // The matched selection's service name and GUID become the active ones that
                  // GetNode and CheckAndRepairFavorites resolve against; with several matches the
                  // last one wins.
                  ActiveServiceName = selection.ServiceName;
                  ActiveServiceId = selection.ServiceId;
                  InternalAddSelection(selection);
               }
               selection.ServiceId = activeConn.LandscapeService.GUID;
               selection.ServiceName = activeConn.Name;
            }
         }

         foreach(ReferenceItem item in References) {
            InternalAddOrMergeRefItem(item);
         }

         // Migration reads the flat WebFavorites list built by MigrateToWebFavorites; otherwise
         // the loaded WebFavoritesFolder tree replaces the web favorites folder contents.
         if (isMigration) {
            foreach (WebFavorite webFavItem in WebFavorites) {
               InternalAddWebFavoriteItem(webFavItem);
            }
         } else {
            InternalAddWebFavoriteItemsNewFormat(WebFavoritesFolder);
         }

      }

      /// <summary>
      /// Appends the selection's top-level items to the system-selections folder, so several
      /// matching selections end up side by side, then re-parents its top-level items. Afterwards
      /// every folder item in the whole tree, not only the new ones, gets its Favorite from the
      /// dictionary after ValidateFavorite, which may rewrite the stored URL's host.
      /// </summary>
      internal void InternalAddSelection(Selection selection) {            
         _systemSelections.Items.AddRange(selection.Root.Items);
         foreach(IFavoriteBaseItem item in _systemSelections.Items) {
            if(item.IsFolder) {
               Folder folder = item as Folder;
               if(folder != null) folder.InternalParent = _systemSelections;
            } else {
               FolderItem folderItem = item as FolderItem;
               if(folderItem != null) folderItem.InternalParent = _systemSelections;
            }
         }
         // Parent links are what GetFolderHierarchy climbs, so the top folder is hooked back to
         // the virtual root here.
         _systemSelections.InternalParent = _virtualRoot;

         List<FolderItem> tableList = FolderItems;
         foreach(FolderItem fItem in tableList) {
            if(ListOfFavorites.ContainsKey(fItem.FavoriteId)) {
               Favorite favorite = ListOfFavorites[fItem.FavoriteId];
               favorite = ValidateFavorite(favorite);
               fItem.Favorite = favorite;
            }
         }
      }

      /// <summary>
      /// This function create a new uuid for each subdirectory in the given webfavorites folder.
      /// And set this new uuid for each folderItem inside the subdirectory
      /// </summary>
      /// <param name="folder"></param>
      private void MigrateGUIDs(IFolder folder) {    
         // One fresh GUID per folder level: when the folder has any items, it takes the GUID as
         // its Uuid and each folder item directly inside gets it as its WebFavItem.FolderId, while
         // each subfolder is marked as a web favorite and walked with its own GUID. This Uuid and
         // FolderId pair is what MergeWebFavItemIntoFolder compares; an empty folder keeps its old
         // Uuid.
         string guid = Guid.NewGuid().ToString();           
         foreach(IFavoriteBaseItem fav in folder.Items) {                
            if(fav.IsFolder) {     
               Folder subF = fav as Folder;
               fav.IsWebFavorite = true;
               folder.Uuid = guid;                     
               MigrateGUIDs(subF);
            } else {
               FolderItem item = fav as FolderItem;
               if(item != null) {
                  item.WebFavItem.FolderId = guid;        
                  folder.Uuid = guid;            
               }
            }
         }
      }

      /// <summary>
      /// Converts old reference items into web favorites and rewrites storage in the new format.
      /// Order matters: the tree is collected in migration mode, GUIDs are aligned once it exists,
      /// unused selections are pruned, the file is saved, which creates FilenameBC so Init will not
      /// migrate again, and the model is reloaded from that file.
      /// </summary>
      private async Task MigrateToWebFavorites() {
         using(new Footprint()) {
            foreach(ReferenceItem item in References) {
               // FavoriteId, FolderId and Folders carry over, while the record and its folder item
               // get new GUIDs.
               WebFavorite webFav = new WebFavorite {
                  Uuid = Guid.NewGuid().ToString(),
                  FavoriteId = item.FavoriteId,
                  FolderId = item.FolderId,
                  FolderItemId = Guid.NewGuid().ToString(),
                  Folders = item.Folders
               };
               WebFavorites.Add(webFav);
            }
            // Clearing here keeps InternalCollectFavorites from also merging these items into the
            // virtual root as references.
            References.Clear();
            InternalCollectFavorites(true);
            await InternalCollectSystemFavorites();

            //Migrate also the uuid of all web favorites folder and all folder items to match each other
            foreach(IFavoriteBaseItem item in _webFavorites.Items) {
               // Only top-level folders start a GUID walk; items lying directly under the web
               // favorites root keep the FolderId they were given.
               if(item.IsFolder) {
                  Folder folder = item as Folder;
                  MigrateGUIDs(folder);           
               }
            }

            UpdateSelections();
            SaveFavorites();
            await Reload(true);
         }
      }

      /// <summary>
      /// remove selections which are not used anymore for migration, to prevent pollutions in selection folder
      /// </summary>
      private void UpdateSelections() {
         // Replaces the system-selections folder object itself, so SystemSelectionsRoot and the
         // next SaveFavorites see the filtered result.
         _systemSelections = GetUsedSelectionsForMigration(_systemSelections);
      }

      /// <summary>
      /// Returns folder unchanged when it holds folder items but no subfolders; returns null for an
      /// empty folder other than the system-selections root, which drops it from its parent;
      /// otherwise starts from folder.Copy() and adds each kept subfolder result and each
      /// non-folder item. Example: a root with an empty folder A and a folder B holding items keeps
      /// B and drops A. On an exception the partly built result is returned.
      /// </summary>
      private Folder GetUsedSelectionsForMigration(Folder folder) {
         if (folder == null) return null;
         Folder filteredFolder = folder.Copy();
         try
         {
         if (folder.HasFolderItems && !folder.HasFolders) {
            filteredFolder = folder;
         } else if(folder.Items.Count == 0 && folder != _systemSelections) {
            filteredFolder = null;
         } else {
            foreach (IFavoriteBaseItem fav in folder.Items)
            {
               if (fav.IsFolder)
               {
                  var subFolder = GetUsedSelectionsForMigration(fav as Folder);
                  if (subFolder != null)
                     filteredFolder.Items.Add(subFolder);
               }
               else
               {
                  filteredFolder.Items.Add(fav);
               }
            }
         }
         }
         catch (Exception ex)
         {
            Log.LogException(ex, "GetUsedSelectionsForMigration");   
         }
         return filteredFolder;
      }

      #endregion
      

      #region Private helpers
      /// <summary>
      /// Places one flat web favorite record unless an item with its FolderItemId already exists. A
      /// record with exactly one folder chain is nested by MergeWebFavItemIntoFolder; any other
      /// count, including zero, puts the item directly under the web favorites root. Items whose
      /// FavoriteId is not in the dictionary are dropped.
      /// </summary>
      internal void InternalAddWebFavoriteItem(WebFavorite webFavItem)
      {
         
         if (!_webFavorites.ContainsFolderItem(webFavItem.FolderItemId)) {
            if (webFavItem.Folders.Count == 1) {
               MergeWebFavItemIntoFolder(_webFavorites, webFavItem.Folders.GetFolderByIndex(0), webFavItem);
            } else {
               FolderItem item = new FolderItem {
                  Uuid = webFavItem.FolderItemId,
                  FavoriteId = webFavItem.FavoriteId,
                  InternalParent = _webFavorites,
                  IsWebFavorite = true
               };               
               item.WebFavItem = webFavItem;
               if (ListOfFavorites.ContainsKey(item.FavoriteId)) {
                  item.Favorite = ListOfFavorites[item.FavoriteId];
                  _webFavorites.Items.Add(item);
               }
            }
         }
      }
                  
      /// <summary>
      /// Moves the loaded tree's top-level items under the web favorites root, replacing what was
      /// there, marks them as web favorites and re-parents them; deeper items keep the flags and
      /// parents they were loaded with. A null folder leaves the current contents untouched.
      /// </summary>
      internal void InternalAddWebFavoriteItemsNewFormat(Folder webfavs) {
         if(webfavs == null)
            return;

         _webFavorites.Items.Clear();
         _webFavorites.Items.AddRange(webfavs.Items);
            
         foreach(IFavoriteBaseItem item in _webFavorites.Items) {
            if(item.IsFolder) {
               Folder folder = item as Folder;
               if(folder != null) {
                  folder.IsWebFavorite = true;
                  folder.InternalParent = _webFavorites;
               }
            } else {
               FolderItem fItem = item as FolderItem;
               if(fItem != null) {
                  fItem.IsWebFavorite = true;
                  fItem.InternalParent = _webFavorites;
               }
            }
         }
         _webFavorites.InternalParent = _virtualRoot;
      }

      /// <summary>
      /// This function merge webfavorites items that does not have multiple folders. (exist only in one subfolder)
      /// It merge the item into virtual root and creates in the same time all it's subfolders.
      /// i.e. if webFavItem has only one reference from this example : 
      /// webfavFolder - {Folder1 - {Folder2 - {item1, item,...}}} => virtualRoot will be : {Folder1 - {Folder2 {item1, item2}}}
      /// </summary>
      /// <param name="virtualRoot"></param>
      /// <param name="webfavFolder"></param>
      /// <param name="webFavItem"></param>
      private void MergeWebFavItemIntoFolder(Folder virtualRoot, Folder webfavFolder, WebFavorite webFavItem) {
         // Example: a record whose chain is F1 > F2 with FolderId equal to F2's Uuid: a copy of F1
         // is created at the root if no folder of that name exists, its Uuid differs from FolderId
         // so the call descends to F2, which is created under F1 and matches, so the item is added
         // there. Descent happens only when the source folder has exactly one subfolder; otherwise
         // the item is not placed.
         if (!virtualRoot.Items.ContainsFolderName(webfavFolder.Name)) {
            Folder folder = new Folder {
               Uuid = webfavFolder.Uuid,
               Name = webfavFolder.Name,
               Expanded = webfavFolder.Expanded,
               Hidden = webfavFolder.Hidden,
               InternalParent = virtualRoot,
               IsWebFavorite = true,
            };
            virtualRoot.Items.Add(folder);
         }

         Folder virtualFolder = virtualRoot.Items[webfavFolder.Uuid] as Folder;
         
         if (virtualFolder != null && webFavItem.FolderId == virtualFolder.Uuid) {
            if (ListOfFavorites.ContainsKey(webFavItem.FavoriteId)) {
               FolderItem item = new FolderItem {
                  Uuid = webFavItem.FolderItemId,
                  FavoriteId = webFavItem.FavoriteId,
                  InternalParent = virtualFolder,
                  IsWebFavorite = true,
                  WebFavItem = webFavItem
               };

               item.Favorite = ListOfFavorites[item.FavoriteId];
               virtualFolder.Items.Add(item);
            }            
         } else {
            if (webfavFolder.Items.FolderCount == 1) { // Recursion only if needed
               MergeWebFavItemIntoFolder(virtualFolder, webfavFolder.Items.GetFolderByIndex(0), webFavItem);
            }
         }
      }

      /// <summary>
      /// Same placement as the web favorite path but for reference items in the virtual root, with
      /// created items and folders flagged IsReferenced and the ReferenceItem attached.
      /// </summary>
      internal void InternalAddOrMergeRefItem(ReferenceItem refItem) {
         if(!_virtualRoot.ContainsFolderItem(refItem.FolderItemId)) {
            if(refItem.Folders.Count == 1) {
               MergeRefItemIntoFolder(_virtualRoot, refItem.Folders.GetFolderByIndex(0), refItem);
            } else {
               FolderItem item = new FolderItem {
                  Uuid = refItem.FolderItemId,
                  FavoriteId = refItem.FavoriteId,
                  InternalParent = _virtualRoot
               };
               item.IsReferenced = true;
               item.RefItem = refItem;
               if(ListOfFavorites.ContainsKey(item.FavoriteId)) {
                  item.Favorite = ListOfFavorites[item.FavoriteId];
                  _virtualRoot.Items.Add(item);
               }
            }
         }
      }

       /// <summary>
       /// Climbs parent links until the parent is missing or is the virtual root and returns the
       /// folder reached, e.g. F3 inside F2 inside F1 under the root returns F1.
       /// </summary>
       internal static Folder GetFolderHierarchy(Folder folder)
       {
           if (folder.Parent == null || folder.Parent == _virtualRoot)
               return folder;
           return GetFolderHierarchy(folder.InternalParent);
       }

      /// <summary>
      /// Same climb, bounded by the web favorites folder instead of the virtual root.
      /// </summary>
      internal static Folder GetWebFavFolderHierarchy(Folder folder)
      {
         if (folder.Parent == null || folder.Parent == _webFavorites)
            return folder;
         return GetWebFavFolderHierarchy(folder.InternalParent);
      }

      private void MergeRefItemIntoFolder(Folder virtualRoot, Folder refFolder, ReferenceItem refItem) {
         if (!virtualRoot.Items.ContainsFolderName(refFolder.Name)) {
            Folder folder = new Folder {
               Uuid = refFolder.Uuid,
               Name = refFolder.Name,
               Expanded = refFolder.Expanded,
               Hidden = refFolder.Hidden,
               InternalParent = virtualRoot,
               IsReferenced = true,
            };
            virtualRoot.Items.Add(folder);
         }

         Folder virtualFolder =  virtualRoot.Items[refFolder.Uuid] as Folder;

         if (virtualFolder != null && refItem.FolderId == virtualFolder.Uuid) {
            FolderItem item = new FolderItem {
            Uuid = refItem.FolderItemId,
               FavoriteId = refItem.FavoriteId,
               InternalParent = virtualFolder
            };
            item.IsReferenced = true;
            item.RefItem = refItem;
            if (ListOfFavorites.ContainsKey(item.FavoriteId))
            {
               item.Favorite = ListOfFavorites[item.FavoriteId];
               virtualFolder.Items.Add(item);
            }
         } else {
            if (refFolder.Items.FolderCount == 1) { // Recursion only if needed
               MergeRefItemIntoFolder(virtualFolder, refFolder.Items.GetFolderByIndex(0), refItem);
            }
         }
      }

      /// <summary>
      /// Appends folder items depth first, visiting each folder's items in order and descending
      /// into subfolders where they appear; a null folder adds nothing.
      /// </summary>
      private static void GetFolderItems(IFolder folder, ref List<FolderItem> list) {
         if(folder == null)
            return;
         
         foreach(IFavoriteBaseItem item in folder.Items) {
            if(!item.IsFolder) {
               FolderItem fItem = item as FolderItem;
               if(fItem != null) list.Add(fItem);
            } else GetFolderItems(item as IFolder, ref list);
         }
      }

      /// <summary>
      /// Adds system favorites only when the runtime's _mixRemoteFavoritesIntoMenuTree flag is set:
      /// for each active non-IsFiori HTTP connection with a menu root, each folder child of its
      /// favorites menu becomes a folder under the easy-access root, parsed recursively, and a leaf
      /// child becomes a single favorite. Everything added is flagged IsSystemFavorite and
      /// registered through CreateFavorite under a new GUID on each run.
      /// </summary>
      private async Task InternalCollectSystemFavorites() {
         bool prefMixRemoteFavoritesIntoMenuTree = FederatedRuntime.INSTANCE._mixRemoteFavoritesIntoMenuTree;
         if (prefMixRemoteFavoritesIntoMenuTree) {
            foreach(Connection conn in FederatedRuntime.INSTANCE.ActiveConnections) {
               HttpConnection httpConn = conn as HttpConnection;
               if(httpConn != null && httpConn.Root != null && !httpConn.IsFiori) {
                  // The as-cast yields null for any other collection type, and the connection is
                  // then skipped.
                  List<Node> favoritesMenuChildren = httpConn.Root.GetFavoritesMenuChildren() as List<Node>;
                  if(favoritesMenuChildren != null) {
                     foreach(Node abapNode in favoritesMenuChildren) {
                        bool isFolder = await abapNode.HasChildren();
                        if(isFolder) {
                           // Usual case
                           IFolder folder = EasyAccessRoot.AddFolder(abapNode.DisplayName);
                           if(folder != null) {
                              folder.IsSystemFavorite = true;
                              await ParseSystemFavoritFolder(abapNode, folder);
                           }
                        } else {
                           // Paranoia case, should never happen
                           Favorite fav = await FavoritesManager.CreateFavorite(abapNode);
                           if(fav != null) {
                              fav.IsSystemFavorite = true;
                              EasyAccessRoot.AddFavorite(fav);
                           }
                        }

                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Mirrors a menu folder node into a favorites folder: child nodes with children become
      /// subfolders, the rest become favorites. HasChildren and GetChildren are awaited one node at
      /// a time.
      /// </summary>
      private async Task ParseSystemFavoritFolder(Node rootNode, IFolder root) {
         foreach(Node node in await rootNode.GetChildren()) {
            bool isFolder = await node.HasChildren();
            if(isFolder) {
               // A sibling folder of the same name takes the node's content too.
               IFolder folder = root.AddFolder(node.DisplayName) ?? root.GetFolderByName(node.DisplayName);
               folder.IsSystemFavorite = true;
               await ParseSystemFavoritFolder(node, folder);
            } else {
               Favorite fav = await FavoritesManager.CreateFavorite(node);
               if(fav != null) {
                  fav.IsSystemFavorite = true;
                  root.AddFavorite(fav);
               }
            }
         }
      }

      /// <summary>
      /// Combines favorites bound to folder items in the tree with used system favorites from the
      /// dictionary, in that order; CheckAndRepairFavorites and AllActiveFavorites read this list.
      /// </summary>
      private List<IFavorite> GetActiveFavorites() {
         List<IFavorite> result = new List<IFavorite>();

         List<FolderItem> items = FolderItems;
         // Add favorites inside Folder items
         foreach(FolderItem item in items) {
            if(ListOfFavorites.ContainsKey(item.FavoriteId)) {
               Favorite fav = ListOfFavorites[item.FavoriteId];
               result.Add(fav);
            }
         }

         // Add used system favorites, those which are no more avaible in the active connection
         foreach(Favorite fav in ListOfFavorites.Values) {
            if(fav.IsUsed && fav.IsSystemFavorite) {
               result.Add(fav);
            }
         }

         return result;
      }

      /// <summary>
      /// Clears IsUsed on a favorite when no folder item in the tree refers to it any longer; the
      /// entry itself stays in the dictionary, and a favorite still referenced is left alone.
      /// </summary>
      internal static void CheckFavorite(string favoriteId) {
         bool isUsed = false;

         List<FolderItem> items = FolderItems;
         foreach(FolderItem item in items) {
            if(item.FavoriteId == favoriteId) {
               isUsed = true;
               break;
            }
         }

         if(isUsed) return;

         if(ListOfFavorites.ContainsKey(favoriteId)) {
            Favorite fav = ListOfFavorites[favoriteId];
            fav.IsUsed = false;
            Log.Verbose("The favorite (Name = " + fav.Name + ", UUID = " + fav.Uuid + ") is not in use anymore and will be deleted.");
         }
      }

      /// <summary>
      /// Returns the same favorite object, possibly with its host rewritten in place, so the
      /// dictionary entry changes too. Nothing is done in the simulator, for a primary connection
      /// that is not an HttpConnection, is IsFiori or reports IsSystemInfoEmpty, or for node ids
      /// with '~' at index 3, such as "XYZ~123".
      /// </summary>
      private Favorite ValidateFavorite(Favorite favorite) {
         if (_useSimulator) { return favorite; }
         // validating NWBC.hostname needed: only for abap, include other validation, only for ep server
         HttpConnection httpConnection = FederatedRuntime.INSTANCE.ActivePrimaryConnection as HttpConnection;
         if (httpConnection == null || httpConnection.IsFiori || httpConnection.IsSystemInfoEmpty()) return favorite;

         Favorite fav = favorite;
         var nodeId = fav.NodeId;
         var url = fav.Url;

         if (nodeId.IsSet() && nodeId.Length > 3 && nodeId.Substring(3, 1).Equals("~")) { // OK, this a called URL Node meaning we do no further magic
            Log.Debug("Favorite contains node, nothing to do. node is :" + nodeId);
            return fav;
         }

         if (FederatedRuntimeUtil.IsItSapGuiUrl(httpConnection, url)) {
            try {
               Log.Debug("Favorite url is sap gui url ");
               // A URL SapguiUrl cannot parse throws, is logged, and leaves the favorite as it
               // was.
               var oldUrl = new SapguiUrl(url);
               // The host is rewritten with SERVER only when the stored host differs, ignoring case.
               if (oldUrl.Host != null && httpConnection.GetSysParamValue(SystemInfoParamT.SERVER).IsSet() &&
                     oldUrl.Host.ToLowerInvariant().Equals(httpConnection.GetSysParamValue(SystemInfoParamT.SERVER).ToLowerInvariant()) == false) {
                  Log.Debug("Host of favorite url :" + oldUrl.Host + " has to be replaced by " + httpConnection.GetSysParamValue(SystemInfoParamT.SERVER));
                  FederatedRuntimeUtil.ReplaceHostForWebGuiUrl(ref url, httpConnection);
                  fav.Url = url;
               }
            } catch (Exception e) {
               Log.LogException(e, "Validate favorites Url");
            }
         }
         return fav;
      }
      #endregion

      #region Import/Export favorites

      /// <summary>
      /// Creates an importer for the type and path, imports into importFolder and, only when
      /// something was imported, hangs importFolder under parent, registers its favorites and
      /// raises FavoritesChanged with save true. Returns false when no importer exists, the import
      /// fails or the result is empty; the parent link is set only when parent is a Folder.
      /// </summary>
      public async Task<bool> ImportFavorites(ImportType importType, string path, Folder importFolder, IFolder parent) {
         using(new Footprint()) {
            favorites.Import.ImporterFactory factory = new favorites.Import.ImporterFactory();
            IFavoritesImporter importer = factory.Create(importType, path);
            if(importer != null && importType.Equals(ImportType.EASY_ACCESS)) {
               // Easy-access imports read the primary connection's favorites menu; without an HTTP
               // primary connection or a menu root, the source passed is null.
               HttpConnection conn = FederatedRuntime.INSTANCE.ActivePrimaryConnection as HttpConnection;
               (importer as IEasyAccessFavoritesImporter)?.SetSource(conn?.Root?.GetFavoritesMenuChildren() as List<Node>);
            }

            if(importer != null && await importer.Import(importFolder)) {
               if(importFolder.HasChildren) {
                  importFolder.InternalParent = parent as Folder;
                  parent.Items.Add(importFolder);
                  AddImportedFavsToList(importFolder);
                  OnFavoritesChanged(-1);
                  return true;
               }

               return false;
            }

            return false;
         }
      }

      /// <summary>
      /// Registers every imported favorite under its own Uuid, recursing into subfolders; a Uuid
      /// already present keeps the existing entry.
      /// </summary>
      private void AddImportedFavsToList(Folder importedFavorites) {
         if(importedFavorites.HasChildren) {
            foreach(IFavoriteBaseItem item in importedFavorites.Items) {
               if(!item.IsFolder) {
                  FolderItem fItem = item as FolderItem;
                  if(fItem != null && !ListOfFavorites.ContainsKey(fItem.Favorite.Uuid)) {
                     ListOfFavorites.Add(fItem.Favorite.Uuid, fItem.Favorite);
                  }
               } else {
                  Folder folder = item as Folder;
                  if(folder != null) AddImportedFavsToList(folder);
               }
            }
         }
      }
      #endregion

      #region Legacy support
      /// <summary>
      /// Under the simulator each file name gets a _TEST variant inside _simulatorPath, or the
      /// application-data default when that path is unset; otherwise the fixed folder under the
      /// application-data folder is used.
      /// </summary>
      internal static string FilenameBC => _useSimulator ?
                                 Path.Combine(_simulatorPath.IsSet() ? _simulatorPath : Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"SAP\NWBC"), "BCFavorites_TEST.xml") :
                                 Path.Combine(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"SAP\NWBC"), "BCFavorites.xml");


      /// <summary>
      /// Filename is the SAPBCFavorites file that LoadFavorites calls newFilename and ranks below
      /// the BC file.
      /// </summary>
      internal static string Filename => _useSimulator ?
                                 Path.Combine(_simulatorPath.IsSet() ? _simulatorPath : Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"SAP\NWBC"), "SAPBCFavorites_TEST.xml") :
                                 Path.Combine(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"SAP\NWBC"), "SAPBCFavorites.xml");
      

      /// <summary>
      /// FilenameNwbc is the NwbcFavorites file, which LoadFavorites uses only when the
      /// SAPBCFavorites file, the BC file and any BC backup are all absent.
      /// </summary>
      internal static string FilenameNwbc => _useSimulator ?
                                 Path.Combine(_simulatorPath.IsSet() ? _simulatorPath : Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"SAP\NWBC"), "NwbcFavorites_TEST.xml") :
                                 Path.Combine(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"SAP\NWBC"), "NwbcFavorites.xml");      
           

      /// <summary>
      /// Coalesces save requests: the first call schedules SaveFavorites on the UI thread after
      /// 1000 ms, and later calls before it runs are ignored, because that save writes the state
      /// current when it runs. The flag is cleared after the save returns.
      /// </summary>
      public void MarkForSave() {
         if(_saveRequested == false) { // In case UI screws up ....
            _saveRequested = true;
            int saveDelay = 1000; // In milli seconds
            UI.Thread.BeginRun(
             delegate (TaskState state, object[] args) {
                SaveFavorites();
                _saveRequested = false;
             }, saveDelay,
               "Delay save current favorites (delay:" + saveDelay + ")"
            );
         }
      }

      #endregion

      #region loading favorites 1.x
      /// <summary>
      /// Picks one favorites file and parses it into the model. Priority: FilenameBC, restored from
      /// its latest backup if only backups exist; then Filename, likewise restored; then
      /// FilenameNwbc, likewise restored. When none of the three files or backups exist, the
      /// old-format file is converted instead. A BC file is skipped when its timestamp is
      /// unchanged, unless this is a migration, a refresh or a reload pending after a save.
      /// </summary>
      internal void LoadFavorites(bool isMigration, bool isRefresh = false) {
         using(new Footprint()) {
            string oldFilename = FilenameNwbc;
            string newFilename = Filename;            
            string bcFilename = FilenameBC;
            bool result = false;
            try {
               // Check if one of the file exists
               if(!File.Exists(newFilename) && !FileBackup.FindBackup(newFilename) &&
                    !File.Exists(oldFilename) && !FileBackup.FindBackup(oldFilename) &&
                    !File.Exists(bcFilename) && !FileBackup.FindBackup(bcFilename)) {
                  Log.Verbose("FavoritesManager.LoadFavorites: No SapBCFavorites.xml and no NwbcFavorites.xml found, no backup file found => Convert old Nwbc.Favorites");
                  ConvertOldFavorites();
                  return;
               }

               // The SapBCFavorites file is not existing
               if(!File.Exists(newFilename) && FileBackup.FindBackup(newFilename)) {
                  Log.Verbose("FavoritesManager.LoadFavorites: No SapBCFavorites.xml found, but there are backup files");
                  string usedFavoritesBackupFile = FileBackup.GetLatestBackupFileName(newFilename);
                  Log.Verbose("==> Copy backup file " + usedFavoritesBackupFile + " to " + newFilename);
                  // File.Copy without overwrite is enough here, because this branch runs only when
                  // the target file is absent.
                  File.Copy(usedFavoritesBackupFile, newFilename);
               }

               // If there is still no SAPBCFavorites, take the NwbcFavorites file
               if(!File.Exists(newFilename)) {
                  if(!File.Exists(oldFilename) && FileBackup.FindBackup(oldFilename)) {
                     Log.Verbose("FavoritesManager.LoadFavorites: No NwbcFavorites.xml found, but there are backup files");
                     string usedFavoritesBackupFile = FileBackup.GetLatestBackupFileName(oldFilename);
                     Log.Verbose("==> Copy backup file " + usedFavoritesBackupFile + " to " + oldFilename);
                     File.Copy(usedFavoritesBackupFile, oldFilename);
                  }

                  // NwbcFavorites.xml exists
                  if(File.Exists(oldFilename) && !File.Exists(FilenameBC)) {
                     newFilename = oldFilename;
                     FileBackup.MakeBackup(FilenameNwbc, 5);
                  }
               }

               // take file BCFavorites.xml if found
               if(File.Exists(bcFilename)) {
                  newFilename = bcFilename;
               } else if(FileBackup.FindBackup(bcFilename)) {
                  Log.Verbose("FavoritesManager.LoadFavorites: No BCFavorites.xml found, but there are backup files");
                  string usedFavoritesBackupFile = FileBackup.GetLatestBackupFileName(bcFilename);
                  Log.Verbose("==> Copy backup file " + usedFavoritesBackupFile + " to " + bcFilename);
                  File.Copy(usedFavoritesBackupFile, bcFilename);
                  newFilename = bcFilename;
               }

               // Only this combination skips parsing: a BC file, not migrating, not refreshing, no
               // pending reload, and NeedToLoadFavorites reporting neither a newer timestamp nor
               // another reason to load.
               if(newFilename == bcFilename && isMigration == false && !NeedToLoadFavorites(newFilename) && !isRefresh && !_reloadFavorites)
                  return;

               _reloadFavorites = false;

               // The first parse of a manager backs up FilenameBC when that is the chosen file and
               // Filename otherwise, passing the argument 5.
               if(_bInitialLoading) {
                  if(newFilename == bcFilename) {
                     FileBackup.MakeBackup(bcFilename, 5);
                  } else {
                     FileBackup.MakeBackup(Filename, 5);      // backup favorites
                  }
                  _bInitialLoading = false;
               }

               // Read the favorites file
               using(XmlReader reader = new XmlTextReader(newFilename)) { // this stream instantly closes after the reader is not longer in scope
                  FavoritesParser.ParseNwbcFavorites(reader, this);
               }
            } catch(Exception e) {
               Log.LogException(e, "Failed to load favorites");
            }
         }
      }

      /// <summary>
      /// Decides from the file's root attributes whether to load: a missing file or any read or
      /// parse error means load, a document without a SAPBCFavorites root means do not load, and
      /// other versions than 2.0 load. A version 2.0 file loads only when its timestamp is later
      /// than LastTimeStamp, which then takes the file's value in either case.
      /// </summary>
      private bool NeedToLoadFavorites(string filename) {
         try {
            if(!File.Exists(filename))
               return true;

            // FileShare.ReadWrite lets the check read a file that another process still holds open
            // for writing.
            using(FileStream fis = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
               using(StreamReader fr = new StreamReader(fis)) {
                  XmlDocument xDoc = new XmlDocument();
                  xDoc.Load(fr);
                  fr.Close();
                  fis.Close();

                  XmlNode xRoot = xDoc.SelectSingleNode("/SAPBCFavorites");
                  if(xRoot == null)
                     return false;

                  if(xRoot.Attributes != null) {
                     XmlAttribute xVersion = xRoot.Attributes["version"];
                     if(xVersion.Value == "2.0") {
                        string timestamp = xRoot.Attributes["timestamp"].Value;
                        // A timestamp with a dot carries milliseconds, as SaveFavorites writes
                        // them, and is parsed with the .fff pattern; without one the seconds-only
                        // pattern applies.
                        string format = "yyyyMMdd_HHmmss";
                        if(timestamp.IsSet() && timestamp.Contains("."))
                           format = "yyyyMMdd_HHmmss.fff";
                        DateTime ts = DateTime.ParseExact(timestamp, format, null);
                        int compared = LastTimeStamp.CompareTo(ts);
                        LastTimeStamp = ts;
                        if(compared >= 0) // load this new file only if the internal time stamp has changed
                           return false;
                     }
                  }
               }
            }
         } catch(Exception e) {
            Log.LogException(e, "Maybe wrong Timestamp format. Cannot check if favorites should be reloaded.");
         }
         return true;
      }
      #endregion

      #region Migration from old favorites 0.x
      /// <summary>
      /// Oldest favorites format, read only by ConvertOldFavorites and deleted by
      /// DeleteFavoriteFiles when allFiles is set.
      /// </summary>
      internal static string OldFilename =>
                     _useSimulator ? Path.Combine(_simulatorPath.IsSet() ? _simulatorPath : Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"SAP\NWBC"), "NWBC_TEST.favorites") :
                                     Path.Combine(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"SAP\NWBC"), "NWBC.favorites");

      /// <summary>
      /// The simulator switches are static, so a simulator constructor changes file names and save
      /// behavior for every instance.
      /// </summary>
      static bool _useSimulator;
      static string _simulatorPath;

      /// <summary>
      /// Only the simulator constructors assign these; SaveFavorites reads _simulatorConnection
      /// only when _useSimulator is set.
      /// </summary>
      private readonly Connection _simulatorConnection;
      private readonly string _simulatorOldFavorites;

      /// <summary>
      /// Reads the old flat favorites list, from OldFilename or from the simulator string, and
      /// rebuilds it as Favorites, Selections and References: each entry gets a new GUID, a
      /// selection for its connection, client and user, and a place in that selection's folder
      /// path, creating missing folders. Outside the simulator the result is saved at once. Returns
      /// false when the file is missing, the root is not "favorites", or any step throws; entries
      /// added before an exception stay in the model.
      /// </summary>
      internal bool ConvertOldFavorites() {
         using(new Footprint()) {
            string filename = OldFilename;
            try {
               if(!File.Exists(filename) && _useSimulator == false)
                  return false;

               XmlDocument xDoc = new XmlDocument();
               if(!_useSimulator) {
                  using(FileStream fis = new FileStream(filename, FileMode.Open)) {
                     using(StreamReader fr = new StreamReader(fis)) {
                        xDoc.Load(fr);
                        fr.Close();
                     }
                  }
               } else {
                  XmlParserContext context = new XmlParserContext(null, null, null, XmlSpace.None);

                  using(XmlTextReader reader = new XmlTextReader(_simulatorOldFavorites, XmlNodeType.Document, context)) {
                     xDoc.Load(reader);
                  }
               }

               XmlNode root = xDoc.SelectSingleNode("/favorites");
               if(root == null)
                  return false;

               foreach(XmlNode child in root.ChildNodes) {
                  string connection = child.GetAttribute("connection");
                  string client = child.GetAttribute("client");
                  string nodeId = child.GetAttribute("nodeId");
                  string caption = child.GetAttribute("caption");
                  string clientType = child.GetAttribute("clientType");
                  string url = child.GetAttribute("url");
                  string user = child.GetAttribute("user");
                  string type = child.GetAttribute("type");
                  string hierarchicalPath = child.GetAttribute(HIERARCHICAL_PATH) ?? "";

                  // The hierarchical path lists folder names separated by '\n' with empty segments
                  // dropped, so "A\n\nB" gives folders A then B, and the favorite is placed in B.
                  string[] path = hierarchicalPath.Split(new[] { FavoritesManager.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
                  Favorite fav = new Favorite();
                  fav.Uuid = Guid.NewGuid().ToString();
                  // A missing caption falls back to the URL as the display name.
                  fav.Name = caption.IsSet() ? caption : url;
                  // Enum.Parse throws for a missing or unknown clientType, which ends the whole
                  // conversion through the outer catch.
                  fav.CanvasAppType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), clientType);
                  fav.Type = string.IsNullOrEmpty(type) ? ConnectionType.Default : (ConnectionType)Enum.Parse(typeof(ConnectionType), type);
                  fav.IsUsed = false;

                  fav.Url = url;
                  // Ids with FavfolderPrefix leave NodeId unset; ids on the synthetic web
                  // connection get the 'QL:' prefix so GetNode later builds a MutableNode from the
                  // stored URL.
                  if (!nodeId.StartsWith(FavfolderPrefix)) {
                     if (connection == SyntheticRuntime.WEB_CONNECTION.Name && !nodeId.StartsWith("QL:")) nodeId = "QL:" + nodeId;
                     fav.NodeId = nodeId;
                  }

                  ListOfFavorites.Add(fav.Uuid, fav);

                  // Entries with the same connection, client and user share one selection.
                  Selection sel = GetOrCreateSelection(connection, client, user);
                  if(sel != null) {
                     if(string.IsNullOrEmpty(hierarchicalPath) && path.Length == 0) {
                        var fi = sel.Root.AddFavorite(fav);
                        // When AddFavorite yields a referenced item, its ReferenceItem is also
                        // recorded in References so the collect step merges it into the virtual
                        // root.
                        if (fi.IsReferenced) {
                           FolderItem item = sel.Root.Items.InternalGetFolderItem(fi.Uuid);
                           References.Add(item.RefItem);
                        }
                     } else {
                        IFolder parent = sel.Root;
                        foreach(string folderName in path) {
                           if(!string.IsNullOrEmpty(folderName)) {
                              IFolder tmp = parent.Items.GetFolderByName(folderName);
                              // Existing folders of the same name are reused, so entries sharing a
                              // path end up in one folder.
                              parent = tmp != null ? tmp : parent.AddFolder(folderName);
                           }
                        }

                        if(parent != null) {
                           IFolderItem fi = parent.AddFavorite(fav);
                           if(fi.IsReferenced) {
                              FolderItem item = sel.Root.Items.InternalGetFolderItem(fi.Uuid);
                              References.Add(item.RefItem);
                           }
                        }
                     }
                  }
               }

               // The simulator leaves the converted model unsaved.
               if(!_useSimulator) {
                  SaveFavorites();
               }

               return true;
            } catch(Exception e) {
               Log.LogException(e, "Failed to depersist favorites");
            }

            return false;
         }
      }

      /// <summary>
      /// Finds the selection with the same service name, client and hashed user, or creates and
      /// registers one whose ServiceId is the landscape GUID for that service name, or empty when
      /// the landscape does not know it. A null user matches only selections without a UserId.
      /// </summary>
      private Selection GetOrCreateSelection(string connection, string client, string user) {
         Selection selection = null;
         foreach (Selection s in Selections) {
            if (s.ServiceName == connection) {
               // As in InternalCollectFavorites, the client and the hashed user must both match.
               if (s.Client == client && s.UserId == (user != null ? user.ToLowerInvariant().Sha512() : null)) {
                  selection = s;
                  break;
               }
            }
         }

         if(selection == null) {
            ILandscapeItem landscapeItem = LandscapeLocal.Instance.GetServiceByName(connection);
            string uuid = string.Empty;
            if(landscapeItem != null) uuid = landscapeItem.GUID;

            selection = new Selection();
            selection.Uuid = Guid.NewGuid().ToString();
            selection.ServiceName = connection;
            selection.ServiceId = uuid;
            selection.Client = client;
            selection.User = user;
            // do not store user ids in clear text in the favorites model!
            if (user.IsSet()) selection.UserId = user.ToLowerInvariant().Sha512();
            Selections.Add(selection);
         }
         return selection;
      }
      #endregion

      #region Simulator only
      /// <summary>
      /// Simulator setup: uses the synthetic web connection with the given system id as its id and
      /// name and the given client, loads favorites from the XML string, or converts old ones when
      /// it is empty, and collects the selections for sysId into the tree.
      /// </summary>
      internal FavoritesManager(bool useSimulator, string xmlFavorites, string sysId, string client, string user,
                                 string path) {
         ListOfFavorites = new Dictionary<string, Favorite>();
         Selections = new List<Selection>();
         References = new List<ReferenceItem>();
         WebFavorites = new List<WebFavorite>();

         _virtualRoot = new Folder { IsRoot = true };
         SystemSelectionsRoot    = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_SYSTEM_FAVORITES_MENU));
         WebFavoritesRoot     = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_WEB_FAVORITES_MENU));
         WebFavoritesRoot.IsWebFavorite = true;
         EasyAccessRoot         = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_ABAP_FAVORITES_MENU));
         EasyAccessRoot.IsSystemFavorite = true;

         LastTimeStamp = DateTime.MinValue;
         _useSimulator = useSimulator;
         _simulatorPath = path;
         _simulatorConnection = SyntheticRuntime.WEB_CONNECTION;

         _simulatorConnection.SystemId = sysId;
         _simulatorConnection.Name = sysId;
         _simulatorConnection.Client = client;

         SimulatorLoadFavoritesFromString(xmlFavorites);
         SimulatorCollectFavorites(sysId, client, user);
      }

      /// <summary>
      /// Simulator setup for converting the old format: the string is kept for ConvertOldFavorites,
      /// which reads it instead of OldFilename, and nothing is collected into the tree.
      /// </summary>
      internal FavoritesManager(bool useSimulator, string xmlOldFavorites, string path) {
         ListOfFavorites = new Dictionary<string, Favorite>();
         Selections = new List<Selection>();
         References = new List<ReferenceItem>();
         WebFavorites = new List<WebFavorite>();

         _virtualRoot = new Folder { IsRoot = true };
         SystemSelectionsRoot    = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_SYSTEM_FAVORITES_MENU));
         WebFavoritesRoot     = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_WEB_FAVORITES_MENU));
         WebFavoritesRoot.IsWebFavorite = true;
         EasyAccessRoot         = _virtualRoot.AddFolder(Translation.Get(NwbcTextID.SH_ABAP_FAVORITES_MENU));
         EasyAccessRoot.IsSystemFavorite = true;
         LastTimeStamp = DateTime.MinValue;
         _useSimulator = useSimulator;
         _simulatorPath = path;
         _simulatorConnection = SyntheticRuntime.WEB_CONNECTION;
         _simulatorOldFavorites = xmlOldFavorites;

         SimulatorConvertOldFavorites(xmlOldFavorites);
      }

      /// <summary>
      /// Resets the dictionary, selections and references before converting; a null or empty string
      /// converts nothing.
      /// </summary>
      void SimulatorConvertOldFavorites(string xmlOldFavorites) {
         if(!string.IsNullOrEmpty(xmlOldFavorites)) {
            ListOfFavorites = new Dictionary<string, Favorite>();
            Selections = new List<Selection>();
            References = new List<ReferenceItem>();
            ConvertOldFavorites();
         }
      }

      /// <summary>
      /// Parses the given XML with the same parser LoadFavorites uses; with no XML, old favorites
      /// are converted instead, which reads _simulatorOldFavorites.
      /// </summary>
      void SimulatorLoadFavoritesFromString(string xmlFavorites) {
         if(_useSimulator) {
            ListOfFavorites = new Dictionary<string, Favorite>();
            Selections = new List<Selection>();
            References = new List<ReferenceItem>();
            WebFavorites = new List<WebFavorite>();

            if(!string.IsNullOrEmpty(xmlFavorites)) {
               XmlParserContext context = new XmlParserContext(null, null, null, XmlSpace.None);

               using(XmlTextReader reader = new XmlTextReader(xmlFavorites, XmlNodeType.Document, context)) {
                  FavoritesParser.ParseNwbcFavorites(reader, this);
               }
            } else {
               ConvertOldFavorites();
            }
         }
      }

      /// <summary>
      /// Looser than InternalCollectFavorites: a selection named after the system id is shown when
      /// either the client or the hashed user passes IsEqualOnlyIfSet, selection service data is
      /// not rewritten, and the active service name and id stay unchanged.
      /// </summary>
      void SimulatorCollectFavorites(string sysId, string client, string user) {
         if(_useSimulator) {
            foreach(Selection selection in Selections) {
               if(selection.ServiceName == sysId) {
                  if(selection.Client.IsEqualOnlyIfSet(client) || selection.UserId.IsEqualOnlyIfSet(user != null ? user.ToLowerInvariant().Sha512() : null)) {
                     selection.ActiveSelection = true;
                     InternalAddSelection(selection);
                  }
               }
            }
            foreach(ReferenceItem item in References) {
               InternalAddOrMergeRefItem(item);
            }
            InternalAddWebFavoriteItemsNewFormat(WebFavoritesFolder);
         }
      }
      #endregion

      #region Events
      /// <summary>
      /// When the primary connection's service name or GUID differs from the active ones, or it is
      /// a WEB_LINK connection on a non-default client, the active service is switched and the tree
      /// rebuilt from the model already in memory; otherwise the file is reloaded with isRefresh
      /// true before rebuilding. Both paths then repair favorites against the connection and raise
      /// FavoritesChanged with save true.
      /// </summary>
      async void OnFederatedRuntimeRuntimeContentChanged(object sender, EventArgs e) {
         // not sure if both if-conditions are really equivalent ...  -> look at it once again...
         string serviceName = FederatedRuntime.INSTANCE.ActivePrimaryConnection.LandscapeService.Name;
         string serviceId = FederatedRuntime.INSTANCE.ActivePrimaryConnection.LandscapeService.GUID;
         
         // changing service or url or service connected? 
         if (!serviceName.Equals(ActiveServiceName) || !serviceId.Equals(ActiveServiceId) || 
               (FederatedRuntime.INSTANCE.ActivePrimaryConnection.Type.Equals(ConnectionType.WEB_LINK) && !FederatedRuntime.INSTANCE.ActivePrimaryConnection.IsDefaultClient)) {   ////Fiori/BSP service or navigation started from system broswer

            ActiveServiceId = serviceId;
            ActiveServiceName = serviceName;
             
            // Clearing before collecting is needed because InternalAddSelection appends to the
            // system-selections folder and would otherwise add the same items again.
            EasyAccessRoot.Items.Clear();
            WebFavoritesRoot.Items.Clear();
            SystemSelectionsRoot.Items.Clear();


            InternalCollectFavorites();
            await InternalCollectSystemFavorites();  // sometimes EAFAV nodes are faster ready (before collect here they are not set for an async ping request)
         } else {
            EasyAccessRoot.Items.Clear(); // ep user has changed (active connection has changed)
            WebFavoritesRoot.Items.Clear();
            SystemSelectionsRoot.Items.Clear();
            /* this needs to determine if something happened to the favorite file...*/
            // #0000879404 2014: reload favorites because it can be (and is normally) changed before the abap connection is connected
            LoadFavorites(false, true);
            
            InternalCollectFavorites();
            await InternalCollectSystemFavorites();   // sometimes EAFAV nodes are faster ready (before collect here they are not set for an async ping request)

         }
         await CheckAndRepairFavorites();// check and repair must be done here because after refresh favorites nodesid can be out of date
         OnFavoritesChanged(-1, true);
      }

      /// <summary>
      /// id and save are forwarded unchanged to subscribers; every call in this class passes -1 as
      /// id.
      /// </summary>
      public delegate void FavoriteChangedEventHandler(object sender, int id, bool save);

      public event FavoriteChangedEventHandler FavoritesChanged;

      /// <summary>
      /// Raised synchronously on the calling thread; save defaults to true.
      /// </summary>
      public void OnFavoritesChanged(int id, bool save = true) {
         using(new Footprint()) {
            if(FavoritesChanged != null) FavoritesChanged(this, id, save);
         }
      }

      public delegate void FavoriteFoldersResetEventHandler(object sender, bool expanded);

      public event FavoriteFoldersResetEventHandler FavoritesFoldersReset;

      /// <summary>
      /// Raised by ExpandAll and CollapseAll before they change any folder flag.
      /// </summary>
      public void OnFavoritesFoldersReset(bool expanded) {
         using(new Footprint()) {
            if(FavoritesFoldersReset != null) FavoritesFoldersReset(this, expanded);
         }
      }
      #endregion
      #region private members

      /// <summary>
      /// Debounce flag for MarkForSave.
      /// </summary>
      bool _saveRequested;

      /// <summary>
      /// Separator between folder names in the old format's hierarchicalPath attribute.
      /// </summary>
      internal const char PathSeparator = '\n';
      /// <summary>
      /// Node id prefix that GetNode(IBaseLink) never resolves and that ConvertOldFavorites does
      /// not copy into NodeId.
      /// </summary>
      internal const string FavfolderPrefix = "<favfolder#";
      private const string HIERARCHICAL_PATH = "hierarchicalPath";
      #endregion
   }
}
