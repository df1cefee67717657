/*
 * Moves favorites between databases through a ZIP archive that holds one JSON file per table:
 * connections, favicons, URLs, nodes and favorites. Export copies the archive to the target path
 * only when all five table exports returned content. Import loads the five files into temporary
 * tables, binds the favorites to the target user, and deletes or renames records whose favorite
 * IDs already exist. It then copies each favorite into the live tables, reusing matching
 * connections, icons, URLs and nodes. The temporary tables and per-run import folders live in
 * static dictionaries, so the helpers that read them only find data during an import run.
 */
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.runtime.implementation.history;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.sqlite.DataRecords;
using com.sap.nw.nwbc.util.sqlite.Internals;
using com.sap.nw.nwbc.util.sqlite.Tables;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit.Ambits;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// All members are static. The only state kept between calls is _tempTables and
    /// _importParentFolders, and both are reset at the start of an import run rather than at its
    /// end.
    /// </summary>
    public class FavoritesTransferUtil
    {
        /// <summary>
        /// Result of TryMergeUserToTable: the user row ID, plus whether that row existed before the
        /// call. ImportFavorites uses that flag to decide whether archived favorites already owned
        /// by the user must be removed first.
        /// </summary>
        private class UserResult
        {
            public bool UserExists;
            /// <summary>
            /// Stays -1 when the hash is not set, or when the lookup or insert throws.
            /// ImportFavorites rejects any value of 0 or below with InvalidUser.
            /// </summary>
            public long UserId;

            /// <summary>
            /// The defaults describe the failure case, so every early exit from TryMergeUserToTable
            /// reports a missing user without further assignments.
            /// </summary>
            public UserResult()
            {
                this.UserExists = false;
                this.UserId = -1L;
            }
        }

        // File paths

        private static string FileConnections = SqliteWrapper.Instance.Connections.Table + ".json";

        /// <summary>
        /// Each archive entry is named after the live table plus ".json". Export and import build
        /// these names from the same table objects, so the entries ExportFavorites writes are the
        /// ones ImportArchiveIntoTempTables reads. They are computed when the class is first used,
        /// which requires SqliteWrapper.Instance to be available at that point.
        /// </summary>
        private static string FileFavIcons = SqliteWrapper.Instance.FavIcons.Table + ".json";

        private static string FileUrls = SqliteWrapper.Instance.Urls.Table + ".json";

        private static string FileNodes = SqliteWrapper.Instance.Nodes.Table + ".json";

        private static string FileFavorites = SqliteWrapper.Instance.Favorites.Table + ".json";

        // Temp tables names

        private static string ConnectionsTmp = "tbConnectionsTmp";

        /// <summary>
        /// These temporary table names are also the keys of _tempTables. DeleteTempTables drops
        /// tables by key, so each key must equal the name the table was created with, as the
        /// constructors in ImportArchiveIntoTempTables do.
        /// </summary>
        private static string FavIconsTmp = "tbFavIconsTmp";

        private static string UrlsTmp = "tbUrlsTmp";

        private static string NodesTmp = "tbNodesTmp";

        private static string FavoritesTmp = "tbFavoritesTmp";

        // Temp tables which should be dropped after importing favorites

        private static Dictionary<string, AbstractTable> _tempTables;

        // Dictionary with created import folders per ConnectionID

        private static Dictionary<string, string> _importParentFolders;

        /// <summary>
        /// Creates a single JSON archive from all existing Favorites related tables
        /// </summary>
        /// <param name="fileName">JSON archive name</param>
        /// <returns>True if all JSON formatted tables could be added to the JSON archive</returns>
        public static async Task<bool> ExportFavorites(string fileName)
        {
            // The export returns true only after all five tables were exported and the archive was
            // copied to fileName. A null export, or an exception in any step, is logged and gives
            // false. Exceptions are not rethrown to the caller.
            using (new Footprint<Sqlite>(new object[] {
                null,
                " fileName=",
                fileName
            }))
            {
                try
                {
                    // The archive is built in a temporary file, so a failed or partial export
                    // never touches an existing file at fileName. The target is only written by
                    // the copy below.
                    string zipFile = ZipFile.CreateTempFile(".zip");

                    Log<Sqlite>.Verbose("Created temp file to add the JSON files: " + zipFile);

                    bool archiveComplete;
                    // The using block ends before the copy, so the ZipFile object has been
                    // disposed by the time the temporary file is copied to fileName.
                    using (ZipFile archive = new ZipFile(zipFile))
                    {
                        // ---------------------- Connections -----------------------
                        string connections = await SqliteWrapper.Instance.Connections.ExportTableToJson();
                        // A null export leaves that file out of the archive, and the export
                        // fails below, as import would refuse such an archive.
                        if (connections != null)
                        {
                            archive.AddContent(connections, FileConnections, "", true);
                            Log<Sqlite>.Verbose("Added " + FileConnections + " to the ZIP archive.");
                        }

                        // ---------------------- FavIcons -----------------------
                        string favIcons = await SqliteWrapper.Instance.FavIcons.ExportTableToJson();
                        if (favIcons != null)
                        {
                            archive.AddContent(favIcons, FileFavIcons, "", true);
                            Log<Sqlite>.Verbose("Added " + FileFavIcons + " to the ZIP archive.");
                        }

                        // ---------------------- Urls -----------------------
                        string urls = await SqliteWrapper.Instance.Urls.ExportTableToJson();
                        if (urls != null)
                        {
                            archive.AddContent(urls, FileUrls, "", true);
                            Log<Sqlite>.Verbose("Added " + FileUrls + " to the ZIP archive.");
                        }

                        // ---------------------- Nodes -----------------------
                        string nodes = await SqliteWrapper.Instance.Nodes.ExportTableToJson();
                        if (nodes != null)
                        {
                            archive.AddContent(nodes, FileNodes, "", true);
                            Log<Sqlite>.Verbose("Added " + FileNodes + " to the ZIP archive.");
                        }
                        // ---------------------- Favorites -----------------------
                        string favorites = await SqliteWrapper.Instance.Favorites.ExportTableToJson();
                        if (favorites != null)
                        {
                            archive.AddContent(favorites, FileFavorites, "", true);
                            Log<Sqlite>.Verbose("Added " + FileFavorites + " to the ZIP archive.");
                        }
                        // All five exports must be non-null. For example, if only the favicon
                        // export returned null, four entries are written but archiveComplete is
                        // false, and the method returns false without creating fileName.
                        archiveComplete = connections != null && favIcons != null && urls != null && nodes != null && favorites != null;
                    }

                    // The finally block deletes the temporary ZIP on every path through this try,
                    // including the early return for an incomplete archive.
                    try
                    {
                        // ----------------- create JSON archive (file) ------------------
                        if (!archiveComplete)
                        {
                            return false;
                        }
                        // The copy overwrites, so an existing file at fileName is replaced by the
                        // new archive.
                        File.Copy(zipFile, fileName, true);
                        Log<Sqlite>.Verbose("Successfully created " + fileName + ".");
                    }
                    finally
                    {
                        // ------------------- delete temparory ZIP --------------------
                        File.Delete(zipFile);
                        Log<Sqlite>.Verbose("Deleted temporary ZIP archive: " + zipFile + ".");
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception ends here, including one from the copy or from deleting the
                    // temporary file, and the method then returns false below.
                    Log.LogException(ex, "ExportFavorites");
                }
                return false;
            }
        }

        /// <summary>
        /// Imports a JSON zip archive, which has been exported before.
        /// </summary>
        /// <param name="jsonArchive">Path to the JSON archive</param>
        /// <param name="userHash">UserHash from the target backend system</param>
        /// <param name="includeWebFavorites">True, if favorites with root type = web should be included as well.</param>
        /// <param name="parentFolderName">The new parent folder name, where all favorites should be added to</param>
        /// <returns>The result of the import. </returns>
        public static async Task<ImportFavoritesResult> ImportFavorites(
            string jsonArchive,
            string userHash,
            bool includeWebFavorites,
            string parentFolderName)
        {
            // Returns a distinct result for an unreadable or incomplete archive, an invalid user,
            // and an archive with no favorites left after clean-up. An exception in the main block
            // yields ErrorDuringImport. A favorite whose connection, URL or node cannot be mapped
            // is skipped on its own and does not change the overall result.
            using (new Footprint<Sqlite>(new object[] {
            null,
            " jsonArchive=",
            jsonArchive,
            ", userHash=",
            userHash,
            ", includeWebFavorites=",
            includeWebFavorites,
            ", parentFolderName",
            parentFolderName
            }))
            {
                bool successfullyImported = false;

                // The map of import folders is emptied so this run never reuses folders created by
                // an earlier import. GetOrCreateImportParentFolder creates the map lazily on first
                // use.
                if (_importParentFolders != null)
                {
                    _importParentFolders.Clear();
                }

                try
                {
                    // -------------------- read JSON archive into temp tables --------------------
                    if (!(await ImportArchiveIntoTempTables(jsonArchive)))
                    {
                        // Each early return drops the temp tables itself, because it leaves before
                        // the DeleteTempTables call at the end of the method.
                        Log.Warn("ImportArchiveIntoTempTables failed. It's not possible to import favorites into existing tables.");
                        await DeleteTempTables();
                        return ImportFavoritesResult.InvalidZipArchive;
                    }

                    // add or get current (target backend system) user ID
                    ConnectionsTable tbConnectionsTmp = _tempTables[ConnectionsTmp] as ConnectionsTable;
                    // These lookups cannot miss. ImportArchiveIntoTempTables returns true only
                    // when all five branches created and registered their temp table under these
                    // keys.
                    FavIconsTable tbFavIconsTmp = _tempTables[FavIconsTmp] as FavIconsTable;
                    UrlsTable tbUrlsTmp = _tempTables[UrlsTmp] as UrlsTable;
                    NodesTable tbNodesTmp = _tempTables[NodesTmp] as NodesTable;
                    FavoritesTable tbFavoritesTmp = _tempTables[FavoritesTmp] as FavoritesTable;

                    // An unset user hash or a failed lookup leaves UserId at -1, and the check
                    // below catches that case.
                    UserResult userResult = await TryMergeUserToTable(userHash);

                    long userId = userResult.UserId;
                    if (userId <= 0)
                    {
                        Log<Sqlite>.Verbose(String.Format("Something went wrong with the user name. UserId is {0}. Not possible to import favorites.", userId));
                        await DeleteTempTables();
                        return ImportFavoritesResult.InvalidUser;
                    }

                    // Only a user who already had a row in the Users table can own existing
                    // favorites, so the removal is skipped for a user added just now.
                    if (userResult.UserExists)
                    {
                        // This must run before EliminateAmbiguousFavoriteIds. It matches archived
                        // favorites by their original favorite IDs, and the next step replaces any
                        // such ID that is already in the live table.
                        int delFavorites = await RemoveFavoritesForSameUser(userId);

                        SqliteTrace.Write(String.Format("Removed {0} already existing favorites for the same user from temporary favorites table,", delFavorites));
                    }

                    // Any archived favorite still carrying an ID used in the live Favorites table
                    // gets a new ID, so the inserts below do not hit existing favorite IDs.
                    await EliminateAmbiguousFavoriteIds();

                    // The list is read after both clean-up steps, so it holds neither favorites
                    // the user already has nor IDs taken in the live table.
                    IList<IDataRecord> allFavRecords = await tbFavoritesTmp.GetAllRecords();

                    // Also reached when every archived favorite was removed as already present for
                    // this user.
                    if (allFavRecords.Count == 0)
                    {
                        Log<Sqlite>.Verbose("No favorites found in temp Favorites table.");
                        await DeleteTempTables();
                        return ImportFavoritesResult.NoFavoritesFound;
                    }

                    // Each record is either inserted or skipped with continue. A skip only affects
                    // that record; the loop goes on with the rest.
                    foreach (FavoritesRecord favRecord in allFavRecords)
                    {
                        SqliteTrace.Write("Check temp favorite: " + favRecord.Name);
                        // ----------- check root ------------
                        if (favRecord.Root == FavoritesRootType.SHARED.ToString())
                        {
                            // Favorites with the shared root are never imported, whatever
                            // includeWebFavorites says.
                            SqliteTrace.Write("Skip favorite => " + favRecord.Root);
                            continue;
                        }

                        // The STANDARD root is the one excluded by this flag. With
                        // includeWebFavorites false, a favorite whose Root is STANDARD is skipped,
                        // while one with any other non-shared root continues.
                        if (!includeWebFavorites)
                        {
                            if (favRecord.Root == FavoritesRootType.STANDARD.ToString())
                            {
                                SqliteTrace.Write($"Skip favorite: includeWebFavorites = {includeWebFavorites} and Root = {favRecord.Root}");
                                continue;
                            }
                        }

                        // Only non-STANDARD favorites are rebound to the target user and a target
                        // connection. STANDARD favorites keep the user and connection IDs read
                        // from the archive.
                        if (favRecord.Root != FavoritesRootType.STANDARD.ToString())
                        {
                            // -------- user handling ---------
                            favRecord.UserId = userId;

                            // -------- connection handling ---------

                            ConnectionsRecord impConnectionRec = await tbConnectionsTmp.GetRecordForConnection(favRecord.ConnectionId);

                            if (impConnectionRec == null)
                            {
                                Log<Sqlite>.Warn(String.Format("Something went wrong when trying to get the ConnectionsRecord with ID {0} from temp Connections table. Skip favorite.", favRecord.ConnectionId));
                                continue;
                            }

                            // Connections are matched by service ID and client, not by ID, because
                            // the archived ID refers to rows in the exporting Connections table.
                            IList<ConnectionsRecord> existingConnectionRecList = await SqliteWrapper.Instance.Connections.GetListOfRecordsForServiceId(impConnectionRec.ServiceId, impConnectionRec.Client);

                            // An existing connection that matches service ID and client is reused,
                            // the first one when several match. Only with no match the imported
                            // connection record is inserted.
                            if (existingConnectionRecList.Count >= 1)
                            {
                                ConnectionsRecord existingConnectionRec = existingConnectionRecList[0];
                                if (existingConnectionRec.Id != favRecord.ConnectionId)
                                {
                                    favRecord.ConnectionId = existingConnectionRec.Id;
                                }

                                SqliteTrace.Write(String.Format("Found existing connection record with {0} and Name {1}", favRecord.ConnectionId, existingConnectionRec.Name));
                            }
                            else
                            {
                                // After a successful insert, the favorite takes the Id the record
                                // carries afterwards. When Insert returns false, the favorite
                                // keeps the connection ID read from the archive. Later favorites
                                // with the same archived connection find the inserted row through
                                // the service ID lookup above instead of inserting it again.
                                bool inserted = await SqliteWrapper.Instance.Connections.Insert(impConnectionRec);

                                if (inserted)
                                {
                                    favRecord.ConnectionId = impConnectionRec.Id;
                                }
                                SqliteTrace.Write(String.Format("No existing Connection record found in Connections table. Added new record with ID {0} and name {1} to Connections table.", impConnectionRec.Id, impConnectionRec.Name));
                            }
                        }

                        // ------- folder handling -------

                        await GetOrCreateImportParentFolder(favRecord, parentFolderName);

                        // ------- url handling ---------

                        if (favRecord.Type == FavoriteType.URL)
                        {
                            // Add IconId and retrieve the new ID fro this icon
                            UrlsRecord impUrlRec = await tbUrlsTmp.GetRecordForId(favRecord.UrlId) as UrlsRecord;

                            // The URL is read from the temp table by the archived UrlId, which is
                            // replaced by the live ID further down. A missing temp row skips only
                            // this favorite.
                            if (impUrlRec == null)
                            {
                                Log<Sqlite>.Warn(String.Format("Something went wrong when trying to get the UrlsRecord with ID {0} from temp Urls table. Skip favorite.", favRecord.UrlId));
                                continue;
                            }

                            // Yields the live icon row, whether it existed or was just inserted,
                            // or null when the archived icon cannot be read. Null is stored as
                            // FavIconId -1.
                            FavIconsRecord favIcon = await TryAddFavIcon(impUrlRec.FavIconId);

                            impUrlRec.FavIconId = favIcon != null ? favIcon.Id : -1;
                            // Unbound URLs keep the user and connection from the archive. Bound
                            // ones take the favorite's values, which for non-STANDARD roots were
                            // remapped above.
                            if (!impUrlRec.Unbound)
                            {
                                impUrlRec.UserId = favRecord.UserId;
                                impUrlRec.ConnectionId = favRecord.ConnectionId;
                            }
                            // Try to add new URLs record and get the new Url ID => important!
                            UrlsRecord url = await TryAddUrl(impUrlRec);
                            // Null comes from a failed lookup or insert, or from a CanvasAppType
                            // value that cannot be parsed. In each case this favorite is skipped.
                            if (url == null)
                            {
                                Log<Sqlite>.Warn(String.Format("Something went wrong when trying to add the UrlsRecord with ID {0} to the Urls table. Skip favorite.", impUrlRec.Id));
                                continue;
                            }
                            // From here on, the favorite refers to the live URL row. TryAddNode
                            // searches existing nodes by this ID.
                            favRecord.UrlId = url.Id;

                            // Add a new NodesRecord and get the new Node ID => important!
                            NodesRecord node = await TryAddNode(favRecord);
                            // TryAddNode still reads the temp node by the archived NodeId. That is
                            // why NodeId is replaced only after TryAddNode returns, as done below.
                            if (node == null)
                            {
                                Log<Sqlite>.Warn(String.Format("Something went wrong when trying to add the NodesRecord for the UrlsRecord with ID {0} to the Nodes table. Skip favorite.", favRecord.UrlId));
                                continue;
                            }

                            favRecord.NodeId = node.Id;
                        }

                        // Cleared on every imported record, folders included, as it is for the
                        // import folder created in GetOrCreateImportParentFolder.
                        favRecord.SessionId = "";

                        // Only URL favorites get a new favorite ID here. Folder records keep the
                        // ID they have after EliminateAmbiguousFavoriteIds.
                        if (favRecord.Type == FavoriteType.URL)
                        {
                            // create a new fav ID to avoid ambigous ID already existing record error
                            favRecord.FavoriteId = Guid.NewGuid().ToString();
                        }

                        // A false result from Insert neither skips the trace below nor changes the
                        // overall result of the import.
                        await SqliteWrapper.Instance.Favorites.Insert(favRecord);

                        SqliteTrace.Write("Successfully added new favorite with name " + favRecord.Name + " to the Favorites table");
                    }

                    // Reached only when the loop finished without an exception. Skipped favorites
                    // still count as a successful import.
                    successfullyImported = true;
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "ImportFavorites");
                }

                // drop temp tables finally
                await DeleteTempTables();

                // ErrorDuringImport means an exception was thrown. Favorites, connections, icons,
                // URLs and nodes inserted before it stay in the live tables, because nothing here
                // removes them.
                return (successfullyImported ? ImportFavoritesResult.FavoritesSuccessfullyImported : ImportFavoritesResult.ErrorDuringImport);
            }
        }

        /// <summary>
        /// Reads all JSON files from archive into temporary files
        /// The original table names will be extended with the pattern "Tmp" at the end.
        /// So e.g. the Favorites table would be tbFavoritesTmp
        /// </summary>
        /// <param name="jsonArchive">JSON zip archive</param>
        /// <returns>True, if all tables could be imported</returns>
        private static async Task<bool> ImportArchiveIntoTempTables(string jsonArchive)
        {
            // The Footprint is created only while SQLite tracing is enabled. A null resource in a
            // using statement is allowed and disposes nothing, and the helpers below use the same
            // pattern.
            using (SqliteTrace.EnableSqliteTrace ? new Footprint<Sqlite>(new object[] {
            null,
            " jsonArchive=",
            jsonArchive
            }) : null)
            {
                try
                {
                    bool archiveComplete = true;

                    // _tempTables is cleared here rather than in DeleteTempTables. Table names
                    // from the previous run therefore stay in it until the next archive is read.
                    if (_tempTables == null)
                    {
                        _tempTables = new Dictionary<string, AbstractTable>();
                    }
                    _tempTables.Clear();

                    // All five entries are handled the same way. Content that is not set marks the
                    // archive incomplete, but reading continues, so every table that was created
                    // is registered and the caller can drop it.
                    using (ZipFile archive = new ZipFile(jsonArchive))
                    {
                        string jsonConnections = archive.GetContentFromPackage(FileConnections);
                        if (jsonConnections.IsSet())
                        {
                            ConnectionsTable tbConnectionsTmp = new ConnectionsTable(ConnectionsTmp);
                            // The table is created first, filled from the JSON next, and
                            // registered in _tempTables only after its rows were imported.
                            await tbConnectionsTmp.Create();

                            // The count is used only for the trace line below.
                            int counter = await tbConnectionsTmp.ImportTableFromJson<ConnectionsRecord>(jsonConnections);

                            _tempTables.Add(ConnectionsTmp, tbConnectionsTmp);

                            SqliteTrace.Write($"Imported {counter} data records from JSON string into {tbConnectionsTmp.Table}");
                        }
                        else
                        {
                            SqliteTrace.Write("Cannot read " + FileConnections + " from archive. JSON string is empty.");
                            archiveComplete = false;
                        }

                        string jsonFavIcons = archive.GetContentFromPackage(FileFavIcons);
                        if (jsonFavIcons.IsSet())
                        {
                            FavIconsTable tbFavIconsTmp = new FavIconsTable(FavIconsTmp);
                            await tbFavIconsTmp.Create();

                            int counter = await tbFavIconsTmp.ImportTableFromJson<FavIconsRecord>(jsonFavIcons);

                            _tempTables.Add(FavIconsTmp, tbFavIconsTmp);

                            SqliteTrace.Write($"Imported {counter} data records from JSON string into {tbFavIconsTmp.Table}");
                        }
                        else
                        {
                            SqliteTrace.Write("Cannot read " + FileFavIcons + " from archive. JSON string is empty.");
                            archiveComplete = false;
                        }

                        string jsonUrls = archive.GetContentFromPackage(FileUrls);
                        if (jsonUrls.IsSet())
                        {
                            UrlsTable tbUrlsTmp = new UrlsTable(UrlsTmp);
                            await tbUrlsTmp.Create();

                            int counter = await tbUrlsTmp.ImportTableFromJson<UrlsRecord>(jsonUrls);

                            _tempTables.Add(UrlsTmp, tbUrlsTmp);

                            SqliteTrace.Write($"Imported {counter} data records from JSON string into {tbUrlsTmp.Table}");
                        }
                        else
                        {
                            SqliteTrace.Write("Cannot read " + FileUrls + " from archive. JSON string is empty.");
                            archiveComplete = false;
                        }

                        string jsonNodes = archive.GetContentFromPackage(FileNodes);
                        if (jsonNodes.IsSet())
                        {
                            NodesTable tbNodesTmp = new NodesTable(NodesTmp);
                            await tbNodesTmp.Create();

                            int counter = await tbNodesTmp.ImportTableFromJson<NodesRecord>(jsonNodes);

                            _tempTables.Add(NodesTmp, tbNodesTmp);

                            SqliteTrace.Write($"Imported {counter} data records from JSON string into {tbNodesTmp.Table}");
                        }
                        else
                        {
                            SqliteTrace.Write("Cannot read " + FileNodes + " from archive. JSON string is empty.");
                            archiveComplete = false;
                        }

                        string jsonFavorites = archive.GetContentFromPackage(FileFavorites);
                        if (jsonFavorites.IsSet())
                        {
                            FavoritesTable tbFavoritesTmp = new FavoritesTable(FavoritesTmp);
                            await tbFavoritesTmp.Create();

                            int counter = await tbFavoritesTmp.ImportTableFromJson<FavoritesRecord>(jsonFavorites);

                            _tempTables.Add(FavoritesTmp, tbFavoritesTmp);

                            SqliteTrace.Write($"Imported {counter} data records from JSON string into {tbFavoritesTmp.Table}");
                        }
                        else
                        {
                            SqliteTrace.Write("Cannot read " + FileFavorites + " from archive. JSON string is empty.");
                            archiveComplete = false;
                        }
                    }
                    // This line is written whether or not all entries were found. Completeness is
                    // reported only through the return value.
                    Log<Sqlite>.Verbose("Successfully imported all JSON content into temporary tables.");

                    // False here means at least one of the five entries was not set. Tables
                    // created for the other entries stay registered, and ImportFavorites drops
                    // them.
                    return archiveComplete;
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "ImportArchiveIntoTempTables");
                }

                // Only reached after an exception in the block above.
                Log<Sqlite>.Verbose("Something went wrong during import from JSON into temp tables. Delete all existing temporary tables.");

                // Runs only after an exception. For an incomplete archive, which returns false
                // above, ImportFavorites drops the tables already created.
                await DeleteTempTables();

                return false;
            }
        }

        /// <summary>
        /// Removes all existing favorites entries for the same user and with the same favorite ID.
        /// </summary>
        /// <param name="userId">ID of the users record in Sqlite Users table.</param>
        /// <returns>Number of removed favorites.</returns>
        private static async Task<int> RemoveFavoritesForSameUser(long userId)
        {
            // Loads the user's existing favorites from the live table and deletes from the temp
            // Favorites table each archived record that matches one of them by favorite ID, user
            // ID and connection ID. Existing favorites with the shared root are not compared. For
            // example, if the user owns three non-shared favorites and two of them appear in the
            // archive with the same three values, two temp rows are deleted and 2 is returned. An
            // exception ends the loop, and the count reached so far is returned.
            using (SqliteTrace.EnableSqliteTrace ? new Footprint<Sqlite>() : null)
            {
                int delFavoritesCounter = 0;
                try
                {
                    FavoritesTable tbFavoritesTmp = _tempTables[FavoritesTmp] as FavoritesTable;

                    IList<FavoritesRecord> exFavoritesRecords = await SqliteWrapper.Instance.Favorites.GetAllFavoritesForUser(userId, true);

                    foreach (FavoritesRecord exfav in exFavoritesRecords)
                    {
                        if (exfav.Root != FavoritesRootType.SHARED.ToString())
                        {
                            bool delOnTemp = await tbFavoritesTmp.DeleteFavoriteIfExists(exfav.FavoriteId, exfav.UserId, exfav.ConnectionId);

                            if (delOnTemp)
                            {
                                SqliteTrace.Write("Favorite record with favorite ID " + exfav.FavoriteId + " and Name " + exfav.Name + " deleted because the same exists already for the given user.");
                                delFavoritesCounter = delFavoritesCounter + 1;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "RemoveFavoritesForSameUser");
                }

                return delFavoritesCounter;
            }
        }

        /// <summary>
        /// Eliminate ambiguous Favorite IDs in temp Favorites table
        /// </summary>
        private static async Task EliminateAmbiguousFavoriteIds()
        {
            // Compares every favorite in the live table, of all users, against the temp table, and
            // gives a temp record whose ID is already in use a new GUID. A new GUID is drawn only
            // after the current one was applied, so no GUID is used for two different live IDs.
            // For example, with live IDs A, B and C and a temp table holding A and C, A becomes
            // G1, B changes nothing, and C becomes G2. Exceptions are logged and swallowed, so
            // ImportFavorites carries on with whatever was already changed.
            using (SqliteTrace.EnableSqliteTrace ? new Footprint<Sqlite>() : null)
            {
                try
                {
                    FavoritesTable tbFavoritesTmp = _tempTables[FavoritesTmp] as FavoritesTable;

                    IList<IDataRecord> allExistingFavs = await SqliteWrapper.Instance.Favorites.GetAllRecords();
                    string newFavId = Guid.NewGuid().ToString();

                    foreach (FavoritesRecord exfav in allExistingFavs)
                    {
                        // Shared-root favorites in the live table are not checked, so a temp
                        // record with the same ID as one of them keeps that ID.
                        if (exfav.Root != FavoritesRootType.SHARED.ToString())
                        {
                            bool updExFavId = await tbFavoritesTmp.ChangeFavoriteIdIfExists(exfav.FavoriteId, newFavId);

                            if (updExFavId)
                            {
                                SqliteTrace.Write("Ambiguous favorite ID detected. Favorite record with favorite ID " + exfav.FavoriteId + " changed to new favorite ID " + newFavId);
                                newFavId = Guid.NewGuid().ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "EliminateAmbiguousFavoriteIds");
                }
            }
        }

        /// <summary>
        /// <para>Searches the Sqlite Users table for the given user hash.</para>
        /// <para>If user record not found in Sqlite Users table, a new record with given user hash and current UTC date time will be added to table.</para>
        /// </summary>
        /// <param name="userHash">the hash value of the username.</param>
        /// <returns>UserResult instance which offers besides the userID a flag, to indicate, if the user already exists.</returns>
        private static async Task<UserResult> TryMergeUserToTable(string userHash)
        {
            // Looks up the user by hash and inserts a new row with the current UTC time when none
            // exists. UserExists is true only for a row that was found. For example, a known hash
            // whose row has ID 7 gives UserExists true and UserId 7, while an unknown hash gives
            // false and the new row's ID. An unset hash or an exception returns the defaults:
            // false and -1.
            using (SqliteTrace.EnableSqliteTrace ? new Footprint<Sqlite>(new object[] {
            null,
            " userHash=",
            userHash
            }) : null)
            {
                UserResult userResult = new UserResult();

                try
                {
                    if (userHash.IsSet())
                    {
                        UsersRecord userRecord = await SqliteWrapper.Instance.Users.GetRecordForUserHash(userHash);

                        if (userRecord == null)
                        {
                            userRecord = new UsersRecord
                            {
                                HashName = userHash,
                                Timestamp = DateTime.UtcNow
                            };

                            await SqliteWrapper.Instance.Users.Insert(userRecord);
                            // The new row's Id is read after Insert and becomes the returned
                            // UserId.
                            SqliteTrace.Write($"Added new User with hash name {userHash} and ID {userRecord.Id} to Users table.");
                        }
                        else
                        {
                            SqliteTrace.Write($"Found existing User with hash name {userHash} and ID {userRecord.Id} in Users table.");
                            userResult.UserExists = true;
                        }
                        userResult.UserId = userRecord.Id;

                        return userResult;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "TryMergeUserToTable");
                }

                // Reached for an unset hash or after an exception, and both cases return the
                // defaults.
                Log<Sqlite>.Verbose("Something went wrong with TryMergeUserToTable. Return -1 as non existing user ID.");

                return userResult;
            }
        }

        /// <summary>
        /// <para>Creates a new import parent folder, if it does not exist already.</para>
        /// <para>This new folder will be added to all root favorites without a parent folder (parentId == "0").</para>
        /// <para>In any case the old parent ID from the given favRecord object will be replaced
        /// with the new ID of the custom parent folder</para>
        /// </summary>
        /// <param name="favRecord">Favorites record (can ben folder or URL).</param>
        /// <param name="parentFolderName">Parent folder name</param>
        /// <returns>True, if the parent ID was replaced with the import folder. False, if no import folder is needed or something went wrong.</returns>
        private static async Task<bool> GetOrCreateImportParentFolder(FavoritesRecord favRecord, string parentFolderName)
        {
            // Moves a root-level favorite, one with ParentId "0", into an import folder when
            // parentFolderName is set. Other favorites, a null record and failures return false
            // with ParentId unchanged. ImportFavorites ignores the return value. The folder is
            // scoped by root and connection, and is stored with user and connection -1 for the
            // STANDARD root.
            using (SqliteTrace.EnableSqliteTrace ? new Footprint<Sqlite>(new object[] {
            null,
            " parentFolderName=",
            parentFolderName
            }) : null)
            {
                if (favRecord == null)
                {
                    Log<Sqlite>.Verbose("Parameter favRecord is null. Return directly with false.");
                    return false;
                }

                if (parentFolderName.IsSet() && favRecord.ParentId == "0")
                {
                    try
                    {
                        // fill dictionary if not existing
                        if (_importParentFolders == null)
                        {
                            // Created lazily. ImportFavorites clears it at the start of each run
                            // but never sets it to null.
                            _importParentFolders = new Dictionary<string, string>();
                        }

                        // The first root-level favorite seen for a root and connection creates the
                        // folder. Later ones reuse it, because the dictionary lives for the whole
                        // import run and is cleared at the start of ImportFavorites.
                        string importFolderKey = favRecord.Root + "/" + favRecord.ConnectionId;
                        if (!_importParentFolders.ContainsKey(importFolderKey))
                        {
                            SqliteTrace.Write("The import folder for this connection does not exist. We have to create a new one.");
                            // The suffix is always appended to the original name, so suffixes do
                            // not pile up. For example, with "Import" and "Import(1)" already at
                            // the root, "Import" exists and becomes "Import(1)", which also exists
                            // and becomes "Import(2)", which is free; i ends at 3. The renamed
                            // value only lives in this call, and later favorites with the same key
                            // reuse the folder through the dictionary.
                            int i = 1;
                            string existingFolderName = parentFolderName;

#pragma warning disable CS0612

                            while (await SqliteWrapper.Instance.Favorites.CheckIfFolderNameExists(parentFolderName, favRecord.UserId, favRecord.ConnectionId, favRecord.Root, favRecord.ParentId))
                            {
                                parentFolderName = existingFolderName + string.Format("({0})", i);
                                i++;
                            }

                            // i above 1 means at least one suffix was added.
                            if (i > 1)
                            {
                                SqliteTrace.Write("Found a folder with the same name. The new import folder name is now: " + parentFolderName);
                            }

                            // STANDARD-root folders are stored with user and connection -1, and
                            // the others with the favorite's user and connection. The same values
                            // scope the sort index lookup below.
                            long userId = favRecord.Root != FavoritesRootType.STANDARD.ToString() ? favRecord.UserId : -1L;
                            long connectionId = favRecord.Root != FavoritesRootType.STANDARD.ToString() ? favRecord.ConnectionId : -1L;
                            // get the parent folders last sort index
                            int currSortIndex = await SqliteWrapper.Instance.Favorites.GetMaxSortIndexForParent(favRecord.Root, favRecord.ParentId, userId, connectionId);
                            // For example, if the highest sort index among root-level favorites in
                            // this scope is 4, the import folder gets 5.
                            SqliteTrace.Write($"The last sort index of the parent folder is: {currSortIndex}");

                            FavoritesRecord importFolder = new FavoritesRecord()
                            {
                                FavoriteId = Guid.NewGuid().ToString(),
                                ParentId = "0", // child is directly connected to root
                                Type = FavoriteType.FOLDER,
                                Name = parentFolderName,
                                NodeId = -1, // no node
                                UrlId = -1, // no URL
                                Root = favRecord.Root, // can be standard, user or system
                                UserId = userId,
                                ConnectionId = connectionId,
                                Expanded = true,
                                Hidden = false,
                                SortIndex = currSortIndex + 1, // we don't know how many favorites are added to the import folder,
                                                               // so take the next free sortIndex from the parent
                                SessionId = "", // no session because the session most likely wont exist anymore
                                DateAdded = DateTime.UtcNow,
                                Timestamp = DateTime.UtcNow
                            };
                            // The folder is inserted before its key is recorded. If Insert throws,
                            // no key is stored, and the next favorite with the same key tries to
                            // create the folder again.
                            await SqliteWrapper.Instance.Favorites.Insert(importFolder);
                            _importParentFolders.Add(importFolderKey, importFolder.FavoriteId);
                            SqliteTrace.Write(String.Format("Added a new folder with the name {0} and ConnectionID {1} and sortindex {2} to {3} (Root).", importFolder.Name, importFolder.ConnectionId, importFolder.SortIndex, favRecord.Root));
#pragma warning restore CS0612
                        }
                        else
                        {
                            SqliteTrace.Write(String.Format("We can use the existing import folder for connection ID {0}", favRecord.ConnectionId));
                        }
                        // Every root-level favorite of the same root and connection ends up under
                        // one import folder. The connection ID in the key was already remapped by
                        // the caller, so the folder is shared per root and target connection.
                        favRecord.ParentId = _importParentFolders[importFolderKey];
                        // True only here, after ParentId points to the import folder's FavoriteId.
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // After an exception, the favorite keeps ParentId "0", and ImportFavorites
                        // inserts it at root level.
                        Log.LogException(ex, "GetOrCreateImportParentFolder");
                    }
                }
                // Also written after an exception in the block above, not only in the two cases
                // the message names.
                Log<Sqlite>.Verbose("ParentFolderName is not set or parentId is not the root: " + favRecord.ParentId + " => No need to create a new folder");
            }

            return false;
        }

        /// <summary>
        /// If FavIcon exists already (found with same path or base64 data), take the Id from existing record.
        /// Otherwise insert icon to FavIcons table.
        /// </summary>
        /// <param name="favIconId">The ID of the FavIcon which should be added</param>
        /// <returns>Returns a FavIcon record which points to an existing or newly added entry in FavIcons </returns>
        public static async Task<FavIconsRecord> TryAddFavIcon(long favIconId)
        {
            // Reads the archived icon from the temp FavIcons table. Outside an import run, looking
            // up _tempTables throws, which is caught and gives null. A set icon path takes
            // precedence, and Base64 is compared only when no path is set. If neither is set, or
            // no live row matches, the archived icon is inserted. No temp row for favIconId also
            // gives null.
            using (SqliteTrace.EnableSqliteTrace ? new Footprint<Sqlite>(new object[] {
            null,
            " favIconId=",
            favIconId
            }) : null)
            {
                try
                {
                    FavIconsTable tbFavIconsTmp = _tempTables[FavIconsTmp] as FavIconsTable;

                    // get original FavIcon row from temp FavIconsTable
                    FavIconsRecord impFavIconRec = await tbFavIconsTmp.GetRecordForId(favIconId);

                    if (impFavIconRec != null)
                    {
                        FavIconsRecord favIconMatchingRec = null;

                        // if IconPath is set, try to find existing entry in current FavIconsTable
                        if (impFavIconRec.IconPath.IsSet())
                        {
                            favIconMatchingRec = await SqliteWrapper.Instance.FavIcons.GetRecordForIconPath(impFavIconRec.IconPath);
                        }
                        // if Base64 is set, try to find existing entry in current FavIconsTable
                        else if (impFavIconRec.Base64.IsSet())
                        {
                            favIconMatchingRec = await SqliteWrapper.Instance.FavIcons.GetRecordForBase64(impFavIconRec.Base64);
                        }

                        // if record with this path or base64 not found, insert record to FavIconsTable
                        if (favIconMatchingRec == null)
                        {
                            // The temp record itself is inserted and returned, so the caller uses
                            // the Id it carries after Insert.
                            await SqliteWrapper.Instance.FavIcons.Insert(impFavIconRec);

                            favIconMatchingRec = impFavIconRec;

                            SqliteTrace.Write($"Added new FavIcon record with ID {impFavIconRec.Id} to FavIcons table.");
                        }
                        // otherwise return existing record
                        else
                        {
                            SqliteTrace.Write($"Found existing FavIcon with ID {favIconMatchingRec.Id} in FavIcons table.");
                        }

                        // The returned record is either the live row found by path or Base64, or
                        // the archived record inserted just above.
                        return favIconMatchingRec;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "TryAddFavIcon");
                }

                Log<Sqlite>.Verbose("Something went wrong with TryAddFavIcon. Return null as non existing FavIcon record.");

                return null;
            }
        }

        /// <summary>
        /// If URL exists already (found with same proof sample and with same name), take the Id from existing record.
        /// Otherwise insert url to Urls table.
        /// </summary>
        /// <param name="tmpUrlRecord">The tmporary Url record which should be added to the Urls table.</param>
        /// <returns>Returns the matching Url record.</returns>
        public static async Task<UrlsRecord> TryAddUrl(UrlsRecord tmpUrlRecord)
        {
            // Candidates are the live URLs with the same proof sample. An unbound archived URL may
            // reuse any candidate, while a bound one needs the same user and connection.
            // HistoryManager.AreEqualUrls then compares the URL for the canvas app type, and the
            // first match wins. With no match, the archived record is inserted and returned.
            using (SqliteTrace.EnableSqliteTrace ? new Footprint<Sqlite>() : null)
            {
                try
                {
                    if (tmpUrlRecord == null)
                    {
                        Log<Sqlite>.Verbose("Parameter tmpUrlRecord is null. Return directly with null.");
                        return null;
                    }

                    // Enum.Parse throws for a null, empty or unknown name. The exception is caught
                    // below, null is returned, and ImportFavorites skips the favorite.
                    CanvasAppType canvasAppType = (CanvasAppType)Enum.Parse(
                                typeof(CanvasAppType), tmpUrlRecord.CanvasAppType);

                    IList<UrlsRecord> allUrlsRecList = await SqliteWrapper.Instance.Urls.GetRecordForProofSample(tmpUrlRecord.ProofSample);

                    UrlsRecord matchingUrlRec = null;

                    SqliteTrace.Write($"Found {allUrlsRecList.Count} URLs which matches the given proof sample => {tmpUrlRecord.ProofSample}");
                    foreach (UrlsRecord curUrlRec in allUrlsRecList)
                    {
                        // For example, a bound archived URL with UserId 5 and ConnectionId 2
                        // passes over a candidate with user 5 and connection 3, even if the URLs
                        // are equal.
                        if ((tmpUrlRecord.Unbound) ||
                            (!tmpUrlRecord.Unbound &&
                            tmpUrlRecord.UserId == curUrlRec.UserId &&
                            tmpUrlRecord.ConnectionId == curUrlRec.ConnectionId))
                        {
                            if (HistoryManager.AreEqualUrls(curUrlRec, tmpUrlRecord.Url, canvasAppType))
                            {
                                SqliteTrace.Write($"Found a perfect matching URL which we can reuse => {curUrlRec.Id}");
                                matchingUrlRec = curUrlRec;
                                break;
                            }
                        }
                    }

                    if (matchingUrlRec == null)
                    {
                        await SqliteWrapper.Instance.Urls.Insert(tmpUrlRecord);
                        matchingUrlRec = tmpUrlRecord;

                        SqliteTrace.Write($"Added new Url record with ID {matchingUrlRec.Id} to Urls table.");
                    }

                    return matchingUrlRec;
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "TryAddUrl");
                }

                Log<Sqlite>.Verbose("Something went wrong with TryAddUrl. Return null as non existing Url record.");

                return null;
            }
        }

        /// <summary>
        /// Try to add a new Node record to the Nodes table
        /// </summary>
        /// <param name="favRecord">Favorites record</param>
        /// <returns>Node record which matches the given favorites record.</returns>
        private static async Task<NodesRecord> TryAddNode(FavoritesRecord favRecord)
        {
            // Candidates are live nodes for the favorite's new UrlId. Here the unbound test is
            // made on the existing node, unlike TryAddUrl, which tests the archived record. With
            // no match, the archived node is read by its old NodeId, rebound, pointed at the live
            // URL and inserted. If that read yields null, the property access throws, the
            // exception is logged, and null is returned.
            using (SqliteTrace.EnableSqliteTrace ? new Footprint<Sqlite>() : null)
            {
                try
                {
                    if (favRecord == null)
                    {
                        Log<Sqlite>.Verbose("Parameter favRecord is null. Return directly with null.");
                        return null;
                    }

                    IList<NodesRecord> allNodesRecList = await SqliteWrapper.Instance.Nodes.GetRecordsForNodeByUrlId(favRecord.UrlId);

                    NodesRecord matchingNodesRecord = null;

                    SqliteTrace.Write($"Found {allNodesRecList.Count} URLs which matches the given Url ID => {favRecord.UrlId}");
                    foreach (NodesRecord curNodeRec in allNodesRecList)
                    {
                        if ((curNodeRec.Unbound) ||
                            (!curNodeRec.Unbound &&
                            curNodeRec.UserId == favRecord.UserId &&
                            curNodeRec.ConnectionId == favRecord.ConnectionId))
                        {
                            SqliteTrace.Write("Found a perfect matching Node record which we can reuse => " + curNodeRec.NodeId);
                            matchingNodesRecord = curNodeRec;
                            break;
                        }
                    }

                    if (matchingNodesRecord == null)
                    {
                        NodesTable tbNodesTmp = _tempTables[NodesTmp] as NodesTable;

                        NodesRecord impNodesRec = await tbNodesTmp.GetRecordForNodeById(favRecord.NodeId);

                        // Same rule as for URLs: only bound nodes take the favorite's user and
                        // connection.
                        if (!impNodesRec.Unbound)
                        {
                            impNodesRec.UserId = favRecord.UserId;
                            impNodesRec.ConnectionId = favRecord.ConnectionId;
                        }
                        // The inserted node must reference the live URL row, not the archived
                        // UrlId.
                        impNodesRec.UrlId = favRecord.UrlId;

                        await SqliteWrapper.Instance.Nodes.Insert(impNodesRec);

                        matchingNodesRecord = impNodesRec;

                        SqliteTrace.Write($"Added new Node record with ID {matchingNodesRecord.Id} and NodeID {matchingNodesRecord.NodeId} to Nodes table.");
                    }

                    // ImportFavorites stores this record's Id, not its NodeId, as the favorite's
                    // NodeId.
                    return matchingNodesRecord;
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "TryAddNode");
                }

                Log<Sqlite>.Verbose("Something went wrong with TryAddNode. Return null as non existing Node record.");

                return null;
            }
        }

        /// <summary>
        /// Drop all temp tables to ensure that no temp tables are left over.
        /// </summary>
        /// <returns>True, if all temp tables could be dropped.</returns>
        private static async Task<bool> DeleteTempTables()
        {
            // Drops every table named in _tempTables and keeps going after a failed drop. It
            // returns true only if all drops succeeded. For example, with five registered tables
            // and the second drop failing, all five are still attempted and false is returned. The
            // dictionary is not cleared here, and both callers ignore the result.
            using (SqliteTrace.EnableSqliteTrace ? new Footprint<Sqlite>() : null)
            {
                try
                {
                    bool result = true;

                    if (_tempTables != null)
                    {
                        foreach (string table in _tempTables.Keys)
                        {
                            bool success = await SqliteWrapper.Instance.DropTable(table);

                            if (!success)
                            {
                                Log<Sqlite>.Verbose("Drop Table " + table + " failed.");
                            }

                            result = result && success;
                        }
                    }
                    else
                    {
                        // If no archive was ever read, there is nothing to drop, and that counts
                        // as failure.
                        result = false;
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    // An exception during a drop stops the remaining drops for this call.
                    Log.LogException(ex, "DeleteTempTables");
                }
                return false;
            }
        }
    }
}
