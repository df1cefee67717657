// -------------------------------------------------------------------------------------------
// This class will be filled from the old data
// and finally an xml output file will be provided
// -------------------------------------------------------------------------------------------

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.extensionapi.settings;
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.sqlite.DataRecords;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit.Ambits;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
  /// <summary>
  /// Converts legacy favorites into the SQLite tables in two phases. Parsing fills the static
  /// collections below, from the legacy XML files or from a resource string. The Db methods then
  /// walk those trees and insert the connection, user, URL, node and favorite rows. All state is
  /// static, so both entry points rebuild it before they parse.
  /// </summary>
  public class FavoritesConverter
  {
    /// <summary>
    /// Holds the parsed Favorite objects keyed by Favorite.Id. FolderItems find their Favorite here
    /// by FavoriteId in MoveFolderToRoot, InternalAddWebFavoriteItem and MergeWebFavItemIntoFolder.
    /// An item whose FavoriteId is missing here keeps no Favorite and is not written as a favorite
    /// row.
    /// </summary>
    internal static Dictionary<string, Favorite> ListOfFavorites { get; set; }
    /// <summary>
    /// Holds one Selection per service name, client and user hash, created by GetOrCreateSelection.
    /// Each Selection carries its own folder tree under Root, which ParseSelectionsAndAddToDb
    /// writes under that selection's connection and user.
    /// </summary>
    internal static List<Selection> Selections { get; set; }
    /// <summary>
    /// ConvertOldFavorites collects web-root items of the oldest format here. MigrateToWebFavorites
    /// turns them into WebFavorites and then clears the list.
    /// </summary>
    internal static List<ReferenceItem> References { get; set; }
    /// <summary>
    /// MigrateToWebFavorites fills this with one WebFavorite per reference.
    /// InternalAddWebFavoriteItem then places each one into _virtualWebRoot.
    /// </summary>
    internal static List<WebFavorite> WebFavorites { get; set; }
    /// <summary>
    /// MigrateFavorites points this at _virtualWebRoot when BCFavorites.xml is absent. When it is
    /// null, MoveFolderToRoot and ParseItemsAndAddToDb both return at once and no web favorites are
    /// written.
    /// </summary>
    internal static Folder WebFavoritesFolder { get; set; }

    /// <summary>
    /// MoveFolderToRoot reparents top-level items to this root. Because its IsRoot is true,
    /// ParseItemsAndAddToDb writes ParentId "0" for those items.
    /// </summary>
    private static Folder _virtualRoot;
    /// <summary>
    /// Target tree for converted web favorites. Folders added under it get RootType WebRoot, so
    /// their rows are stored without a user or connection.
    /// </summary>
    internal static Folder _virtualWebRoot;
    /// <summary>
    /// InitFileList fills this list only while it is null or empty. MigrateFavorites copies the
    /// files it names and DeleteAllFiles deletes them.
    /// </summary>
    internal static List<string> _allFavoriteFilenames = new List<string>();

    /// <summary>
    /// When set, FavoritesLocation returns _testFavoritesLocation instead of the application data
    /// path.
    /// </summary>
    internal static bool _isUnitTest = false;
    internal static string _testFavoritesLocation;


    /// <summary>
    /// Separates folder names in the legacy hierarchicalPath attribute, e.g. "Tools\nReports" means
    /// folder Reports inside folder Tools.
    /// </summary>
    internal const char PathSeparator = '\n';
    /// <summary>
    /// Legacy entries whose nodeId starts with this prefix keep no NodeId on their Favorite.
    /// </summary>
    internal const string FavfolderPrefix = "<favfolder#";

    /// <summary>
    /// Runs the same pipeline as MigrateFavorites, but on XML passed in as a string. It does not
    /// check for an earlier migration record or for legacy files. It returns true after the
    /// migration record is inserted. Any exception is logged and gives false, and rows inserted
    /// before the failure remain.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> CreateFavoritesFromResString(string resFavorites)
    {
      using (new Footprint())
      {
        try
        {
          // The collections are static and may hold data from an earlier call, so they are rebuilt
          // before parsing.
          ListOfFavorites = new Dictionary<string, Favorite>();
          Selections = new List<Selection>();
          References = new List<ReferenceItem>();
          WebFavorites = new List<WebFavorite>();
          _virtualRoot = new Folder
          {
            IsRoot = true
          };
          _virtualWebRoot = new Folder
          {
            IsRoot = true,
            RootType = FavoritesRootType.WebRoot
          };

          // After parsing, the method reads its input from the static collections, Selections and
          // WebFavoritesFolder, rather than from a return value.
          using (StringReader sr = new StringReader(resFavorites))
          {
            using (XmlReader xmlReader = XmlReader.Create(sr))
            {
              FavoritesParser.ParseNwbcFavorites(xmlReader);
            }
          }

          // Selections are written first, and each one sets the active connection and user ids.
          // The web folder is written afterwards, and its rows store -1 for user and connection
          // whatever ids are active. Both ParseResults are unused here.
          ParseResult selectionResult = await ParseSelectionsAndAddToDb(Selections);
          MoveFolderToRoot(WebFavoritesFolder);
          ParseResult webResult = await ParseItemsAndAddToDb(WebFavoritesFolder);

          // Add migration record - favorites have been migrated and no other Nwbc instance of the user will try to do the migration after the migration of favorites is done...
          var record = new MigrationsRecord(SqliteWrapper.Instance.Favorites.Table);
          // Once this record exists and the favorites table exists, MigrateFavorites returns false
          // at its first check.
          await SqliteWrapper.Instance.Migrations.Insert(record);

          // Resets the active ids left by the last selection, so later inserts elsewhere do not
          // inherit that selection's connection or user.
          SqliteWrapper.Instance.ActiveConnectionId = -1L;
          SqliteWrapper.Instance.ActiveUserId = -1L;
          return true;
        }
        catch (Exception ex)
        {
          Log.LogException(ex, "Failed to create favorites from resource string");
        }
        return false;
      }
    }

    //Method to migrate files from AppData\Roaming location to AppData\Favorites location
    public static async System.Threading.Tasks.Task<bool> MigrateFavorites()
    {
      // Returns true only when the migration ran to its end. It returns false when a record and
      // the favorites table already exist, when no legacy file exists, or when the migration log
      // file already exists. In the last case it first adds the record if it was missing. The
      // order is: parse the legacy XML, convert references to web favorites if BCFavorites.xml is
      // absent, write selections and then web favorites, copy the legacy files, write the log
      // file, and insert the record.
      using (new Footprint())
      {
        // Check if there is already a Migration Record AND if the favorites table exists => migration already done
        MigrationsRecord record = await SqliteWrapper.Instance.Migrations.GetRecordForTableName(SqliteWrapper.Instance.Favorites.Table);
        // Both conditions are required. If a record exists but the table does not, the favorites
        // are migrated again.
        if (record != null && SqliteWrapper.Instance.Favorites.TableExists)
        {
          // Migration suceeded...
          Log<Runtime>.Infrastructure("Migration Record and favorites table found in SQLite database. Migration already done.");
          return false;
        }

        // Clears static state left by any earlier call before parsing fills it again.
        ListOfFavorites = new Dictionary<string, Favorite>();
        Selections = new List<Selection>();
        References = new List<ReferenceItem>();
        WebFavorites = new List<WebFavorite>();
        _virtualRoot = new Folder
        {
          IsRoot = true
        };
        _virtualWebRoot = new Folder
        {
          IsRoot = true,
          RootType = FavoritesRootType.WebRoot
        };

        // Check if any favorites file exists in AppData\Roaming\SAP\NWBC to migrate
        if (!AnyFavoriteFileExists())
        {
          Log<Runtime>.Infrastructure("No Favorites file found in AppData\\Roaming\\SAP\\NWBC. Migration not needed, or already done.");
          return false;
        }

        // The legacy files are copied into the Favorites subfolder. The log file written there
        // also serves as the marker checked below.
        String folder = Path.Combine(FavoritesLocation, "Favorites");
        String migrationFile = Path.Combine(folder, "__migrationLog.txt");
        if (!Directory.Exists(folder))
        {
          Log<Runtime>.Infrastructure("No Favorites directory found. Create folder " + folder + ".");
          Directory.CreateDirectory(folder);
        }

        // The log file is written before the record is inserted, so a run that stops between the
        // two steps leaves the file without a record. This branch adds the missing record so that
        // later starts can stop at the first check.
        if (File.Exists(migrationFile))
        {
          // Migration was essentially done...  but no record was written
          // This state occurrs if a double start happens and an Instance does the coversion to SQLite based favorites after the other has already done the conversion...
          Log<Runtime>.Infrastructure("Migration of favorites already done.");
          if (record == null)
          {
            record = new MigrationsRecord(SqliteWrapper.Instance.Favorites.Table);
            await SqliteWrapper.Instance.Migrations.Insert(record);
          }
          return false;
        }

        // Collects the text written to __migrationLog.txt. Each phase below appends its
        // ParseResult.Log.
        string migrationLog = "Parse favorites from existing XML format:\n-------------------------------------\n";
        // Fills ListOfFavorites, Selections and References from the newest legacy file found, or
        // from the oldest format when no XML file exists.
        ParseXmlBasedFavorites();
        // References only need converting when BCFavorites.xml is absent, i.e. when the data came
        // from SAPBCFavorites.xml, NwbcFavorites.xml or the oldest file. The converted tree then
        // becomes the web favorites folder.
        if (!File.Exists(FilenameBC))
        {
          migrationLog += "Need to migrate to web favorites\n";
          MigrateToWebFavorites();
          WebFavoritesFolder = _virtualWebRoot;
        }

        // Total number of rows inserted, summed from the selection and web phases.
        int countOfAllFavorites = 0;

        migrationLog += "\n\nParse Selections and system favorites\n-------------------------------------\n";
        ParseResult selectionResult = await ParseSelectionsAndAddToDb(Selections);
        migrationLog += selectionResult.Log;
        migrationLog += $"\n\nCount of merged system favorites: {selectionResult.Count}\n\n-------------------------------------\n\n";
        countOfAllFavorites += selectionResult.Count;

        migrationLog += "\n\nParse Web favorites\n-------------------------------------\n";
        // Web favorites are reparented and given their Favorite objects before they are written.
        MoveFolderToRoot(WebFavoritesFolder);
        ParseResult webResult = await ParseItemsAndAddToDb(WebFavoritesFolder);
        migrationLog += webResult.Log;
        migrationLog += $"\n\nCount of merged web favorites: {webResult.Count}\n\n-------------------------------------\n\n";
        countOfAllFavorites += webResult.Count;

        // Files are copied, not moved. Originals are removed only by DeleteAllFiles.
        foreach (var file in _allFavoriteFilenames)
        {
          if (File.Exists(file))
          {
            var newFile = Path.Combine(folder, Path.GetFileName(file));
            // A file of the same name left in the target folder by an interrupted run is
            // overwritten.
            File.Copy(file, newFile, true);
            migrationLog += "Copy file " + file + " to " + folder + "\n";
          }
        }

        // Write out an information file to the new location of the favorites.
        Log<Runtime>.Infrastructure($"\nSuccessfully migrated {countOfAllFavorites} favorites from XML formar. Created log file {migrationFile}");
        // DateTime.Now is local time, while the database records use UtcNow.
        File.WriteAllText(migrationFile, migrationLog + $"Migration done\nTimestamp: {DateTime.Now}\nCount of all merged favorites: {countOfAllFavorites}");

        // Add migration record - favorites have been migrated and no other Nwbc instance of the user will try to do the migration after the migration of favorites is done...
        record = new MigrationsRecord(SqliteWrapper.Instance.Favorites.Table);
        // Inserted last, after the log file is written. See the check at the top of the method.
        await SqliteWrapper.Instance.Migrations.Insert(record);

        // Clears the ids left by the last selection written.
        SqliteWrapper.Instance.ActiveConnectionId = -1L;
        SqliteWrapper.Instance.ActiveUserId = -1L;
      }
      return true;
    }

    /// <summary>
    /// Deletes every listed legacy file and each backup that FileBackup reports for it. The first
    /// exception stops the loop and returns false, and files already deleted stay deleted. If
    /// InitFileList has not run yet, the list is empty and the method returns true without deleting
    /// anything.
    /// </summary>
    public static bool DeleteAllFiles()
    {
      bool deleted = true;
      try
      {
        IOrderedEnumerable<string> list = null;
        foreach (var file in _allFavoriteFilenames)
        {
          if (File.Exists(file))
          {
            File.Delete(file);
          }

          // remoove backups as well...
          FileBackup fileBackup = FileBackupFactory.GetFileBackup(file);
          // Backups are looked up and removed even when the main file is already gone.
          list = fileBackup.GetListOfBackups();
          if (list != null)
          {
            foreach (var backupFile in list)
            {
              if (File.Exists(backupFile))
              {
                File.Delete(backupFile);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.LogException(ex, "Delete favorite files");
        deleted = false;
      }
      return deleted;
    }

    /// <summary>
    /// The oldest favorites format, read only by ConvertOldFavorites.
    /// </summary>
    internal static string OldFilename
    {
      get
      {
        string oldFilename = Path.Combine(FavoritesLocation, "NWBC.favorites");
        return oldFilename;
      }
    }

    // Same as from FavoritesIO, but we do not need to create any directory during migration
    internal static string FilenameNwbc
    {
      get
      {
        string filenameNwbc = Path.Combine(FavoritesLocation, "NwbcFavorites.xml");
        return filenameNwbc;
      }
    }

    // Same as from FavoritesIO, but we do not need to create any directory during migration
    internal static string FilenameSapBc
    {
      get
      {
        string filenameSapBc = Path.Combine(FavoritesLocation, "SAPBCFavorites.xml");
        return filenameSapBc;
      }
    }

    // Same as from FavoritesIO, but we do not need to create any directory during migration
    internal static string FilenameBC
    {
      get
      {
        string filenameBC = Path.Combine(FavoritesLocation, "BCFavorites.xml");
        return filenameBC;
      }
    }

    /// <summary>
    /// Builds the list in the order oldest file, NwbcFavorites.xml, SAPBCFavorites.xml,
    /// BCFavorites.xml. It is built once, so a later change of FavoritesLocation is not reflected
    /// in the stored paths.
    /// </summary>
    internal static void InitFileList()
    {
      if (_allFavoriteFilenames == null || _allFavoriteFilenames.Count == 0)
      {
        _allFavoriteFilenames = new List<string> { OldFilename, FilenameNwbc, FilenameSapBc, FilenameBC };
      }
    }

    /// <summary>
    /// Runs InitFileList first and returns true as soon as one listed file exists.
    /// </summary>
    internal static bool AnyFavoriteFileExists()
    {
      InitFileList();
      foreach (var file in _allFavoriteFilenames)
      {
        if (File.Exists(file))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The roaming application data folder combined with a fixed subfolder. In unit test mode the
    /// test location replaces the whole value.
    /// </summary>
    internal static string FavoritesLocation
    {
      get
      {
        string favLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SAP\NWBC");
        if (_isUnitTest)
        {
          favLocation = _testFavoritesLocation;
        }
        return favLocation;
      }
    }

    /// <summary>
    /// Reads one legacy file, with BCFavorites.xml preferred over SAPBCFavorites.xml, which is
    /// preferred over NwbcFavorites.xml. When none exists it falls back to the oldest format.
    /// Exceptions are logged and swallowed, so MigrateFavorites goes on with whatever was collected
    /// before the failure.
    /// </summary>
    private static void ParseXmlBasedFavorites()
    {
      using (new Footprint())
      {
        string filenameNwbc = FilenameNwbc;
        string filenameSapBc = FilenameSapBc;
        string filenameBC = FilenameBC;

        try
        {
          // ConvertOldFavorites itself returns false when the oldest file is missing too, so in
          // that case nothing is parsed.
          if (!File.Exists(filenameBC) && !File.Exists(filenameSapBc) && !File.Exists(filenameNwbc))
          {
            // no favorites file exists.
            // here we are after a new user setup or after an incorrect migration with XML based approach...
            Log.Verbose("FavoritesConverter.LoadFavoritesFromXml:No BCFavorites.xml, no SapBCFavorites.xml and no NwbcFavorites.xml found => Convert old Nwbc.Favorites");
            ConvertOldFavorites();
            return;
          }

          // e.g. when only NwbcFavorites.xml exists, filenameBC is redirected to it and that file
          // is parsed.
          if (!File.Exists(filenameBC))
          {
            Log.Verbose("No BCFavorites.xml file found.");
            if (File.Exists(filenameSapBc))
            {
              filenameBC = filenameSapBc;
            }
            else if (File.Exists(filenameNwbc))
            {
              filenameBC = filenameNwbc;
            }
            Log.Verbose("Load favorites from " + filenameBC + " and convert user id/web favorites.");
          }
          else
          {
            Log.Verbose("BCFavorites.xml exists. Load favorites from this file.");
          }

          // read the whole file
          using (XmlReader xmlReader = new XmlTextReader(filenameBC) { XmlResolver = null })
          {
            FavoritesParser.ParseNwbcFavorites(xmlReader);
          }
        }
        catch (Exception ex)
        {
          // something went wrong while loading, using the factory default content
          Log.LogException(ex, "Failed to load favorites");
        }
      }
    }

    /// <summary>
    /// Reads the oldest format: a /favorites root whose child nodes are single favorites. Each
    /// child gets a new Favorite with a fresh Guid, is stored in ListOfFavorites, and is placed in
    /// its selection's tree at its hierarchicalPath. It returns false when the file or the root
    /// node is missing, or on any exception, such as an unknown clientType. Entries added before
    /// the failure remain in the collections.
    /// </summary>
    internal static bool ConvertOldFavorites()
    {
      using (new Footprint())
      {
        string favoritesLocation = OldFilename;

        try
        {
          if (!File.Exists(favoritesLocation))
          {
            return false;
          }
          XmlDocument doc = new XmlDocument();
          doc.XmlResolver = null;
          // FileMode.Open throws if the file disappears after the existence check. The outer catch
          // handles it.
          using (FileStream fileStream = new FileStream(favoritesLocation, FileMode.Open))
          {
            using (StreamReader streamReader = new StreamReader(fileStream))
            {
              // load XML document from file
              doc.Load(streamReader);
              streamReader.Close();
            }
          }

          // find favorites node
          XmlNode favoritesNode = doc.SelectSingleNode("/favorites");
          if (favoritesNode == null)
          {
            return false;
          }

          foreach (XmlNode childNode in favoritesNode.ChildNodes)
          {
            string connection = childNode.GetAttribute("connection");
            string client = childNode.GetAttribute("client");
            string nodeId = childNode.GetAttribute("nodeId");
            string caption = childNode.GetAttribute("caption");

            string typeString = childNode.GetAttribute("clientType");
            string url = childNode.GetAttribute("url");
            string user = childNode.GetAttribute("user");
            string type = childNode.GetAttribute("type");
            string path = childNode.GetAttribute("hierarchicalPath") ?? "";

            // RemoveEmptyEntries drops empty segments, e.g. "A\n\nB" gives ["A", "B"], and an
            // empty path gives an empty array.
            string[] favoritesPath = path.Split(new char[] { PathSeparator }, StringSplitOptions.RemoveEmptyEntries);

            Favorite fav = new Favorite();

            fav.Id = Guid.NewGuid().ToString();
            // When the caption is not set, the URL is used as the name.
            fav.Name = caption.IsSet() ? caption : url;
            // Enum.Parse throws on an empty or unknown clientType. That aborts the whole
            // conversion through the outer catch, not just this entry.
            fav.CanvasAppType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), typeString);
            // A missing or empty type maps to ConnectionType.NONE instead of throwing.
            fav.Type = string.IsNullOrEmpty(type) ? ConnectionType.NONE : (ConnectionType)Enum.Parse(typeof(ConnectionType), type);
            fav.IsUsed = false;
            fav.Url = url;

            //set refid back because we need it later to find the transaction code extension
            if (!nodeId.StartsWith(FavfolderPrefix))
            {
              // Web connection node ids get the "QL:" prefix once, e.g. "123" becomes "QL:123",
              // while "QL:123" stays unchanged.
              if (connection == SyntheticRuntime.WEB_CONNECTION.Name && !nodeId.StartsWith("QL:"))
              {
                nodeId = "QL:" + nodeId;
              }
              fav.NodeId = nodeId;
            }
            // The key is a fresh Guid, so Add cannot collide with an earlier entry.
            ListOfFavorites.Add(fav.Id, fav);

            Selection selection = GetOrCreateSelection(connection, client, user);
            if (selection != null)
            {
              // add favorite and button path to catalog
              if (string.IsNullOrEmpty(path) && favoritesPath.Length == 0)
              {
                // Add favorite to root folder
                IFolderItem favoriteItem = selection.Root.AddFavorite(fav);
                // At root level a reference is recorded when the item reports IsReferenced, while
                // the nested branch below checks for RootType WebRoot. In both cases the
                // ReferenceItem links the favorite, the item's WebFavItem folder and the item
                // Uuid.
                if (favoriteItem.IsReferenced)
                {
                  var favoriteItemObj = selection.Root.Items.InternalGetFolderItem(favoriteItem.Uuid);
                  favoriteItemObj.IsReferenced = true;
                  favoriteItemObj.RefItem = new ReferenceItem();
                  favoriteItemObj.RefItem.Uuid = System.Guid.NewGuid().ToString();
                  favoriteItemObj.RefItem.FavoriteId = fav.Id;
                  favoriteItemObj.RefItem.FolderId = favoriteItemObj.WebFavItem.FolderId;
                  favoriteItemObj.RefItem.FolderItemId = favoriteItemObj.Uuid;
                  // Collected references are consumed by MigrateToWebFavorites when
                  // BCFavorites.xml is absent.
                  References.Add(favoriteItemObj.RefItem);
                }
              }
              else
              {
                // Go to correct folder and add favorite there
                IFolder folder = selection.Root;
                // A path made only of separators, e.g. "\n", splits to no entries, so the loop
                // leaves folder at the selection root.
                foreach (var path1 in favoritesPath)
                {
                  if (!string.IsNullOrEmpty(path1))
                  {
                    IFolder foundedFolder = folder.Items.GetFolderByName(path1);
                    // An existing folder of the same name is reused, so two favorites with path
                    // "A\nB" end up in the same B folder under the same A folder.
                    folder = foundedFolder ?? folder.AddFolder(path1);
                  }
                }
                if (folder != null)
                {
                  IFolderItem favoriteItem = folder.AddFavorite(fav);
                  if (favoriteItem.RootType == FavoritesRootType.WebRoot)
                  {
                    // The item is looked up again by Uuid from the selection root, so the
                    // reference fields are set on the stored object.
                    var favoriteItemObj = selection.Root.Items.InternalGetFolderItem(favoriteItem.Uuid);
                    favoriteItemObj.IsReferenced = true;
                    favoriteItemObj.RefItem = new ReferenceItem();
                    favoriteItemObj.RefItem.Uuid = System.Guid.NewGuid().ToString();
                    favoriteItemObj.RefItem.FavoriteId = fav.Id;
                    favoriteItemObj.RefItem.FolderId = favoriteItemObj.WebFavItem.FolderId;
                    favoriteItemObj.RefItem.FolderItemId = favoriteItemObj.Uuid;
                    References.Add(favoriteItemObj.RefItem);
                  }
                }
              }
            }
          }
          return true;
        }
        catch (Exception ex)
        {
          Log.LogException(ex, "Failed to depersist favorites");
        }
        return false;
      }
    }

    /// <summary>
    /// Reuses a selection with the same service name, the same client and the same user hash. A
    /// null user compares the stored UserId against null. Each new selection gets a fresh
    /// Uuid and is appended to Selections.
    /// </summary>
    private static Selection GetOrCreateSelection(string connection, string client, string user)
    {
      var selection = default(Selection);
      foreach (Selection userSelection in Selections)
      {
        // get service id from landscape
        if (userSelection.ServiceName == connection
            && userSelection.Client == client
            && userSelection.UserId == (user != null ? user.ToLowerInvariant().Sha512() : null))
        {
          selection = userSelection;
          break;
        }
      }

      // if selection is not present in the list, a new one will be added.
      if (selection == null)
      {
        string serviceId = "";
        // The service GUID comes from the local landscape by connection name. If it is not found,
        // the label becomes e.g. "X (ServiceIdNotFound)" for connection X.
        ILandscapeService landscapeService = LandscapeLocal.Instance.GetServiceByName(connection);
        if (landscapeService != null)
        {
          serviceId = landscapeService.GUID;
        }

        selection = new Selection();
        selection.Uuid = System.Guid.NewGuid().ToString();
        selection.ServiceName = connection;
        selection.ServiceId = serviceId.IsSet() ? serviceId : connection + " (ServiceIdNotFound)";
        selection.Client = client;
        selection.User = user;
        // UserId is set only when a user is given. When it is left unset,
        // ParseSelectionsAndAddToDb later derives the hash if User is set.
        if (user.IsSet())
        {
          selection.UserId = user.ToLowerInvariant().Sha512();
        }

        Selections.Add(selection);
      }

      return selection;
    }

    /// <summary>
    /// Converts the collected references into web favorites. Each reference becomes a WebFavorite
    /// with a new FolderItemId. Its original items are marked CanBeRemoved in every selection, and
    /// folders whose children are all marked are marked as well. The WebFavorites are then placed
    /// under _virtualWebRoot, and the folder Guids there are regenerated.
    /// </summary>
    private static void MigrateToWebFavorites()
    {
      using (new Footprint())
      {
        foreach (ReferenceItem refItem in References)
        {
          WebFavorite webFavItem = new WebFavorite()
          {
            Uuid = System.Guid.NewGuid().ToString(),
            FavoriteId = refItem.FavoriteId,
            FolderId = refItem.FolderId,
            FolderItemId = System.Guid.NewGuid().ToString(), // not existing in old fav system, so new Guid is needed
            Folders = refItem.Folders
          };
          WebFavorites.Add(webFavItem);

          foreach (var selection in Selections)
          {
            // A reference knows only its FolderItemId, not its selection, so every selection tree
            // is searched.
            MarkItemsToRemove(selection.Root, refItem);
          }
        }

        // Folders are marked only after all item marks are set, so every folder check sees the
        // final state.
        foreach (var selection in Selections)
        {
          MarkFoldersToRemove(selection.Root);
        }
        // Cleared so that a later call does not convert the same references again.
        References.Clear();

        foreach (WebFavorite webFavItem in WebFavorites)
        {
          InternalAddWebFavoriteItem(webFavItem);
        }

        // migrate folder and folder item guids to ensure that they are unique against each other
        foreach (IFavoriteBaseItem baseItem in _virtualWebRoot.Items)
        {
          if (baseItem.IsFolder)
          {
            var folder = baseItem as IFolder;
            MigrateGUIDs(folder);
          }
        }
      }
    }

    /// <summary>
    /// Searches the tree recursively and marks only non-folder items whose Uuid equals the
    /// reference's FolderItemId. Folders are marked by MarkFoldersToRemove.
    /// </summary>
    private static void MarkItemsToRemove(IFolder folder, ReferenceItem refItem)
    {
      foreach (var item in folder.Items)
      {
        if (item.IsFolder)
        {
          MarkItemsToRemove(item as IFolder, refItem);
        }
        else if (item.Uuid == refItem.FolderItemId)
        {
          item.CanBeRemoved = true;
        }
      }
    }

    /// <summary>
    /// Works post-order, so nested marks count for the parent. e.g. A holds B, and B holds only a
    /// marked item: B is marked, then A's only child is marked, so A is marked. A folder with no
    /// children is never marked.
    /// </summary>
    private static void MarkFoldersToRemove(IFolder rootFolder)
    {
      foreach (var item in rootFolder.Items)
      {
        if (item.IsFolder)
        {
          MarkFoldersToRemove(item as IFolder);

          var folder = item as IFolder;
          if (folder.HasChildren)
          {
            bool removeAble = true;
            foreach (var childItem in folder.Items)
            {
              // A single unmarked child keeps the folder.
              removeAble &= childItem.CanBeRemoved;
            }
            if (removeAble)
            {
              folder.CanBeRemoved = removeAble;
            }
          }
        }
      }
    }

    /// <summary>
    /// An item whose FolderItemId is already present in _virtualWebRoot is skipped. With exactly
    /// one folder in its folder chain, the item is merged into that folder. Otherwise it goes
    /// directly under _virtualWebRoot, and only when its favorite is known.
    /// </summary>
    private static void InternalAddWebFavoriteItem(WebFavorite webFavItem)
    {
      if (!_virtualWebRoot.ContainsFolderItem(webFavItem.FolderItemId))
      {
        if (webFavItem.Folders.Count == 1)
        {
          // root item is included in item list => virtualRoot is Webroot and root item can be added as first item.
          // this is not allowed in current implementation => solution change virtualRoot and skip root folder item
          MergeWebFavItemIntoFolder(_virtualWebRoot, webFavItem.Folders.GetFolderByIndex(0), webFavItem);
          return;
        }

        FolderItem newFavItem = new FolderItem() { Uuid = webFavItem.FolderItemId, FavoriteId = webFavItem.FavoriteId, InternalParent = _virtualWebRoot, RootType = FavoritesRootType.WebRoot };
        newFavItem.WebFavItem = webFavItem;
        if (ListOfFavorites.ContainsKey(newFavItem.FavoriteId))
        {
          newFavItem.Favorite = ListOfFavorites[newFavItem.FavoriteId];
          _virtualWebRoot.Items.Add(newFavItem);
        }
      }
    }

    /// <summary>
    /// A folder is created only when no folder of that name exists; the lookup after it goes by
    /// Uuid, then by name. An item lands in the folder whose Uuid equals its FolderId. Otherwise the search
    /// descends only while there is exactly one subfolder; in every other case the item is not
    /// added.
    /// </summary>
    private static void MergeWebFavItemIntoFolder(Folder virtualRoot, Folder webfavFolder, WebFavorite webFavItem)
    {
      if (!virtualRoot.Items.ContainsFolderName(webfavFolder.Name))
      {
        Folder newFolder = new Folder() { Uuid = webfavFolder.Uuid, Name = webfavFolder.Name, Expanded = webfavFolder.Expanded, Hidden = webfavFolder.Hidden, InternalParent = virtualRoot, RootType = FavoritesRootType.WebRoot };
        virtualRoot.Items.Add(newFolder);
      }

      // The new folder copies the Uuid of webfavFolder, so the Uuid lookup finds it. The name
      // lookup covers a folder of that name that already existed with a different Uuid.
      Folder foundedFolderByName = (virtualRoot.Items[webfavFolder.Uuid] as Folder) ?? (virtualRoot.Items.GetFolderByName(webfavFolder.Name) as Folder);
      if ((foundedFolderByName != null) && (webFavItem.FolderId == foundedFolderByName.Uuid))
      {
        // favorite item within foundedFolder => add favorite item to this folder of virtual root
        if (ListOfFavorites.ContainsKey(webFavItem.FavoriteId))
        {
          FolderItem newFavItem = new FolderItem() { Uuid = webFavItem.FolderItemId, FavoriteId = webFavItem.FavoriteId, InternalParent = foundedFolderByName, RootType = FavoritesRootType.WebRoot, WebFavItem = webFavItem };
          newFavItem.Favorite = ListOfFavorites[newFavItem.FavoriteId];
          foundedFolderByName.Items.Add(newFavItem);
        }
      }
      else
      {
        // Descends one level using the single subfolder of webfavFolder, with the folder just
        // found as the new parent.
        if (webfavFolder.Items.FolderCount == 1)
        {
          // favorite item not within founded folder => search for items in childs of founded folder or add child folder to test folder...
          MergeWebFavItemIntoFolder(foundedFolderByName, webfavFolder.Items.GetFolderByIndex(0), webFavItem);
        }
      }
    }

    /// <summary>
    /// Gives each folder one new Guid and writes the same value into the WebFavItem.FolderId of its
    /// direct FolderItems, so items still point at their folder. A folder with neither a subfolder
    /// nor a FolderItem child keeps its old Uuid. Subfolders are set to RootType WebRoot before the
    /// method recurses into them.
    /// </summary>
    private static void MigrateGUIDs(IFolder folder)
    {
      var newGuid = Guid.NewGuid().ToString();
      foreach (var item in folder.Items)
      {
        if (item.IsFolder)
        {
          var subFolder = item as IFolder;
          item.RootType = FavoritesRootType.WebRoot;
          // Set Folder Guid as child's WebFavItem FolderId
          folder.Uuid = newGuid;
          MigrateGUIDs(subFolder);
        }
        else
        {
          FolderItem fItem = item as FolderItem;
          if (fItem != null)
          {
            fItem.WebFavItem.FolderId = newGuid;
            folder.Uuid = newGuid;
          }
        }
      }
    }

    /// <summary>
    /// For each selection it logs its details and derives the user hash if missing. It skips
    /// non-web selections lacking a service id, client or user hash, and selections without
    /// children. It then sets the active connection and user ids, creating rows when needed, and
    /// writes the tree. The returned count sums all inserted favorite rows.
    /// </summary>
    private static async System.Threading.Tasks.Task<ParseResult> ParseSelectionsAndAddToDb(List<Selection> selections)
    {
      int counter = 0;
      string migrationLog = "";

      if (selections == null)
        return new ParseResult(counter, migrationLog);

      foreach (Selection selection in selections)
      {
        string uuid = selection.Uuid;
        string serviceId = selection.ServiceId;
        string serviceName = selection.ServiceName;
        string client = selection.Client;
        string user = selection.User;
        string userHash = selection.UserId;
        string url = selection.Url;
        var hasFolders = selection.Root.HasFolders;
        var hasItems = selection.Root.HasChildren;

        migrationLog += "\n  Selection with Uuid = " + uuid + "\n------------------\n";
        migrationLog += "\n  ServiceId = " + serviceId;
        migrationLog += "\n  ServiceName = " + serviceName;
        migrationLog += "\n  Client = " + client;
        migrationLog += "\n  UserHash = " + userHash;
        migrationLog += "\n  Url = " + url;
        migrationLog += $"\n  HasFolders = {hasFolders}";
        migrationLog += $"\n  HasItems = {hasItems}";
        migrationLog += "\n  ....\n";

        // The same lowercase-then-hash rule as GetOrCreateSelection, so the Users lookup matches
        // hashes made there.
        if (user.IsSet() && !userHash.IsSet())
          userHash = user.ToLowerInvariant().Sha512();

        // Stays "NONE" when no service id is set or no connection with that id is found.
        var connectionType = "NONE";
        if (serviceId.IsSet())
        {
          var conn = RuntimeServices.Connections.FindConnectionById(serviceId);
          if (conn != null)
            connectionType = conn.Type.ToString();
        }

        // Allow WEB connection without anything set
        if (connectionType != "WEB")
        {
          // Only a WEB connection may pass with missing service id, client or user hash. Its rows
          // then keep -1 for any id not set below.
          if (!serviceId.IsSet() || !client.IsSet() || !userHash.IsSet())
          {
            migrationLog += "Skip selection => serviceId, client or userId is not set and this is not a web connection\n";
            continue;
          }
        }

        // Checked before any database write, so an empty selection creates no connection or user
        // row.
        if (!selection.Root.HasChildren)
        {
          migrationLog += "Skip selection => Selection has no children (favorite or folder)\n";
          continue;
        }

        // Each selection starts without the connection and user of the one before.
        SqliteWrapper.Instance.ActiveConnectionId = -1L;
        SqliteWrapper.Instance.ActiveUserId = -1L;

        // Check if there is already a entry in the ConnectionTable => if not add (----) would be an incomplete connection like web connection
        if (serviceId.IsSet() && client.IsSet())
        {
          // An existing connection row for the service id and client is reused. Its Id becomes the
          // active connection for the URL, node and favorite rows written next.
          var con = await SqliteWrapper.Instance.Connections.GetRecordForConnection(serviceId, client);
          if (con == null)
          {
            con = new ConnectionsRecord(serviceId, serviceName, client, connectionType);
            con.Timestamp = DateTime.UtcNow;
            await SqliteWrapper.Instance.Connections.Insert(con);
            migrationLog += "ServiceId " + serviceId + " added to ConnectionsTable\n";
          }
          SqliteWrapper.Instance.ActiveConnectionId = con.Id;
        }

        if (userHash.IsSet())
        {
          // Check if there is already a entry in the UserTable
          var us = await SqliteWrapper.Instance.Users.GetRecordForUserHash(userHash);
          // An existing user row with this hash is reused. Otherwise a new one is inserted, and
          // its Id becomes the active user.
          if (us == null)
          {
            us = new UsersRecord();
            us.HashName = userHash;
            us.Timestamp = DateTime.UtcNow;
            await SqliteWrapper.Instance.Users.Insert(us);
            migrationLog += "UserHash " + userHash + " added to UsersTable\n";
          }
          SqliteWrapper.Instance.ActiveUserId = us.Id;
        }

        // call a recursive method to generate favorites from folders and items
        MoveFolderToRoot(selection.Root);
        var selectionResult = await ParseItemsAndAddToDb(selection.Root);
        counter += selectionResult.Count;
        migrationLog += selectionResult.Log;
      }

      return new ParseResult(counter, migrationLog);
    }

    /// <summary>
    /// Walks the tree depth-first and inserts one FavoritesRecord per folder and per item that has
    /// a Favorite. Items marked CanBeRemoved are skipped and do not consume a sort index, e.g.
    /// [marked, favorite, folder] gives indexes 0 and 1. An item without a Favorite is not inserted
    /// but still consumes its index.
    /// </summary>
    private static async System.Threading.Tasks.Task<ParseResult> ParseItemsAndAddToDb(IFolder root)
    {
      int counter = 0;
      string migrationLog = "";
      int sortIndex = 0;

      if (root == null)
        return new ParseResult(counter, migrationLog);

      // iterate over all items (no invisible items)
      foreach (var baseItem in root.Items)
      {
        // skip items which are (old) invalid references
        if (baseItem.CanBeRemoved)
        {
          migrationLog += "\n  Skip item with Uuid = " + baseItem.Uuid + " and Name = " + baseItem.Name + " because it is an old reference which is converted to web favorite\n";
          continue;
        }

        var canInsertFavorite = false;
        var favRec = new FavoritesRecord();
        favRec.Root = baseItem.RootType.ToString();
        // Web-root rows are stored with -1 for user and connection. Other rows take the ids set by
        // ParseSelectionsAndAddToDb.
        favRec.UserId = baseItem.RootType == FavoritesRootType.WebRoot ? -1L : SqliteWrapper.Instance.ActiveUserId;
        favRec.ConnectionId = baseItem.RootType == FavoritesRootType.WebRoot ? -1L : SqliteWrapper.Instance.ActiveConnectionId;
        // A child's ParentId is the parent's Uuid, which is also the FavoriteId written for that
        // parent folder below, so the rows link up by FavoriteId.
        favRec.ParentId = baseItem.Parent == null || baseItem.Parent.IsRoot ? "0" : baseItem.Parent.Uuid;
        favRec.Expanded = false;
        favRec.Hidden = false;
        favRec.SortIndex = sortIndex;
        favRec.SessionId = SqliteWrapper.Instance.SessionId;
        favRec.DateAdded = DateTime.UtcNow;
        favRec.Timestamp = DateTime.UtcNow;

        // Add favorite to favorite table
        if (!baseItem.IsFolder && baseItem is IFolderItem)
        {
          favRec.Type = FavoriteType.Favorite;
          var fol = baseItem as IFolderItem;
          var backupFavorite = fol.Favorite;

          if (backupFavorite != null)
          {
            // The row's FavoriteId is the folder item's Uuid, not the Favorite's Id.
            favRec.FavoriteId = baseItem.Uuid;
            favRec.Name = backupFavorite.Name;
            migrationLog += "\n  Favorite with Uuid = " + favRec.FavoriteId + "\n------------------\n";
            migrationLog += "\n  Name = " + favRec.Name;
            migrationLog += "\n  NodeId = " + backupFavorite.NodeId;
            migrationLog += "\n  Url = " + backupFavorite.Url;
            migrationLog += $"\n  ClientType = {backupFavorite.CanvasAppType}";
            migrationLog += "\n";

            // Unlike favRec, the URL record takes the active ids even for web-root items. Only
            // Unbound sets the two apart.
            var urlRecord = new UrlsRecord
            {
              UserId = SqliteWrapper.Instance.ActiveUserId,
              ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
              FavIconId = -1L,
              Url = backupFavorite.Url,
              Title = backupFavorite.Name,
              CanvasAppType = backupFavorite.CanvasAppType.ToString(),
              Hidden = false,
              Unbound = baseItem.RootType == FavoritesRootType.WebRoot,
              VisitCount = 1L,
              ProofSample = "",
              Postbody = "",
              Param = "",
              Timestamp = DateTime.UtcNow
            };
            urlRecord = await com.sap.nw.nwbc.runtime.implementation.history.HistoryManager.TryAddUrl(urlRecord, backupFavorite.NodeId); // Adds record if not available
            migrationLog += $"UrlRecord with id {urlRecord.Id} found or created for the pinned tab.";

            // A node row is searched by the URL record's Id. If none exists, one is inserted with
            // the favorite's NodeId.
            var nodesRec = await SqliteWrapper.Instance.Nodes.GetRecordForNode(urlRecord.Id, false , false); // unbound and virtual check below
            if (nodesRec == null)
            {
              var newNodesRecord = new NodesRecord(urlRecord.Id, backupFavorite.NodeId, false)
              {
                UserId = SqliteWrapper.Instance.ActiveUserId,
                ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
                Unbound = baseItem.RootType == FavoritesRootType.WebRoot,
                Timestamp = DateTime.UtcNow
              };
              migrationLog += "New Node will be written into Nodes table.\n";
              await SqliteWrapper.Instance.Nodes.Insert(newNodesRecord);
              nodesRec = newNodesRecord;
            }

            migrationLog += "Handled Url " + backupFavorite.Url + " and NodeId " + backupFavorite.NodeId + "\n";
            // The favorite row references both the node row and the URL row by their Ids.
            favRec.NodeId = nodesRec.Id;
            favRec.UrlId = urlRecord.Id;
            canInsertFavorite = true;
          }
        }
        else if (baseItem is IFolder)
        {
          // Add folder to favorites table
          var fol = baseItem as IFolder;
          // A folder row has no node or URL, so both are -1. Its FavoriteId is the folder Uuid
          // that its children use as ParentId.
          favRec.FavoriteId = fol.Uuid;
          favRec.Type = FavoriteType.Folder;
          favRec.Name = fol.Name;
          favRec.NodeId = -1L;
          favRec.UrlId = -1L;
          favRec.Expanded = fol.Expanded;
          favRec.Hidden = fol.Hidden;
          canInsertFavorite = true;

          migrationLog += "\n  Folder with Uuid = " + favRec.FavoriteId + "\n------------------\n";
          migrationLog += "\n  Name = " + favRec.Name;
          migrationLog += "\n  Parent Uuid = " + favRec.ParentId;
          migrationLog += $"\n  Expanded = {favRec.Expanded}";
          migrationLog += $"\n  Hidden = {favRec.Hidden}";
          migrationLog += "\n";
        }

        if (canInsertFavorite)
        {
          // favRec.Id is read for the log after this insert.
          await SqliteWrapper.Instance.Favorites.Insert(favRec);
          migrationLog += $"Favorite with Id {favRec.Id} successfully added\n"; // this is favRec.Id from the Dao....
          counter++;
        }

        // Iterate recursivly through a sub folder
        if (baseItem.IsFolder && baseItem.HasChildren)
        {
          // Children are written after their parent row, and their sort index restarts at 0.
          var childResult = await ParseItemsAndAddToDb(baseItem as IFolder);
          counter += childResult.Count;
          migrationLog += childResult.Log;
        }

        sortIndex++;
      }

      return new ParseResult(counter, migrationLog);
    }

    /// <summary>
    /// Appends the items of folderToMove to _virtualRoot and reparents every item there to it. It
    /// then resolves Favorite objects for every FolderItem below _virtualRoot. Items from earlier
    /// calls stay in _virtualRoot and are reparented and resolved again. FolderItems whose
    /// FavoriteId is not in ListOfFavorites keep their current Favorite.
    /// </summary>
    private static void MoveFolderToRoot(IFolder folderToMove)
    {
      if (folderToMove == null)
        return;

      _virtualRoot.Items.AddRange(folderToMove.Items);

      foreach (var item in _virtualRoot.Items)
      {
        if (item.IsFolder)
        {
          Folder folderItem = item as Folder;
          if (folderItem != null)
          {
            folderItem.InternalParent = _virtualRoot;
          }
        }
        else
        {
          FolderItem favoriteItem = item as FolderItem;
          if (favoriteItem != null)
          {
            favoriteItem.InternalParent = _virtualRoot;
          }
        }
      }

      // set favorite for each folder
      List<FolderItem> folderItems = new List<FolderItem>();
      // Collects FolderItems at every depth, not only at the top level.
      GetFolderItems(_virtualRoot, ref folderItems);
      foreach (FolderItem itemObj in folderItems)
      {
        if (ListOfFavorites.ContainsKey(itemObj.FavoriteId))
        {
          var fav = ListOfFavorites[itemObj.FavoriteId];
          itemObj.Favorite = fav;
        }
      }
    }

    /// <summary>
    /// Collects FolderItem instances depth-first. Non-folder items of another type are skipped.
    /// </summary>
    private static void GetFolderItems(IFolder folder, ref List<FolderItem> list)
    {
      if (folder == null)
        return;

      foreach (var item in folder.Items)
      {
        if (!item.IsFolder)
        {
          FolderItem favoriteItem = item as FolderItem;
          if (favoriteItem != null)
          {
            list.Add(favoriteItem);
          }
        }
        else
        {
          GetFolderItems(item as IFolder, ref list);
        }
      }
    }

    /// <summary>
    /// Carries the number of inserted rows and the log text back to the caller, which adds both to
    /// its own totals.
    /// </summary>
    private class ParseResult
    {
      public int Count { get; set; }
      public string Log { get; set; }

      public ParseResult(int count, string log)
      {
        Count = count;
        Log = log;
      }
    }
  }
}
