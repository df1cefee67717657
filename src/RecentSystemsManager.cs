using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.simulator;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.config.ServiceLandscape;
using System.Xml;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;


namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// Plain data holder for one recently used system; the service GUID is also its key in
    /// RecentSystemsManager.RecentSystems.
    /// </summary>
    public class RecentSystem : IRecentSystem
    {
        /// <summary>
        /// Service Guid
        /// </summary>
        public string ServiceGuid { get; set; }

        /// <summary>
        /// Service Name
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Last used for calculation of most recently used systems
        /// </summary>
        public DateTime LastAccessed { get; set; }
    }

    /// <summary>
    /// Orders recent systems newest first, so index 0 after sorting is the most recently accessed
    /// one.
    /// </summary>
    public class RecentSystemDateComparer : IComparer<IRecentSystem>
    {
        /// <summary>
        /// Compares the recentB to the recentA by its last accessed attribute
        /// </summary>
        /// <param name="recentA">The recent A.</param>
        /// <param name="recentB">The recent B.</param>
        /// <returns></returns>
        public int Compare(IRecentSystem recentA, IRecentSystem recentB)
        {
            // A null on either side counts as equal, so null entries keep no defined place in the
            // sorted order.
            if (recentA != null && recentB != null)
            {
                // Negating the result reverses the ascending DateTime order; for example 10:00
                // against 09:00 yields -1, which puts 10:00 first.
                return -1 * DateTime.Compare(recentA.LastAccessed, recentB.LastAccessed);
            }
            return 0;
        }
    }


    /// <summary>
    /// The RecentSystemsManager holds and manages RecentSystems
    /// </summary>
    public class RecentSystemsManager
    {
        #region the collection of recent systems
        /// <summary>
        /// Dictionary of Recent systems, uses service Guid as key and contains a RecentSystem which has all needed data
        /// </summary>
        internal Dictionary<string, IRecentSystem> RecentSystems = new Dictionary<string, IRecentSystem>();
        #endregion

        #region Generated the most recently used system list
        /// <summary>
        /// Registers the current system and returns the most recently used systems
        /// </summary>
        /// <param name="maxCount">the max number of recent systems will be returned</param>
        /// <returns></returns>
        public IList<IRecentSystem> GetRecentSystems(int maxCount)
        {                       
            // Loading must happen before the current system is merged, or the merge would run
            // against an empty dictionary and the save would keep only the current system.
            InitialLoad();
            IRecentSystem current = InternalGetCurrentSystem();
            if (current != null)
            {
                // ContainsSystem also refreshes LastAccessed on the stored entry as a side effect,
                // so an existing system moves to the top without being added twice.
                if (!ContainsSystem(RecentSystems, current))
                {
                    RecentSystems.Add(current.ServiceGuid, current);
                }
                // Saving runs on every call that has a current system, even if nothing changed, so
                // the disk timestamp is refreshed each time.
                SaveRecentSystems();
            }
            // Systems absent from Connections are dropped here, so the result can hold fewer than
            // maxCount entries even when more recents are stored.
            return InternalFilterRecentSystems(maxCount);
        }

        /// <summary>
        /// Performs an initial load of the recents systems and the user settings.
        /// </summary>
        internal bool IsInitialized = false;
        /// <summary>
        /// Timestamp of the file content last read or written; LoadRecentSystems skips files whose
        /// timestamp is not newer than this.
        /// </summary>
        private DateTime _lastTimeStamp;
        /// <summary>
        /// Runs at most once per instance; later calls do nothing, even if the landscape or the
        /// file has changed since.
        /// </summary>
        public void InitialLoad()
        {          
            if( !IsInitialized )
            {
                LoadRecentSystems();
                LoadConnectionNamesFromLandscape();
                IsInitialized = true;
            }
        }

       

        #region Internal Stuff for Tests
        /// <summary>
        /// Checks, whether the given system is already in RecentSystemList, if yes, it overrides the lastAccessTime by the newer one
        /// </summary>
        /// <param name="recentSystems">the recentSystem dictionary</param>
        /// <param name="theSystem">the system for which we check, whether some equivalents are already in List</param>
        /// <returns>true if there is already a equivalent system inside collection</returns>
        static internal bool ContainsSystem(Dictionary<string, IRecentSystem> recentSystems, IRecentSystem theSystem)
        {
            // Unlike AddSystem, this overwrites the stored time unconditionally, so an older time
            // passed in would move the entry back.
            if (recentSystems.ContainsKey(theSystem.ServiceGuid))
            {
                // if it already contains then use the more recent time stamp
                IRecentSystem containedSystem = recentSystems[theSystem.ServiceGuid];
                containedSystem.LastAccessed = theSystem.LastAccessed;
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Return a filtered and sorted recentSystem list
        /// </summary>
        /// <param name="maxCount">Max count of recents to return</param>
        /// <returns></returns>
        internal IList<IRecentSystem> InternalFilterRecentSystems(int maxCount)
        {
            List<IRecentSystem> filteredSystems = new List<IRecentSystem>();
            // Sorting happens before the filter, so the first maxCount valid systems are also the
            // most recent ones.
            IEnumerable<IRecentSystem> sortedSystems = SortedRecentSystemList;
            if (sortedSystems != null)
            {
                // The count is checked before each system is added, so maxCount 0 or less gives
                // none.
                int count = Math.Min(maxCount, sortedSystems.Count());
                foreach (IRecentSystem theSystem in sortedSystems)
                {
                    // limit the list of recent systems to the max count passed as parameter for this method
                    if (filteredSystems.Count >= count)
                        break;

                    if( Connections.ContainsKey(theSystem.ServiceGuid)) {
                            // The display name always comes from the landscape, replacing any name
                            // stored on disk.
                            theSystem.ServiceName = Connections[theSystem.ServiceGuid];

                        // only contained systems are valid systems that are currently logged in
                        filteredSystems.Add(theSystem);
                    }
                }
            }
            return filteredSystems;
        }

        /// <summary>
        /// Gets the current system, depending on the connection type (HTTP, SapGUI ...)
        /// </summary>
        /// <returns></returns>
        public virtual IRecentSystem InternalGetCurrentSystem()
        {
            
            // Without an active primary connection there is no current system, and
            // GetRecentSystems then skips registering and saving.
            Connection currentConnection = FederatedRuntime.INSTANCE.ActivePrimaryConnection;
            if (currentConnection != null)
            {
                RecentSystem recentSystem = new RecentSystem();
                recentSystem.ServiceGuid = currentConnection.LandscapeService.GUID;
                recentSystem.ServiceName = currentConnection.Name;
                recentSystem.LastAccessed = DateTime.Now;
                return recentSystem;
            }
            return null;
        }

        #endregion

        #region Load and Save Recents in a file
        /// <summary>
        /// Gets the filename.
        /// </summary>
        /// <value>The filename.</value>
        internal string Filename
        {
            get
            {
                // The file lives in the roaming application data folder, so it is shared by every
                // instance running under the same user.
                string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP\\NWBC");
                string fileName = Path.Combine(dataPath, "SAPBCRecentSystems.xml");
                return fileName;
            }
        }

        /// <summary>
        /// Adds the system.
        /// </summary>
        /// <param name="newSystem">The new system.</param>
        internal void AddSystem(IRecentSystem newSystem)
        {
            // if already contained, then we take the more receny access time - newer access time => more used
            if (RecentSystems.ContainsKey(newSystem.ServiceGuid))
            {
                IRecentSystem system =  RecentSystems[newSystem.ServiceGuid];
                // Keeps the newer of the two times, so merging several old files in any order ends
                // with the latest access per GUID.
                if (newSystem.LastAccessed > system.LastAccessed)
                {
                    system.LastAccessed = newSystem.LastAccessed;
                }
            }
            else
            {
                RecentSystems.Add(newSystem.ServiceGuid, newSystem);
            }
        }

        /// <summary>
        /// Gets the sorted recent system list.
        /// </summary>
        /// <value>The sorted recent system list.</value>
        internal IEnumerable<IRecentSystem> SortedRecentSystemList
        {
            get
            {
                // Sorts a copy, so callers never reorder the dictionary values and later changes
                // to the dictionary do not reach a list already returned.
                List<IRecentSystem> sortedList = new List<IRecentSystem>(RecentSystems.Values);
                sortedList.Sort(new RecentSystemDateComparer());
                return sortedList;
            }
        }

        /// <summary>
        /// Loads all recent files.
        /// </summary>
        private void LoadAllRecentFiles()
        {
            // Migration path: builds the dictionary only from ".recents" files in
            // RecentsManager.RecentsFolderPath, taking the latest entry of each file.
            using (new Footprint())
            {
                // Clearing first means anything held in memory is replaced by the migrated
                // content.
                RecentSystems.Clear();
                string folderPath = RecentsManager.RecentsFolderPath;
                if (!Directory.Exists(folderPath))
                {
                    return;
                }
                string[] fileEntries = Directory.GetFiles(folderPath);
                foreach (string fileName in fileEntries)
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                
                    // The extension check is case sensitive, so ".RECENTS" files are skipped.
                    if (fileInfo.Exists && fileInfo.Extension == ".recents")
                    {
                        using (FileStream fs = new FileStream(fileName, FileMode.Open))
                        {
                            using (StreamReader sr = new StreamReader(fs))
                            {
                                XmlDocument containerXml = new XmlDocument();
                                // A malformed file is skipped, so the remaining files are still
                                // migrated.
                                try
                                {
                                    containerXml.Load(sr);
                                }
                                catch (XmlException e)
                                {
                                    Log.LogException(e, "Skipped the malformed recents file " + fileName);
                                    continue;
                                }
                                sr.Close();
                                IRecentSystem recentSystem = ParseDocumentForLastAccessedSystem(containerXml);
                                if (RecentSystems != null && recentSystem != null)
                                {
                                    AddSystem(recentSystem);
                                }
                            }
                        }
                    }
                }
                
            }
        }

        /// <summary>
        /// Parses the document.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <returns></returns>
        internal static IRecentSystem ParseDocumentForLastAccessedSystem(XmlDocument xml)
        {
            // Any failure, including an unparsable date on a single entry, discards the whole file
            // and returns null.
            try
            {

                XmlNode nodeRecentSystems = xml.SelectSingleNode("/recents");
                if (nodeRecentSystems == null)
                {
                    return null;
                }
                var list = new List<IRecentSystem>();

                foreach (XmlNode nodeSystem in nodeRecentSystems.ChildNodes)
                {
                    // GetAttribute on XmlNode is not part of System.Xml; it comes from an
                    // extension in the imported namespaces, so its behavior for missing attributes
                    // is defined there.
                    string guid = nodeSystem.GetAttribute("serviceId");
                    string name = nodeSystem.GetAttribute("connection");
                    string lastAccessed = nodeSystem.GetAttribute("lastaccessed");
                    // if there is no ServiceGuid then take the connectionname as the ServiceGuid for legacy reasons
                    if( string.IsNullOrEmpty(guid))
                    {
                        // Older files have no serviceId; the connection name is matched
                        // case-insensitively against the landscape, and when several services
                        // share the name the last one wins.
                        ILandscapeItem matchingService = null;
                        

                        try
                        {
                            IEnumerable<ILandscapeItem> services = GetAllServices;
                            foreach (var service in services)
                            {

                                // When name is null, the ToLowerInvariant call on it throws; the
                                // inner catch only logs that, and a new GUID is generated instead.
                                if( service.Name != null && service.Name.ToLowerInvariant().Equals(name.ToLowerInvariant()))
                                {
                                    matchingService = service;
                                }

                            }
                        }
                        catch( Exception e )
                        {
                            Log.LogException(e, "");
                        }
                            
                        if (matchingService != null)
                        {
                            guid = matchingService.GUID;
                        } else
                        {
                            // With no match, a random GUID is used; such an entry is never in
                            // Connections, so InternalFilterRecentSystems never returns it.
                            guid = Guid.NewGuid().ToString();
                        }
                    }
                    RecentSystem recentSystem = new RecentSystem()
                    {
                        ServiceGuid = guid,
                        ServiceName = name,
                        LastAccessed = DateTime.ParseExact(lastAccessed, "yyyyMMdd_HHmmss", null),

                    };



                    list.Add(recentSystem);
                }

                // sort the recent systems => most recent ones are returned as the first
                if (list.Count > 0)
                {
                    // Only the newest entry of each old file is kept; the older entries in the
                    // same file are discarded.
                    list.Sort(new RecentSystemDateComparer());
                    return list[0];
                }

            }
            catch (Exception e)
            {
                Log.LogException(e, "Failed to depersist recents");
            }

            return null;
        }


        /// <summary>
        /// Connections can have different names, that are stored in this map
        /// </summary>
        internal Dictionary<string, string> Connections = new Dictionary<string, string>();

        /// <summary>
        /// Maps each service GUID to its display name. When a GUID appears twice, the first one
        /// wins: NWBC services, then SAP GUI services, then Fiori services.
        /// </summary>
        private void LoadConnectionNamesFromLandscape()
        {
            using (new Footprint())
            {
                IEnumerable<ILandscapeItem> allServices = GetAllServices;
                foreach (var service in allServices)
                {
                    string key = service.GUID;
                    if (!key.IsSet())
                    {
                        Log.Error("Service has no GUID");
                        continue;
                    }

                    string value = service.Name;

                    // The key null check is already covered by IsSet above; ContainsKey is what
                    // prevents a duplicate-key exception on Add.
                    if (key != null && !Connections.ContainsKey(key))
                    {
                        Connections.Add(key, value);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new list on every access, so callers can enumerate it without affecting the
        /// landscape.
        /// </summary>
        private static IEnumerable<ILandscapeItem> GetAllServices
        {
            get
            {
                List<ILandscapeItem> items = new List<ILandscapeItem>();
                var nwbcServices =
                    Landscape.Instance.GetServices<LandscapeServiceNwbc>();
                var sapGuiServices =
                    Landscape.Instance.GetServices<LandscapeServiceSapGui>();
                var fioriServices =
                    Landscape.Instance.GetServices<LandscapeServiceFiori>();
                items.AddRange(nwbcServices);
                items.AddRange(sapGuiServices);
                items.AddRange(fioriServices);
                return items;
            }
        }

        /// <summary>
        ///  Loads the recent systems from file.
        /// </summary>
        public virtual void LoadRecentSystems(bool clear = true)
        {
            // When clear is false, this merges disk content into memory instead of replacing it;
            // SaveRecentSystems uses that mode.
            using( new Footprint() )
            {
                string fileName = Filename;
                try
                {
                    // if no file exists yet, convert recent files to new recentsystems file
                    if (!File.Exists(fileName))
                    {
                        // Migration only happens on a full load; a merge before saving must not
                        // wipe memory by clearing it in LoadAllRecentFiles.
                        if (clear)
                        {
                            Log.Verbose("If RecentSystem file does not exist, convert old recent files to new recentsystem file");
                            LoadAllRecentFiles();
                            SaveRecentSystems();
                        }
                        return;
                    }

                    Log<Ambits.Runtime>.Verbose( "Load recent systems from file: " + fileName );
                    // FileShare.ReadWrite lets this read succeed while another instance holds the
                    // file open for writing.
                    using( FileStream readStream = new FileStream( fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
                    {
                        using( StreamReader reader = new StreamReader( readStream ) )
                        {
                            XmlDocument containerXml = new XmlDocument();
                            containerXml.Load( reader );
                            reader.Close();

                            XmlNode nodeRecentSystems = containerXml.SelectSingleNode( "/recentsystems" );
                            if( nodeRecentSystems == null )
                                return;

                            if( clear )
                            {
                                // Clearing happens before the timestamp check, so a full load of a
                                // file that is not newer leaves the dictionary empty.
                                RecentSystems.Clear();
                            }

                            // ignore old files
                            if( nodeRecentSystems.Attributes != null )
                            {
                                // A root without a "timestamp" attribute makes the indexer return
                                // null; the .Value access then throws, and the outer catch only
                                // logs it.
                                string timestampValueString = nodeRecentSystems.Attributes[ "timestamp" ].Value;
                                DateTime diskTimeStamp = DateTime.ParseExact( timestampValueString, "yyyyMMdd_HHmmss", null );
                                // Compare returns a sign, not seconds. A result of 0 or more means
                                // the disk copy is not newer than what was last read or written,
                                // so its entries are skipped.
                                int differenceInSeconds = DateTime.Compare( _lastTimeStamp, diskTimeStamp );
                                // Updated even when the file is skipped, so the same file content
                                // is never merged twice.
                                _lastTimeStamp = diskTimeStamp;
                                if (differenceInSeconds >= 0)
                                    return;
                            }
                            // The lock covers only this merge; other reads and writes of
                            // RecentSystems do not take it.
                            lock (RecentSystems)
                            {
                                foreach (XmlNode nodeSystem in nodeRecentSystems.ChildNodes)
                                {

                                    string guid = nodeSystem.GetAttribute("serviceId"); ;
                                    string name = nodeSystem.GetAttribute("serviceName");
                                    string lastAccessed = nodeSystem.GetAttribute("lastaccessed");
                                

                                    RecentSystem recentSystem = new RecentSystem()
                                    {
                                        ServiceGuid = guid,
                                        ServiceName = name,
                                        LastAccessed = DateTime.ParseExact(lastAccessed, "yyyyMMdd_HHmmss", null),

                                    };
                                    // Entries already in memory win over the disk copy, even if
                                    // the disk copy has a later access time.
                                    if (!RecentSystems.ContainsKey(guid))
                                    {
                                        RecentSystems.Add(guid, recentSystem);
                                    }
                                }
                            }
                            Log<Ambits.Runtime>.Verbose("Count of loaded recents: " + RecentSystems.Count);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Failed to load recentsystems");
                }
            }
        }

        /// <summary>
        /// Saves the recent systems.
        /// </summary>
        public virtual void SaveRecentSystems()
        {
            using (new Footprint())
            {

                // now check if file is here, if yes, sync memory data with disk contents, syncronize. otherwise take memory contents and write them
                LoadRecentSystems(false);

                string fileName = Filename;
                try
                {
                    XmlDocument containerXml = new XmlDocument();

                    XmlElement nodeRecentSystems = containerXml.CreateElement( "recentsystems" );
                    containerXml.AppendChild( nodeRecentSystems );
                    nodeRecentSystems.SetAttribute("version", "1.0");
                    // The timestamp is set before writing, so this instance's next load skips its
                    // own file.
                    _lastTimeStamp = DateTime.Now;
                    // The format has one-second resolution; another write within the same second
                    // carries an equal timestamp and is not picked up by the next load.
                    nodeRecentSystems.SetAttribute( "timestamp", _lastTimeStamp.ToString("yyyyMMdd_HHmmss"));
                    IEnumerable<IRecentSystem> recents = SortedRecentSystemList;

                    foreach (IRecentSystem recent in recents)
                    {
                        XmlElement nodeRecentSystem = containerXml.CreateElement("system");
                        nodeRecentSystems.AppendChild(nodeRecentSystem);
                        nodeRecentSystem.SetAttribute("serviceId", recent.ServiceGuid);
                        nodeRecentSystem.SetAttribute("serviceName", recent.ServiceName);
                        nodeRecentSystem.SetAttribute("lastaccessed", recent.LastAccessed.ToString("yyyyMMdd_HHmmss"));

                    }

                    // The writer is set to null after a successful close, so the finally block
                    // closes it only on the failure path.
                    StreamWriter writer = null;
                    try
                    {
                        // save the recent systems file
                        writer = new StreamWriter(new FileStream(fileName, FileMode.Create));
                        containerXml.Save(writer);
                        writer.Flush();
                        writer.Close();
                        writer = null;
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, "Failed to save settings.");
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Flush();
                            writer.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Failed to persist recentsystems");
                }
            }
        }


        #endregion
        #endregion
    }
}
