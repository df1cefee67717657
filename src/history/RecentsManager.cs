/*
 * Builds the most-used and last-used recents lists from the URL history in the SQLite database,
 * and moves legacy XML ".recents" files into that database once. GetRecentsMfu and GetRecentsLru
 * each read up to MAX_DB_URLS visible URL records for the active connection in their own sort
 * order, pass them through InternalFilterRecents, and cache the result in static lists guarded by
 * static up-to-date flags. The constructor subscribes to history and database change events, and a
 * change to history or to the URLs table clears both flags so the next call queries again.
 * MigrateRecents parses each legacy file with ParseRecentsAndAddToDb, then writes a log file and a
 * migration record that make later calls return early.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.sqlite.DataRecords;
using com.sap.nw.nwbc.util.sqlite.Internals;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit.Ambits;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.nwbcruntime.util;

namespace com.sap.nw.nwbc.runtime.implementation.history
{
    /// <summary>
    /// The cached lists and their flags are static, so all instances share one cache, and the
    /// change handlers of any instance reset it for all of them.
    /// </summary>
    public class RecentsManager
    {
        internal DateTime LastTimeStamp = DateTime.MinValue;

        /// <summary>
        /// Static, so each new instance overwrites it with the value configured under
        /// NWBC_RECENTS_MODE at that moment.
        /// </summary>
        internal static RecentsMode _recentsMode;

        /// <summary>
        /// Upper bound on records read per query; InternalFilterRecents returns at most 10 of them.
        /// </summary>
        internal const int MAX_DB_URLS = 100;

        /// <summary>
        /// When true, InternalFilterRecents keeps a recent even if CreateNode returns null.
        /// </summary>
        internal static bool _isUnitTest = false;

        private bool _purifyRecents = true;

        /// <summary>
        /// False means GetRecentsMfu must rebuild _internalListMfu on its next call;
        /// InvalidateRecentsCache clears it.
        /// </summary>
        private static bool _isUpToDateMfu = false;

        private static bool _isUpToDateLru = false;

        /// <summary>
        /// Replaced as a whole by GetRecentsMfu, and callers receive this same list instance until
        /// the next rebuild.
        /// </summary>
        private static IList<IRecent> _internalListMfu = (IList<IRecent>)new List<IRecent>();

        private static IList<IRecent> _internalListLru = (IList<IRecent>)new List<IRecent>();

        /// <summary>
        /// HistoryManager.Init runs before the handlers are attached, and each instance attaches
        /// its own pair of handlers to the shared events.
        /// </summary>
        public RecentsManager()
        {
            HistoryManager.Init();
            SqliteWrapper.Instance.DatabaseChanged += new Action<string, TransactionType>(OnDatabaseChanged);
            HistoryManager.HistoryChanged += new Action<TransactionType>(OnHistoryChanged);
            LastTimeStamp = DateTime.MinValue;
            // The configured value id is cast straight to RecentsMode, so it must match one of
            // that enum's numeric values.
            _recentsMode = (RecentsMode)(int)NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.NWBC_RECENTS_MODE).ValueId;
        }

        /// <summary>
        /// Returns the cached list while the flag is set; otherwise it blocks the calling thread
        /// until the async query and filter finish.
        /// </summary>
        public IList<IRecent> GetRecentsMfu()
        {
            using (new Footprint())
            {
                if (!_isUpToDateMfu)
                {
                    // Set before the query, so a change event during it clears the flag again.
                    _isUpToDateMfu = true;
                    // Running the async chain on the thread pool means its continuations do not
                    // need the calling thread, which stays blocked in Wait below.
                    Task<IList<IRecent>> task = Task.Run(async () =>
                    {

                        // Awaited before the query, which is limited to the active connection.
                        await HistoryManager.CheckActiveIds();

                        // "VisitCount" descending gives the most-used order, and the list is
                        // limited to MAX_DB_URLS records before filtering.
                        var list = await SqliteWrapper.Instance.Urls.GetSortedUrlsForActiveConnection(onlyVisible: true, "", null, null, "VisitCount", sortDesc: true, MAX_DB_URLS);

                        return await InternalFilterRecents(list);
                    });
                    // An exception inside the task surfaces here as an AggregateException from
                    // Wait.
                    task.Wait();
                    _internalListMfu = task.Result;
                }
                return _internalListMfu;
            }
        }

        /// <summary>
        /// Same flow as GetRecentsMfu, but it uses the last-used order and its own flag and cached
        /// list.
        /// </summary>
        public IList<IRecent> GetRecentsLru()
        {
            using (new Footprint())
            {
                if (!_isUpToDateLru)
                {
                    // Set before the query, so a change event during it clears the flag again.
                    _isUpToDateLru = true;
                    Task<IList<IRecent>> task = Task.Run(async () =>
                    {

                        await HistoryManager.CheckActiveIds();

                        // "Timestamp" descending gives the last-used order, and the list is
                        // limited to MAX_DB_URLS records before filtering.
                        var list = await SqliteWrapper.Instance.Urls.GetSortedUrlsForActiveConnection(onlyVisible: true, "", null, null, "Timestamp", sortDesc: true, MAX_DB_URLS);

                        return await InternalFilterRecents(list);
                    });
                    task.Wait();
                    _internalListLru = task.Result;
                }
                return _internalListLru;
            }
        }

        /// <summary>
        /// Walks the records in the order they arrive, skips unusable ones, builds a Recent for
        /// each of the rest and keys it by ProofSample, so only the first (highest ranked) record
        /// per proof sample is kept. It stops once 10 recents are collected.
        /// </summary>
        private async Task<IList<IRecent>> InternalFilterRecents(IList<UrlsRecord> urlRecords)
        {
            using (new Footprint())
            {
                Dictionary<string, IRecent> dict = new Dictionary<string, IRecent>();
                
                Connection activeConnection = RuntimeServices.Connections?.ActiveConnection;
                // An empty list is returned when there are no records, history is set to
                // NeverRemember, or no connection is active.
                if (urlRecords == null || HistoryManager.HistoryMode == RecentsMode.NeverRemember || activeConnection == null)
                {
                    Log<Runtime>.Verbose("urlRecords == null || historyMode == NeverRemember || activeConnection == null => return empty list !!!");
                    return dict.Values.ToList<IRecent>();
                }
                bool showTrCodes = CfgSingleProperty.Get<bool>(CfgEnums.NWBC_SHOW_TCODES);
                // May be null; the Recent fields below then fall back to the values of
                // activeConnection.
                ConnectionsRecord connectionRecord = await SqliteWrapper.Instance.Connections.GetRecordForConnection(activeConnection.LandscapeService.GUID, activeConnection.Client);
                SqliteTrace.Write(string.Format("Go through all urlRecords to filter out unusable entries => urlRecords.Count = {0}", urlRecords.Count));
                foreach (UrlsRecord record in urlRecords)
                {
                    // Records with a VisitCount of zero or less never count as recents.
                    if (record.VisitCount <= 0)
                    {
                        SqliteTrace.Write("Skip URL " + record.Url + " for recents, because VisitCount is 0");
                        continue;
                    }
                    // Enum.Parse throws for a name that is not a CanvasAppType member, and that
                    // ends the whole filter call.
                    CanvasAppType canvasAppType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType),record.CanvasAppType);
                    string title = record.Title;
                    // The check also hides the record and updates it with a change event, which
                    // reaches OnDatabaseChanged and clears both cache flags, so the next Get call
                    // queries again.
                    if (CheckForInvalidSapGuiUrl(record, canvasAppType))
                    {
                        SqliteTrace.Write("Skip URL " + record.Url + " for recents, because it is an invalid SAP GUI URL with port :0000");
                        continue;
                    }
                    // A record without a node yields an empty nodeId, which affects the Type
                    // choice below.
                    NodesRecord nodesRecord = await SqliteWrapper.Instance.Nodes.GetRecordForNode(record.Id, true, false);
                    string nodeId = nodesRecord?.NodeId ?? "";
                    FavIconsRecord favIconRecord = await SqliteWrapper.Instance.FavIcons.GetRecordForId(record.FavIconId);
                    // Example: with tcodes shown, title "Display list" and transaction "ABC1"
                    // become "Display list (ABC1)", while "abc1 list" stays unchanged because the
                    // contains check ignores case.
                    if (showTrCodes && canvasAppType == CanvasAppType.CANVAS_ID_SAP_GUI && record.ProofSample.StartsWith(HistoryManager.ProofSamplePrefixGui, StringComparison.InvariantCultureIgnoreCase))
                    {
                        string text = GetTCodeFromUrl(record.Url);
                        if (text.IsSet() && !title.ToLower().Contains(text.ToLower()))
                        {
                            title = title + " (" + text + ")";
                        }
                    }
                    // Type is WEB_CONNECTION only for unbound records whose nodeId starts with
                    // "QL" or is empty. For example, an unbound record with nodeId "QL:x" is a web
                    // connection, and an unbound record with nodeId "N1" takes
                    // activeConnection.Type.
                    Recent recent = new Recent
                    {
                        RecentId = record.Id.ToString(),
                        ConnectionName = connectionRecord?.Name ?? activeConnection.Name,
                        ServiceId = connectionRecord?.ServiceId ?? activeConnection.LandscapeService.GUID,
                        Client = connectionRecord?.Client ?? activeConnection.Client,
                        Url = record.Url, 
                        DisplayName = title,
                        Count = (int)record.VisitCount,
                        CanvasAppType = canvasAppType,
                        NodeId = nodeId,
                        FavIconBase64 = favIconRecord?.Base64 ?? "",
                        FavIconPath = ((favIconRecord != null && favIconRecord.IsResourceKey) ? favIconRecord.IconPath : ""),
                        Postbody = record.Postbody,
                        Type = ((record.Unbound && (nodeId.StartsWith("QL") || !nodeId.IsSet())) ? ConnectionType.WEB_CONNECTION : activeConnection.Type),
                        LastAccessed = record.Timestamp
                    };
                    SqliteTrace.Write("Recent to check = " + recent.ToString());
                    // A null node drops the recent, unless _isUnitTest is set.
                    Node node = await recent.CreateNode();
                    // A second record with the same ProofSample is dropped without a trace line
                    // when its node was created.
                    if ((node != null || _isUnitTest) && !dict.ContainsKey(record.ProofSample))
                    {
                        dict.Add(record.ProofSample, recent);
                        SqliteTrace.Write("Recent added to final list");
                    }
                    else if (node == null)
                    {
                        SqliteTrace.Write($"Could not create node for recent: {recent}");
                    }
                    
                    // At most 10 recents are returned. Up to MAX_DB_URLS records are read so that skipped
                    // entries can still leave enough to fill the list.
                    if (dict.Count >= 10) {
                        break;
                    }
                }
                return dict.Values.ToList();
            }
        }

        /// <summary>
        /// Returns true for CANVAS_ID_SAP_GUI records whose URL fails HistoryManager.IsValidPort.
        /// As a side effect it persists Hidden = true for that record, so the later query with
        /// onlyVisible no longer returns it.
        /// </summary>
        private bool CheckForInvalidSapGuiUrl(UrlsRecord record, CanvasAppType canvasAppType)
        {
            if (canvasAppType == CanvasAppType.CANVAS_ID_SAP_GUI && !HistoryManager.IsValidPort(record.Url))
            {
                SqliteTrace.Write("RecentsManager: Detected invalid SAP GUI Url with port = '0000'. Set hidden state of URL to true to remove it finally from the history list.");
                record.Hidden = true;
                SqliteWrapper.Instance.Urls.Update(record, raiseChangeEvent: true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the transaction parsed from the URL, or an empty string when the URL carries
        /// none.
        /// </summary>
        private string GetTCodeFromUrl(string url)
        {
            SapguiUrl sapguiUrl = new SapguiUrl(url);
            if (sapguiUrl != null && sapguiUrl.Transaction.IsSet())
            {
                return sapguiUrl.Transaction;
            }
            return "";
        }

        /// <summary>
        /// True only for a non-empty id that starts with one of the listed prefixes: "QL:NAV:x" is
        /// true, while "QL:x" and "NAVX" are false.
        /// </summary>
        internal static bool IsUnstableNode(string nodeId)
        {
            return nodeId.IsSet() && (nodeId.StartsWith("mutable#") || nodeId.StartsWith("QL:NAV:") || nodeId.StartsWith("QL:OBN:") || nodeId.StartsWith("NAV:") || nodeId.StartsWith("OBN:"));
        }

        private void OnHistoryChanged(TransactionType type)
        {
            InvalidateRecentsCache();
        }

        /// <summary>
        /// Events for other tables leave the cache as it is.
        /// </summary>
        private void OnDatabaseChanged(string table, TransactionType type)
        {
            if (table == SqliteWrapper.Instance.Urls.Table)
            {
                InvalidateRecentsCache();
            }
        }

        /// <summary>
        /// Only resets the flags; the old lists are still returned until the next Get call rebuilds
        /// them.
        /// </summary>
        internal void InvalidateRecentsCache()
        {
            _isUpToDateMfu = false;
            _isUpToDateLru = false;
            Log<Runtime>.Verbose("RecentsManager: HistoryChanged or DatabaseChanged called for URLs table ==> recents cache invalidated");
        }

        /// <summary>
        /// Returns false when the migration was already done, detected either by a migration record
        /// together with an existing Visits table or by a log file in the recents folder. Otherwise
        /// it returns true, even when no entries were migrated.
        /// </summary>
        public static async Task<bool> MigrateRecents(string recentsFolder = "")
        {
            using (new Footprint())
            {
                var migration = await SqliteWrapper.Instance.Migrations.GetRecordForTableName(SqliteWrapper.Instance.Visits.Table);
                // A migration record without the Visits table does not count as done, so the file
                // checks below still run.
                if (migration != null && SqliteWrapper.Instance.Visits.TableExists)
                {
                    Log<Runtime>.Infrastructure("Migration Record and Visits table found in SQLite database. Migration of recents already done.");
                    return false;
                }
                // The default is the Recents folder under the roaming application data folder; a
                // non-empty recentsFolder replaces it.
                string recentsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP\\NWBC\\Recents");
                if (recentsFolder.IsSet())
                {
                    recentsDir = recentsFolder;
                }
                string migrationFile = Path.Combine(recentsDir, "__migrationLog.txt");
                // Creating the folder lets the later EnumerateFiles call work on a first run with
                // no folder.
                if (!Directory.Exists(recentsDir))
                {
                    Log<Runtime>.Infrastructure("No Recents directory found. Create folder " + recentsDir + ".");
                    Directory.CreateDirectory(recentsDir);
                }
                // The log file alone marks the migration as done, and the inserted record lets the
                // first check succeed on later calls.
                if (File.Exists(migrationFile))
                {
                    Log<Runtime>.Infrastructure("Migration of recents already done.");
                    migration = new MigrationsRecord(SqliteWrapper.Instance.Visits.Table);
                    await SqliteWrapper.Instance.Migrations.Insert(migration);
                    return false;
                }
                int val = CfgSingleProperty.Get<int>(CfgEnums.NWBC_RECENTS_MODE_DURATION);
                // Sets the history cutoff before any entry is parsed; for example, a duration of
                // 30 puts it 30 days before now.
                HistoryManager.MaxHistoryLocalDateTime = DateTime.Now.AddDays(val * -1);
                
                // Only *.recents files directly in the folder are read, not files in subfolders.
                var listOfRecentFiles = Directory.EnumerateFiles(recentsDir, "*.recents", SearchOption.TopDirectoryOnly).ToList();
                Log<Runtime>.Infrastructure($"Do migration of {listOfRecentFiles.Count()} recent files.");
                int countOfAllRecents = 0;
                string migrationLog = $"MaxHistoryDateTime = {HistoryManager.MaxHistoryLocalDateTime}\n" +
                        "-------------------------------------\n";
                foreach (var path in listOfRecentFiles)
                {
                    FileInfo fileInfo = new FileInfo(path);
                    migrationLog += fileInfo.FullName + "\n";
                    // FileShare.ReadWrite lets the file be read while another handle has it open
                    // for writing.
                    using (FileStream fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader reader = new StreamReader(fs))
                        {
                            XmlDocument recentXml = new XmlDocument();
                            // A null resolver stops the loader from fetching external DTDs or
                            // entities referenced by the file.
                            recentXml.XmlResolver = null;
                            recentXml.Load(reader);
                            // Closing here frees the file before the awaited database work below;
                            // the using blocks closing again afterwards has no further effect.
                            reader.Close();
                            fs.Close();
                            // A file without a /recents root adds nothing, but its path is still
                            // written to the log.
                            XmlNode recentCollection = recentXml.SelectSingleNode("/recents");
                            if (recentCollection != null)
                            {
                                ParseResult result = await ParseRecentsAndAddToDb(recentCollection);
                                migrationLog += result.Log;
                                migrationLog += $"\n\nCount of merged recents: {result.Count}\n\n" +
                                    $"-------------------------------------\n\n";
                                countOfAllRecents += result.Count;
                            }
                        }
                    }
                }
                // The log file is written whenever at least one file was found, even if none of
                // its entries were migrated, and also when the folder holds no files at all.
                if (countOfAllRecents > 0 || listOfRecentFiles.Count > 0)
                {
                    Log<Runtime>.Infrastructure($"Successfully migrated {countOfAllRecents} recents from {listOfRecentFiles.Count} files. Created log file {migrationFile}");                    
                    File.WriteAllText(migrationFile, migrationLog + 
                        $"Migration done\nTimestamp: {DateTime.Now}\nCount of all merged recents: {countOfAllRecents}");
                }
                else if (listOfRecentFiles.Count == 0)
                {
                    Log<Runtime>.Infrastructure($"Recents folder is empty. No migration needed. Create log file");
                    File.WriteAllText(migrationFile, migrationLog +
                        $"No recents found - no migration needed.\nTimestamp: {DateTime.Now}");
                }
                else
                {
                    Log<Runtime>.Infrastructure($"Something went wrong. We migrated 0 recents and no log file created");
                }
                // The record is inserted on every path that reaches here, so later calls stop at
                // the first check once the Visits table exists.
                migration = new MigrationsRecord(SqliteWrapper.Instance.Visits.Table);
                await SqliteWrapper.Instance.Migrations.Insert(migration);
                // ParseRecentsAndAddToDb sets these ids for each entry, so they are reset once the
                // migration is finished.
                SqliteWrapper.Instance.ActiveConnectionId = -1L;
                SqliteWrapper.Instance.ActiveUserId = -1L;
            }
            return true;
        }

        /// <summary>
        /// Carries the count of entries passed to the history and the log text from one file back
        /// to MigrateRecents.
        /// </summary>
        private class ParseResult
        {
            public int Count { get; set; }
            public string Log { get; set; }

            public ParseResult(int count, string log)
            {
                this.Count = count;
                this.Log = log;
            }
        }

        /// <summary>
        /// For each child element it reads the attributes, writes them to the log, normalizes the
        /// user hash, node id and connection type, skips incomplete or hidden entries, makes sure
        /// connection and user rows exist and sets them as active, then adds the entry through
        /// HistoryManager.AddOrChangeHistory.
        /// </summary>
        private static async Task<ParseResult> ParseRecentsAndAddToDb(XmlNode recentCollection)
        {
            int countOfAddedUrls = 0;
            string migrationLog = "";
            foreach (XmlNode node in recentCollection.ChildNodes)
            {
                string recentId = node.GetAttribute("id");
                string serviceId = node.GetAttribute("connection");
                string serviceId2 = node.GetAttribute("serviceId");
                string value = node.GetAttribute("client");
                string nodeId = node.GetAttribute("nodeId");
                string title = node.GetAttribute("caption");
                string clientType = node.GetAttribute("clientType");
                string url = node.GetAttribute("url");
                string user = node.GetAttribute("user");
                string userId = node.GetAttribute("userId");
                string lastTimeStamp = node.GetAttribute("lastaccessed");
                string connType = node.GetAttribute("connectionType");
                string urlCount = node.GetAttribute("count");
                // The timestamp must be in the form yyyyMMdd_HHmmss (eight date digits, an
                // underscore, six time digits); any other form throws FormatException and ends the
                // whole migration.
                DateTime timeStamp = DateTime.ParseExact(lastTimeStamp, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                
                migrationLog += $"\n  id = {recentId}";
                migrationLog += $"\n  connection = {serviceId}";
                migrationLog += $"\n  serviceId = {serviceId2}";
                migrationLog += $"\n  client = {value}";
                migrationLog += $"\n  nodeId = {nodeId}";
                migrationLog += $"\n  caption = {title}";
                migrationLog += $"\n  userHash = {userId}";
                migrationLog += $"\n  connectionType = {connType}";
                migrationLog += $"\n  timestamp (UTC) = {timeStamp}";
                migrationLog += "\n  ....\n";

                // An entry with only a plain user name gets a hash made from its lowercased name,
                // so it can still pass the userId check below.
                if (user.IsSet() && !userId.IsSet())
                {
                    userId = user.ToLowerInvariant().Sha512();
                }
                // Entries of the web connection get a "QL:" prefix, so "abc" becomes "QL:abc" and
                // "QL:abc" stays unchanged.
                if (serviceId == SyntheticRuntime.WEB_CONNECTION.Name && !nodeId.StartsWith("QL:"))
                {
                    nodeId = "QL:" + nodeId;
                }
                // A missing connectionType becomes "NONE", so the entry is treated as not being a
                // web connection.
                if (!connType.IsSet())
                {
                    connType = "NONE";
                }
                
                // Entries that are not web connections need serviceId, client and userId; a web
                // entry may lack all three.
                if (connType != "WEB" && (!serviceId2.IsSet() || !value.IsSet() || !userId.IsSet()))
                {
                    migrationLog += "Skip recent => serviceId, client or userId is not set and this is not a web connection\n";
                    continue;
                }                

                // Looks up the connection row, inserts it when missing, and makes its id active
                // before this entry is added.
                if (serviceId2.IsSet() && value.IsSet())
                {
                    var connectionRecord = await SqliteWrapper.Instance.Connections.GetRecordForConnection(serviceId2, value);
                    if (connectionRecord == null)
                    {
                        connectionRecord = new ConnectionsRecord(serviceId2, serviceId, value, connType);
                        connectionRecord.Timestamp = timeStamp;
                        await SqliteWrapper.Instance.Connections.Insert(connectionRecord);
                        migrationLog += $"ServiceId {serviceId2} added to ConnectionsTable\n";
                    }
                    SqliteWrapper.Instance.ActiveConnectionId = connectionRecord.Id;                
                    connectionRecord = null;
                }

                // The same lookup-or-insert is done for the user row, keyed by the hash.
                if (userId.IsSet())
                {
                    var userRecord = await SqliteWrapper.Instance.Users.GetRecordForUserHash(userId);
                    if (userRecord == null)
                    {
                        userRecord = new UsersRecord();
                        userRecord.HashName = userId;
                        userRecord.Timestamp = timeStamp;
                        await SqliteWrapper.Instance.Users.Insert(userRecord);
                        migrationLog += $"UserHash {userId} added to UsersTable\n";
                    }
                    SqliteWrapper.Instance.ActiveUserId = userRecord.Id;
                    userRecord = null;
                }
                CanvasAppType appType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), clientType);
                string proofSample = HistoryManager.GetProofSampleFromUrl(url,appType,"");
                // Hidden entries are skipped, so every entry built below has Hidden set to false.
                bool hidden = HistoryManager.GetHiddenState(url, proofSample, appType, nodeId);
                if (hidden)
                {
                    migrationLog += $"Skip recent => This recent will be marked as hidden and therefore will not be shown in history/recents. We don't need to migrate\n";
                    continue;
                }

                // The proof sample and hidden state above were taken from the URL before its
                // dynamic parameters were removed.
                UrlTools.RemoveDynamicParams(ref url);

                // get SystemInfo
                string systemInfo = "";
                // SystemInfo becomes "SystemId,Client" only when the URL carries both values;
                // otherwise it stays empty.
                if (appType == CanvasAppType.CANVAS_ID_SAP_GUI)
                {
                    SapguiUrl sapguiUrl = new SapguiUrl(url);
                    if (sapguiUrl.SystemId.IsSet() && sapguiUrl.Client.IsSet())
                    {
                        systemInfo = sapguiUrl.SystemId + "," + sapguiUrl.Client;
                    }
                } 

                // The title falls back to the URL when the caption is empty, and Convert.ToInt32
                // returns 0 for a null count but throws for text that is not a number.
                HistoryEntry entry = new HistoryEntry
                        {
                            NodeId = nodeId,
                            Title = title.IsSet() ? title : url,
                            AppType = appType,
                            Url = url,
                            Hidden = hidden,
                            Unbound = (connType == "WEB"),
                            VisitCount = Convert.ToInt32(urlCount),
                            ProofSample = proofSample,
                            Postbody = "",
                            SystemInfo = systemInfo,
                            Param = "",
                            Timestamp = timeStamp,
                            Migrate = true
                        };

                await HistoryManager.AddOrChangeHistory(entry);

                // Counts every entry handed to AddOrChangeHistory, whether the history row was
                // added or changed.
                countOfAddedUrls++;
                migrationLog += $"Handled Url {url} and NodeId {nodeId}\n";
            }
            return new ParseResult(countOfAddedUrls, migrationLog);
        }
    }
}
