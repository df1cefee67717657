/*
 * Builds the list of recently used systems shown to the user. On first use it loads stored
 * connection records from SQLite into RecentSystems, keyed by service GUID, and maps landscape
 * service GUIDs to their names in Connections; the loaded flag keeps both loads to one per
 * instance. Each request then merges in the active connection with the current time, sorts newest
 * first, and returns only entries whose GUID is in the landscape, renamed to the landscape name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.sqlite.DataRecords;
using Connection = com.sap.nw.nwbc.model.runtime.Connection;
using RuntimeServices = com.sap.nw.nwbc.model.runtime.RuntimeServices;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.config.ServiceLandscape;

namespace com.sap.nw.nwbc.runtime.implementation.history
{
    public class RecentSystemsManager
    {
        /// <summary>
        /// Set only after both loads finish, so a load that throws leaves it false and the next
        /// call tries again.
        /// </summary>
        internal bool IsInitialized = false;
        internal Dictionary<string, IRecentSystem> RecentSystems = new Dictionary<string, IRecentSystem>();
        /// <summary>
        /// Maps service GUID to landscape service name; entries are only ever added, so a later
        /// rename of a GUID already present is not picked up.
        /// </summary>
        internal Dictionary<string, string> Connections = new Dictionary<string, string>();
        
        public async Task InitialLoad()
        {
            if (!IsInitialized)
            {
                await GetRecentSystemsFromTable();
                LoadConnectionNamesFromLandscape();
                IsInitialized = true;
            }
        }

        public IList<IRecentSystem> GetRecentSystems(int maxCount)
        {
            {
                // The load is waited for, off the caller's synchronization context, so the
                // dictionaries are filled before filtering runs below.
                Task.Run(() => InitialLoad()).Wait();
            }

            var currentSystem = InternalGetCurrentSystem();

            // The active connection is stamped with the current time, so it sorts first; if its
            // GUID is already stored, ContainsSystem moves that entry's time forward instead of
            // adding a duplicate.
            if (currentSystem != null && !ContainsSystem(RecentSystems, currentSystem))
            {
                RecentSystems.Add(currentSystem.ServiceGuid, currentSystem);
            }

            return InternalFilterRecentSystems(maxCount);
        }

        /// <summary>
        /// Returns whether the GUID is present and, as a side effect, copies the given last-access
        /// time onto the stored entry when it is.
        /// </summary>
        internal static bool ContainsSystem(Dictionary<string, IRecentSystem> recentSystems, IRecentSystem theSystem)
        {
            if (recentSystems.ContainsKey(theSystem.ServiceGuid))
            {
                var recentSystem = recentSystems[theSystem.ServiceGuid];
                recentSystem.LastAccessed = theSystem.LastAccessed;
                return true;
            }

            return false;
        }

        internal IList<IRecentSystem> InternalFilterRecentSystems(int maxCount)
        {
            var resultList = new List<IRecentSystem>();
            var sortedList = SortedRecentSystemList;

            if (sortedList != null)
            {
                // The limit counts candidates, not matches, so the result can fall short of
                // maxCount: with maxCount 5 and three stored systems, one unknown to the
                // landscape, count is 3 and only two are returned.
                var count = Math.Min(maxCount, sortedList.Count());

                foreach (var recentSystem in sortedList)
                {
                    // The count is checked before each entry is added, so maxCount zero or
                    // negative gives none.
                    if (resultList.Count >= count)
                    {
                        break;
                    }

                    if (Connections.ContainsKey(recentSystem.ServiceGuid))
                    {
                        // The stored name is replaced by the landscape name, which also changes
                        // the shared entry held in RecentSystems.
                        recentSystem.ServiceName = Connections[recentSystem.ServiceGuid];

                        resultList.Add(recentSystem);
                    }
                }
            }

            return resultList;
        }

        internal IEnumerable<IRecentSystem> SortedRecentSystemList
        {
            get
            {
                // Sorts a fresh copy, so RecentSystems itself is left untouched.
                var sortedList = new List<IRecentSystem>(RecentSystems.Values);
                sortedList.Sort(new RecentSystemDateComparer());
                return sortedList;
            }
        }


        public virtual IRecentSystem InternalGetCurrentSystem()
        {
            // Returns null when no connection is active; the name taken here is later replaced by
            // the landscape name during filtering.
            Connection connection = RuntimeServices.Connections.ActiveConnection;
            if (connection != null)
            {
                var recentSystem = new RecentSystem
                {
                    ServiceGuid = connection.LandscapeService.GUID,
                    ServiceName = connection.Name,
                    LastAccessed = DateTime.Now
                };

                return recentSystem;
            }

            return null;
        }


        public virtual void LoadConnectionNamesFromLandscape()
        {
            using (new Footprint())
            {
                var services = GetAllServices;
                foreach (var service in services)
                {
                    var guid = service.GUID;
                    // A service without a GUID is logged and skipped; for a GUID listed more than
                    // once the first name is kept, and since GetAllServices lists
                    // LandscapeServiceNwbc entries before the other two types, their names win.
                    if (!guid.IsSet())
                    {
                        Log.Error("Service has no GUID");
                    }
                    else
                    {
                        var name = service.Name;
                        if ((guid != null) && (!Connections.ContainsKey(guid)))
                        {
                            Connections.Add(guid, name);
                        }
                    }
                }
            }
        }

        private static IEnumerable<ILandscapeService> GetAllServices
        {
            get
            {
                // Concatenates the three service types in a fixed order, which decides which name
                // wins for a shared GUID.
                List<ILandscapeService> allServices = new List<ILandscapeService>();

                var nwbcServices = Landscape.Instance.GetServices<LandscapeServiceNwbc>();
                var sapguiServices = Landscape.Instance.GetServices<LandscapeServiceSapGui>();
                var fioriServices = Landscape.Instance.GetServices<LandscapeServiceFiori>();

                allServices.AddRange(nwbcServices);
                allServices.AddRange(sapguiServices);
                allServices.AddRange(fioriServices);

                return allServices;
            }
        }

        public async Task GetRecentSystemsFromTable()
        {
            using (new Footprint())
            {
                // Clearing first makes each call rebuild the entries from storage, dropping
                // in-memory additions such as the merged active connection.
                RecentSystems.Clear();

                IList<ConnectionsRecord> records = await SqliteWrapper.Instance.Connections.GetAllConnections();

                foreach (var record in records)
                {
                    RecentSystem recentSystem = new RecentSystem()
                    {
                        ServiceGuid = record.ServiceId,
                        ServiceName = record.Name,
                        LastAccessed = record.Timestamp,
                    };
                    // If two records share a service ID, the first one returned is kept and the
                    // later one is ignored.
                    if (!RecentSystems.ContainsKey(record.ServiceId))
                    {
                        RecentSystems.Add(record.ServiceId, recentSystem);
                    }
                }

                Log<Ambits.Runtime>.Verbose("Count of recent systems: " + RecentSystems.Count.ToString());
            }
        }
    }
}
