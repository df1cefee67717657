using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// The connection responsible for one session. The state is from the Iview logon connection
    /// </summary>
    public class PrimaryConnection : Connection, IPrimaryConnection, IDisposable
    {
        /// <summary>
        /// The logon connection this session was built from; every secondary connection is compared
        /// against it and indexed separately from it.
        /// </summary>
        private readonly Connection _activeConnection;

        /// <summary>
        /// Holds every secondary connection in creation order, including ones not yet in either
        /// index. Dispose walks this list to shut them down.
        /// </summary>
        private readonly List<Connection> _secondaryConnections;

        /// <summary>
        /// Dictionary to access secondary connections by system ID + client. This is used to
        /// determine the system information of a launched transaction. The key is
        /// <code>systemID + '_' + client</code>.
        /// </summary>
        private Dictionary<string, Connection> _secConnectionsBySIDAndClient =
            new Dictionary<string, Connection>();

        /// <summary>
        /// Dictionary to access secondary connections by hash-key out of (url, user, locale, client, type).
        /// The key concatenates the values with separation ([url][user][locale][client][type]).
        /// </summary>
        private Dictionary<string, Connection> _secConnectionsByHash =
            new Dictionary<string, Connection>();

        /// <summary>
        ///     Constructor
        /// </summary>
        public PrimaryConnection(Connection activeConnection)
            : base(activeConnection.Runtime, activeConnection.LandscapeService, activeConnection.Status.State)
        {
            _activeConnection = activeConnection;
            _secondaryConnections = new List<Connection>();
        }

        /// <summary>
        /// Shuts down and unregisters the secondary connections that belong to this primary's
        /// landscape service. The base connection itself is left as it is.
        /// </summary>
        public void Dispose()
        {
            ClearSecondaryConnections();
        }

        /// <summary>
        ///     The active connection this primary connection is based on
        /// </summary>
        public Connection Base => _activeConnection;

        /// <summary>
        ///     The secondary connections of this
        /// </summary>
        public List<Connection> SecondaryConnections => _secondaryConnections;

        /// <summary>
        ///     Create a new secondary connection which is added to the current collection of secondary connection
        /// </summary>
        public Connection CreateSecondaryConnection(string url,
            string user,
            string language,
            string abapClient,
            ConnectionType type,
            string systemId = null,
            CanvasAppType startingAppType = CanvasAppType.Normal,
            Task finishBeforeTryToGetSystemInfo = null)
        {
            using (new Footprint($"PrimaryConnection.CreateSecondaryConnection(url={url}, user={user}, language={language}, abapClient={abapClient})"))
            {
                // Locking the hash index makes the lookup and the insert one step, so two
                // concurrent calls with the same parameters get the same connection.
                lock (_secConnectionsByHash)
                {
                    // check if session already exists
                    string hash = $"[{url}][{user}][{language}][{abapClient}][{type.ToString()}]";
                    if (_secConnectionsByHash.ContainsKey(hash))
                    {
                        Log<Ambits.Runtime>.Verbose($"SecondaryConnection with hash '{hash}' was already created. Return existing SecondaryConnection!");
                        return _secConnectionsByHash[hash];
                    }

                    var nwbcRuntime = NwbcRuntime.Instance;
                    // An ill-formed url throws here before anything is added, so the list and
                    // indexes stay unchanged.
                    var uri = new Uri(url);
                    var tempLandscapeService = nwbcRuntime.CreateTempLandscapeService(uri, user, language, abapClient, type, systemId);

                    var connection = new AbapSecondaryConnection(nwbcRuntime, tempLandscapeService, finishBeforeTryToGetSystemInfo);

                    connection.StartingAppType = startingAppType;

                    // add new connection as secondary connection
                    _secondaryConnections.Add(connection);
                    // The connection is in the list and the hash index before it is placed in the
                    // system index. Without a systemId it stays out of that index until
                    // CheckSecondaryConnection finds its system info.
                    _secConnectionsByHash[hash] = connection;
                    Log<Ambits.Runtime>.Verbose($"AbapSecondaryConnection - {connection} - and temporary LandscapeService successfully created and added to Runtime");

                    // check if SystemId is already known - if yes add this Connection to index-map
                    if (systemId.IsSet())
                    {
                        AddSecondaryConnection(connection, systemId, abapClient);
                    }

                    return connection;
                }
            }
        }

        /// <summary>
        ///     add SecondaryConnection (moved out of 'UpdateSecondaryConnection' so this can be called from outside)
        /// </summary>
        public void AddSecondaryConnection(Connection connection, string systemId, string abapClient)
        {
            using (new Footprint($"PrimaryConnection.AddSecondaryConnection(SystemID={systemId}, Client={abapClient})"))
            {
                // Only ISecondaryConnection instances are indexed. Anything else is logged and
                // ignored rather than thrown.
                if ((connection == null) || !(connection is ISecondaryConnection))
                {
                    Log<Ambits.Runtime>.Verbose("Could not add SecondaryConnection: connection is null or it is not a SecondaryConnection!");
                    return;
                }

                // This lock is taken again by CheckSecondaryConnection while it already holds it.
                // That works because Monitor locks are reentrant on the same thread.
                lock (_secConnectionsBySIDAndClient)
                {
                    // add systemId + client to dictionary
                    if (systemId.IsSet())
                    {
                        // Key is lowercase to be case-insensitive
                        string key = systemId.ToLower() + "_" + abapClient;

                        // The first connection registered for a system and client wins. Later ones
                        // stay in the list but cannot be found by FindSecondaryConnection.
                        if (!(_secConnectionsBySIDAndClient.ContainsKey(key)))
                        {
                            _secConnectionsBySIDAndClient.Add(key, connection);
                        }
                        else
                        {
                            Log<Ambits.Runtime>.Warn("Tried to add a SecondaryConnection for SystemID and Client which already exists - Check code for correct sub connection creation");
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     update SecondaryConnection to new SystemId
        /// </summary>
        public void CheckSecondaryConnection(Connection connection)
        {
            using (new Footprint("PrimaryConnection.UpdateSecondaryConnection()"))
            {
                // Removal is deferred until the index lock is released, because
                // RemoveSecondaryConnection takes both index locks.
                bool removeSecondaryConnectionAfterLock = false;

                if ((connection == null) || !(connection is ISecondaryConnection))
                {
                    Log<Ambits.Runtime>.Verbose("Could not update SecondaryConnection: connection is null or it is not a SecondaryConnection!");
                    return;
                }

                ISecondaryConnection secConnection = connection as ISecondaryConnection;

                lock (_secConnectionsBySIDAndClient)
                {
                    Log<Ambits.Runtime>.Verbose($"Count of secondary connections: {_secConnectionsBySIDAndClient.Count}");
                    Log<Ambits.Runtime>.Verbose("Try to update secondary connection with Name = " + connection.Name + " and URL " + connection.Url);
                    // look for connections with no system info
                    if (!(_secConnectionsBySIDAndClient.ContainsValue(connection)) && connection.Backend.IsSystemInfoLoaded)
                    {
                        string systemId = connection.SystemId;
                        string client = connection.Client;

                        // Key is lowercase to be case-insensitive
                        string key = systemId.ToLower() + "_" + connection.Client;
                        //check the system-type of the connection
                        string systemType = connection.Backend.GetSysParamValue(SystemInfoParamT.SystemType);

                        //if there is a logon connection, make sure that the new connection is not the same like the
                        //logon connection -> can happen if we launch the tx StartTA.do with a URL-param 
                        //and the system-param SYS_UseBasisConnection and the connection to the url is already established
                        //-> do not add the connection, because it would be the sam connection
                        if (_activeConnection != null && _activeConnection is NwbcConnection)
                        {
                            // A connection to the logon system with the same type, system ID and
                            // client duplicates the primary. It is dropped instead of being
                            // indexed.
                            string logonSystemType = _activeConnection.Backend.
                                                     GetSysParamValue(SystemInfoParamT.SystemType);
                            //check sysType, systemID, client
                            if (string.Equals(logonSystemType, systemType, StringComparison.OrdinalIgnoreCase) &&
                                systemId.ToLowerInvariant().Equals(_activeConnection.SystemId.ToLowerInvariant()) &&
                                client.ToLowerInvariant().Equals(_activeConnection.Client.ToLowerInvariant()))
                            {
                                removeSecondaryConnectionAfterLock = true;
                                Log<Ambits.Runtime>.Warn(
                                         "Tried to add a secondaryConnection to a primary NwbcConnection with the same SystemID, Client, Host which is the same like LogonConnection");
                            }
                        }

                        // add systemId + client to dictionary
                        if (systemId.IsSet())
                        {
                            // The ContainsKey check keeps AddSecondaryConnection's duplicate
                            // warning quiet when another connection already owns the key.
                            if (!(_secConnectionsBySIDAndClient.ContainsKey(key)) &&
                                !removeSecondaryConnectionAfterLock)
                            {
                                AddSecondaryConnection(connection, systemId, connection.Client);
                            }
                        }
                        else
                        {
                           Log<Ambits.Runtime>.Warn("Tried to add a secondaryconnection to dictionary but SystemID is empty");
                        }
                    }
                }

                if (removeSecondaryConnectionAfterLock)
                {
                    RemoveSecondaryConnection(connection);
                    Log<Ambits.Runtime>.Warn("Removed secondaryConnection with the same SystemID, Client, Host which is the same like LogonConnection");
                }
            }
        }

        /// <summary>
        ///     Remove a secondary connection from this
        /// </summary>
        public void RemoveSecondaryConnection(Connection connection)
        {
            using (new Footprint("PrimaryConnection.RemoveSecondaryConnection()"))
            {
                if ((connection == null) || !(connection is ISecondaryConnection))
                {
                    Log<Ambits.Runtime>.Verbose("Could not remove SecondaryConnection: connection is null or it is not a SecondaryConnection!");
                    return;
                }

                // The list is changed under the hash index lock, as CreateSecondaryConnection adds
                // to it.
                lock (_secConnectionsByHash)
                {
                    _secondaryConnections.Remove(connection);
                }

                lock (_secConnectionsBySIDAndClient)
                {
                    // remove entry in reverse dictionary
                    if (_secConnectionsBySIDAndClient.ContainsValue(connection))
                    {
                        // Key is lowercase to be case-insensitive
                        string key = connection.SystemId?.ToLower() + "_" + connection.Client;

                        if (_secConnectionsBySIDAndClient.ContainsKey(key))
                        {
                            _secConnectionsBySIDAndClient.Remove(key);
                        }
                        else
                        {
                            // Reached when SystemId or Client changed after indexing, so the
                            // stored key no longer matches.
                            Log.Warn("Could not remove SecondaryConnection: key='" + key + "' not found!");
                        }
                    }
                }

                lock (_secConnectionsByHash)
                {
                    // Every hash entry that points at this connection is removed, because the same
                    // instance may sit under more than one key.
                    var entriesWithConnectionValue = _secConnectionsByHash.Where(pair => pair.Value == connection).ToList();
                    foreach (var keyValuePair in entriesWithConnectionValue)
                    {
                        _secConnectionsByHash.Remove(keyValuePair.Key);
                    }
                }
            }
        }

        /// <summary>
        /// The list is walked backwards because RemoveSecondaryConnection removes items from it
        /// during the loop.
        /// </summary>
        public void ClearSecondaryConnections()
        {
            try
            {
                //Shutdown each active connection 
                for (int i = _secondaryConnections.Count - 1; i > -1; i--)
                {
                    var connection = _secondaryConnections[i];
                    // Only connections whose parent landscape service is this primary's are shut
                    // down. Any others stay in the list.
                    if (connection is ISecondaryConnection sc && sc.ParentLandscapeServiceGuid.Equals(LandscapeService.GUID))
                    {
                        if (connection.Status.State != ConnectionState.Closed)
                        {
                            // A failed shutdown does not keep the others open and registered.
                            try
                            {
                                connection.Shutdown();
                            }
                            catch (Exception e)
                            {
                                Log.Warn("Not possible to shut down the secondary connection " + connection.Name, e.ToString());
                            }
                        }

                        RemoveSecondaryConnection(connection);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("Not possible to clear secondary connections from " + Name, e.ToString());
            }
        }

        /// <summary>
        ///     Find the SecondaryConnection by the given SystemID and Client
        /// </summary>
        public Connection FindSecondaryConnection(string systemId, string abapClient)
        {
            using (new Footprint($"PrimaryConnection.FindSecondaryConnection(SystemID={systemId}, Client={abapClient})"))
            {
                // query with lower case to be case-insensitive
                if ((systemId != null) && (abapClient != null))
                {
                    // Only the system ID is lower-cased, so the client must match exactly as
                    // stored. For example ("ABC","100") becomes key "abc_100".
                    string key = systemId.ToLower() + "_" + abapClient;
                    // The read takes the lock of the writes to the same dictionary.
                    Connection foundConnection;
                    bool found;
                    lock (_secConnectionsBySIDAndClient)
                    {
                        found = _secConnectionsBySIDAndClient.TryGetValue(key, out foundConnection);
                    }
                    if (found)
                    {
                        Log<Ambits.Runtime>.Verbose("FindSecondaryConnection: found SecondaryConnection for SystemID=" + systemId + " and Client=" + abapClient + "!");
                        return foundConnection;
                    }
                }
                else
                {
                    Log<Ambits.Runtime>.Verbose(
                        "FindSecondaryConnection: couldn't search for SecondaryConnection systemID or Client is not set!");
                    return null;
                }

                Log<Ambits.Runtime>.Verbose("FindSecondaryConnection: couldn't find SecondaryConnection for SystemID=" + systemId + " and Client=" + abapClient + "!");
                return null;
            }
        }

        public Connection FindSecondaryConnectionByUrl(string url)
        {
            using (new Footprint("PrimaryConnection.FindSecondaryConnectionByUrl: ", url))
            {
                return RuntimeServices.Connections.FindConnectionByUrl(url, SecondaryConnections);
            }
        }

        public Connection GetSecondaryConnectionBySystemId(string systemId)
        {
            // The list is read under the lock it is changed under.
            lock (_secConnectionsByHash)
            {
                foreach (Connection connection in _secondaryConnections)
                {
                    // Unlike FindSecondaryConnection, this compares with case and ignores the client.
                    // It returns the first match in the list order.
                    if (connection != null &&
                        connection.SystemId.IsSet() &&
                        connection.SystemId.Equals(systemId))
                    {
                        return connection;
                    }
                }
            }

           return null;
        }
    }
}
