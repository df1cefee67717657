/*
 * Keeps an in-memory list of recently opened navigation entries ("recents") and persists it per
 * active system as an XML file in a fixed subfolder of the user's roaming application data folder.
 * Construction reads the configured mode and loads the file. AddRecent and UpdateRecent merge an
 * entry into the shared list. SaveRecents reloads the file, prunes once, writes back only the
 * active system's entries and broadcasts a change command. GetRecentsLru and GetRecentsMfu sort
 * the shared list in place and return a filtered copy. The static mode decides whether saving,
 * clearing or filtering happens at all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Xml;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.runtime.implementation {
  public class RecentsManager {

    /// <summary>
    /// Timestamp of the last file written or read. LoadRecents skips parsing when a file is not
    /// newer than this, and PurifyRecents measures its three-month cutoff from it. MinValue means
    /// nothing has been seen yet, which both forces a parse and disables the age cleanup.
    /// </summary>
    internal DateTime LastTimeStamp = DateTime.MinValue;
    
    /// <summary>
    /// Static, so a mode set through one instance governs every instance and the static
    /// ClearOnLogOff as well.
    /// </summary>
    internal static RecentsMode _recentsMode;

    /// <summary>
    /// Set only by the simulator constructor; once true it stays true for the process, switching
    /// file names to fixed test names and returning the shared list unfiltered.
    /// </summary>
    private static bool UseSimulator;
    
    private static string SimulatorPath;

    /// <summary>
    /// Assigned only in the simulator constructor, from the shared SyntheticRuntime.WEB_CONNECTION
    /// object, which is modified in place there.
    /// </summary>
    private readonly Connection _simulatorConnection;
    
    /// <summary>
    /// Limits the duplicate and age cleanup to the first save of this instance; PurifyRecents
    /// resets it to false.
    /// </summary>
    private bool _purifyRecents = true;
    
    /// <summary>
    /// New entries are inserted at the front, the Get methods re-sort it in place, and
    /// PurifyRecents replaces the reference with a fresh list.
    /// </summary>
    internal List<IRecent> _recents = new List<IRecent>();

    /// <summary>
    /// Loads the recents right away. Any RuntimeContentChanged of the federated runtime is
    /// re-raised as RecentsChanged, because the filtered result depends on which connections exist
    /// and are connected.
    /// </summary>
    public RecentsManager (FederatedRuntime federatedRuntime) {
      InitRecentManager ();

      if (federatedRuntime != null){
        federatedRuntime.RuntimeContentChanged += ((b, e) => {
          OnRecentsChanged ();
        });
      }
    }

    private void InitRecentManager () {
      // Resetting to MinValue guarantees the first load parses the file, since any file timestamp
      // compares later.
      LastTimeStamp = DateTime.MinValue;
      
      // The configuration's ValueId is cast straight to the enum, so its numbering must match
      // RecentsMode.
      _recentsMode = (RecentsMode) NwbcConfig.INSTANCE.GetSingleProperty (CfgEnums.RECENTS_MODE).ValueId;
      LoadRecents ();
    }

    public void UpdateRecentsMode (RecentsMode recentsMode) {
      // Nothing happens unless the mode really changes. NEVER_REMEMBER deletes the whole folder,
      // covering every system's file, but leaves the in-memory list as it is.
      if (recentsMode != _recentsMode) {
        _recentsMode = recentsMode;
        if (_recentsMode == RecentsMode.NEVER_REMEMBER) {
          Log.Verbose ("User changed the recents mode to NeverRemember => delete all recent files");
          DeleteRecentFiles(true);
        }
        if (_recentsMode == RecentsMode.REMEMBER) {
          // When the active system's file already exists, another process may have written it, so
          // it is left untouched rather than overwritten with this process's list.
          if (!File.Exists (FilenameServiceUuid)) {
            Log.Verbose (
              "User changed the recents mode to Remember => save the current recent items immediately to file");
            // Passing false skips the reload, so the in-memory list is written out as it stands.
            SaveRecents(false);
          }
          else {
            Log.Verbose ("User changed the recents mode to Remember (possibly in a different process) => file exists, do not save again");
          }

        }
      }
    }

    /// <summary>
    /// Uses the static mode last set by any instance. The whole folder is deleted only in
    /// CLEAR_ON_LOGOFF mode and only when it holds at least one file; the in-memory list is not
    /// touched.
    /// </summary>
    public static void ClearOnLogOff () {
      // clear immediately when logging off or closing a window
      string folder = RecentsFolderPath;

      if (_recentsMode == RecentsMode.CLEAR_ON_LOGOFF) {
        if (Directory.Exists (folder) && Directory.GetFiles (folder).Length > 0) {
          Log.Verbose ("Recents mode is Clear on Logoff => delete all existing recent files when closing the last shell window");
          DeleteRecentFiles (true);
        }
      }
    }

    #region Publlic Events

    public event EventHandler RecentsChanged;

    #endregion

    #region Members#
    /// <summary>
    /// Raises the <see cref="E:RecentsChanged"/> event.
    /// </summary>
    internal void OnRecentsChanged () {
      using (new Footprint ()) {
        // Copying the delegate to a local first means a handler removed on another thread between
        // the null check and the call cannot cause a null invocation.
        EventHandler temp = RecentsChanged;
        if (temp != null) {
          temp (this, new EventArgs ());
        }
      }
    }
    #endregion

    /// <summary>Gets a list of mru ordered recents</summary>
    public IList<IRecent> GetRecentsLru () {
      // The async work runs on the thread pool, and the caller blocks on Wait, so its
      // continuations do not need the caller's context. A failure inside surfaces as an
      // AggregateException from Wait.
      Task<IList<IRecent>> task = Task.Run (async () => {
        // Sorting changes the shared list in place, under its lock, so the stored order follows
        // whichever view was last requested.
        lock (_recents) {
          _recents.Sort (new RecentsDateComparer ());
        }
        // The filter copies the list under the same lock, so the result follows the order just
        // applied unless another caller re-sorts in between.
        var filteredList = await InternalFilterRecents();
        return filteredList;
      });
      task.Wait();
      return task.Result;
    }

    /// <summary>Gets a list of mfu ordered recents</summary>
    public IList<IRecent> GetRecentsMfu () {
      // Same pattern as GetRecentsLru, but sorted with RecentsCountComparer; both methods reorder
      // the same stored list.
      var task = System.Threading.Tasks.Task.Run (async () => {
        lock (_recents) {
          _recents.Sort (new RecentsCountComparer ());
        }

        IList<IRecent> filteredList = await InternalFilterRecents();

        return filteredList;
      });
      task.Wait();
      return task.Result;
    }

    /// <summary>
    /// AddRecent Method used by RecentAdd Action which creates a recent inside MRU folder
    /// </summary>
    public Recent AddRecent (Node node) {
      using (new Footprint ()) {
        // A null node gives null and nothing is stored or saved.
        if (node == null) {
          Log.Debug ("Skipping: node is null");
          return null;
        }

        // Connection name, service id and user come from the active primary connection when there
        // is one, otherwise from the node's own connection. Type always reads node.Connection, so
        // the node needs a connection in either case.
        var connection = FederatedRuntime.INSTANCE.ActivePrimaryConnection;

        // store landscape service GUID
        // / LandscapeServiceId == HttpConnectionInfo->SystemId
        // / LandscapeServiceId == AbstractConnectionProvider->getSystemId()

        var recent = new Recent {
                                    RecentId = Guid.NewGuid ().ToString (),
                                    ConnectionName = (null != connection) ? connection.Name : node.Connection.Name,
                                    ServiceId = (null != connection) ? connection.LandscapeService.GUID : node.Connection.LandscapeService.GUID,
                                    DisplayName = node.DisplayName,
                                    CanvasAppType = node.CanvAppType,
                                    NodeId = node.Id,
                                    Url = node.Url,
                                    User = (null != connection) ? connection.CurrentUser : node.Connection.CurrentUser,
                                    LastAccessed = DateTime.Now,
                                    Type = node.Connection.Type,
                                    Count = 1,
                                };

        // Only a Sha512 value of the lower-cased user is kept as UserId, so "Alice" and "ALICE"
        // map to the same id. InternalFilterRecents hashes the connection's user the same way, and
        // SaveRecents writes only this id.
        if (recent.User.IsSet ())
          recent.UserId = recent.User.ToLowerInvariant ().Sha512 ();

        // The client is recorded only with an active connection; otherwise it stays unset and the
        // client check in InternalFilterRecents passes.
        if (null != connection)
          recent.Client = connection.Client;
             
        // update and save mru list
        UpdateRecent (recent);
        // If UpdateRecent merges into an existing entry, the returned object is this new one, not
        // the entry held in the list.
        return recent;
      }
    }

    /// <summary>
    /// Node ids with these prefixes are treated as unstable, so UpdateRecent falls back to matching
    /// by URL instead of by identity.
    /// </summary>
    internal static bool IsUnstableNode (string nodeId) {
      var ret = nodeId.IsSet () && (nodeId.StartsWith ("mutable#") || nodeId.StartsWith ("QL:NAV:") ||nodeId.StartsWith ("QL:OBN:") || nodeId.StartsWith ("NAV:") || nodeId.StartsWith ("OBN:"));
      return ret;
    }

    public Recent UpdateRecent (Recent recent, bool updateTitle = false) {

      // The match uses Recent's == operator, which is reference equality unless Recent defines its
      // own; items that are not Recent never match here.
      var toBeUpdated = this._recents.Find (inList => recent == inList as Recent);
      var isUnstableId = IsUnstableNode(recent.NodeId);

      // Bug #217679: check for same nodeId and same URL if node id is either mutable or QL:NAV
      if ((null == toBeUpdated) && isUnstableId) {
        foreach (var item in _recents) {
          // 1.) Get QL or Mutable
          var start = GetPrefixOfNodeId (recent);

          // 0.) Check if IRecent.Url == Recent.Url
          if (item.Url.Equals (recent.Url)) {
            // 2.) Check if nodeId starts with it
            if (start == null || item.NodeId.StartsWith (start)) {
              toBeUpdated = item;
              break;
            }
          }
        }
      }

      // A matched entry keeps its node id and Url and is updated in place: Count grows by one,
      // LastAccessed becomes now, and the title changes only on request.
      if (null != toBeUpdated) {
        // update recent in list
        toBeUpdated.Client = recent.Client;
        toBeUpdated.LastAccessed = DateTime.Now;
        toBeUpdated.Count++;
        toBeUpdated.Type = recent.Type;

        if (updateTitle) {
          toBeUpdated.DisplayName = recent.DisplayName;
        }
      }
      else {
        lock (_recents) {
          // Inserting at index 0 keeps the newest additions first until the next sort.
          _recents.Insert (0, recent);
        }
      }

      // Saving reloads the file and merges first, then writes; the event is raised afterwards so
      // listeners read the updated state.
      SaveRecents();

      OnRecentsChanged ();

      return recent;
    }

    private static string GetPrefixOfNodeId (Recent recent) {
      // Returns the text before the first colon, e.g. "QL:NAV:X" gives "QL". With no colon,
      // IndexOf returns -1 and Substring throws, and so does a null id; both end in a logged
      // warning and null.
      try {
        int index = recent.NodeId.IndexOf (":", StringComparison.Ordinal);
        string prefix = recent.NodeId.Substring (0, index);
        return prefix;
      }
      catch (Exception e) {
        Log.Warn ("Not possible to get prefix of node id for recent: " + recent.DisplayName + "; node id is: " +recent.NodeId, e);
      }
      return null;
    }

    /// <summary>Possible that clients stored a recent which no longer exists e.g. old systems connect building or pattern
    /// or a system with probably the same name renamed, so we check here, that only recent will be
    /// returned, where I have a connection against this system</summary>
    /// <returns>List of filtered node</returns>
    private async Task<IList<IRecent>> InternalFilterRecents () {
      // In NEVER_REMEMBER mode callers always get an empty new list, even if entries are still
      // held in memory.
      if (_recentsMode == RecentsMode.NEVER_REMEMBER) {
        return new List<IRecent> ();
      }

      // No filter when using simulator
      if (UseSimulator)
        return _recents;


      IRecent[] recentArray;
      // avoid iterating over a list that is being modified by another thread
      lock (_recents) {
        // A snapshot under the lock lets the awaits below run without holding it.
        recentArray = _recents.ToArray ();
      }

      // The result is capped at ten entries: 25 stored entries stop after the tenth match, and 4
      // stored entries give at most 4.
      var nCount = Math.Min (10, recentArray.Length);
      var filteredRecents = new List<IRecent> ();

      foreach (var recent in recentArray) {
        var bSameClient = true;
        var bSameUser = true;
        var conName = recent.ConnectionName;
        var serviceId = recent.ServiceId;

        HttpConnection connection = null;

        // The connection is looked up first by the stored service id, then by a case-insensitive
        // name match with the active primary connection, so a recent saved under "PRD" matches an
        // active "prd".
        if (serviceId.IsSet())
          connection = FederatedRuntime.INSTANCE.FindConnectionById(serviceId) as HttpConnection;

        // we did not have already a connection with landscape service id, maybe the old NWBC?
        if (connection == null) {
          var cxn = FederatedRuntime.INSTANCE.ActivePrimaryConnection as HttpConnection;
          if (cxn != null && cxn.Name.Equals (conName, StringComparison.OrdinalIgnoreCase))
            connection = cxn;
        }

        // Only connected, non-Fiori HTTP connections qualify. Other entries are left out of this
        // result but stay in the stored list.
        if ((connection != null) && (!connection.IsFiori) && (connection.Status.State == ConnectionState.CONNECTED)) {
          // client is optional
          if ((connection.Type == ConnectionType.ABAP) && recent.Client.IsSet ()) {
            bSameClient = connection.Client == recent.Client;
          }

          // user is optional now
          if (recent.UserId.IsSet() && connection.CurrentUser.IsSet())  {
            var userId = connection.CurrentUser.ToLowerInvariant().Sha512();
            bSameUser = userId == recent.UserId;
          }

          // If the recent could be resolved to a node, we can perform additional checks
          var node = await ((Recent) recent).CreateNode ();
          if (node != null && bSameClient && bSameUser)
            filteredRecents.Add (recent);

          if (filteredRecents.Count >= nCount)
            break;
        }
      }

      return filteredRecents;
    }
    #region MruFile Methods


    /// <summary>
    /// With completeFolder true, the entire recents directory (or the simulator path) is deleted
    /// recursively. Otherwise only the active system's uuid-named and name-named files are removed.
    /// Any exception, including one from building a file name without an active connection, is
    /// logged and reported as false.
    /// </summary>
    public static bool DeleteRecentFiles (bool completeFolder) {
      using (new Footprint ()) {
        var success = true;

        try {
          if (completeFolder) {
            var path = RecentsFolderPath;

            if (UseSimulator && SimulatorPath.IsSet())
              path = SimulatorPath;

            if (Directory.Exists (path))
              Directory.Delete (path, true);
          }
          else {

            var f1 = FilenameServiceUuid;
            if (File.Exists (f1))
              File.Delete (f1);

            // delete also the old file
            var f2 = FilenameServiceName;
            if (File.Exists (f2))
              File.Delete (f2);
          }
        }
        catch (Exception e) {
          Log.LogException (e, "Delete recent files");
          success = false;
        }

        return success;
      }
    }

    /// <summary>
    /// Save current recents list at client
    /// </summary>
    public virtual void SaveRecents (bool reLoad = true) {
      using (new Footprint ()) {
        // Outside REMEMBER mode nothing is written; in CLEAR_ON_LOGOFF the changed command is
        // still sent.
        if (_recentsMode != RecentsMode.REMEMBER) {
          Log<Ambits.Runtime>.Verbose("Do not save the recents. Recents are disabled or not allowed to be saved by admin/user setting.");
          if (_recentsMode == RecentsMode.CLEAR_ON_LOGOFF)
            SendRecentsChangedCmd (true);
          return;
        }

        // The file is the active system's, so without one the recents stay in memory.
        if (FederatedRuntime.INSTANCE.ActivePrimaryConnection == null) {
          Log<Ambits.Runtime>.Verbose("Do not save the recents. There is no active system.");
          return;
        }
        
        string filename = FilenameServiceUuid;
        
        Log<Ambits.Runtime>.Verbose ("Save recents to file: " + filename);

        if (reLoad) {
          // The reload runs with clear false, so entries in the file whose ids are not yet in
          // memory are added and the in-memory entries are kept. It parses only if the file's
          // timestamp is newer than LastTimeStamp.
          LoadRecents (false);
        }

        if (_purifyRecents) {
          // Runs before LastTimeStamp is set below, so the age cutoff uses the timestamp from the
          // last load or save.
          PurifyRecents (true, true);
        }

        try {
          var xmlDoc = new XmlDocument ();
          var recents = xmlDoc.CreateElement ("recents");
          xmlDoc.AppendChild (recents);

          recents.SetAttribute ("version", "3.0");
          // The stored timestamp equals the file's, so this process's next load compares equal and
          // skips its own file.
          LastTimeStamp = DateTime.Now;
          recents.SetAttribute ("timestamp", LastTimeStamp.ToString ("yyyyMMdd_HHmmss"));

          Connection connection = null;
          string serviceId = null;

          if (!UseSimulator) {
            connection = FederatedRuntime.INSTANCE.ActivePrimaryConnection;
            serviceId = connection.LandscapeService.GUID;
          }
          
          var cnt = 0;
          foreach (IRecent recent in _recents) {
            // save-speed: remove recents containing foreign system IDs
            if ((null != connection) && (serviceId.IsSet())) {
              if (!connection.IsTemporaryConnection && recent.ServiceId.IsSet()) {
                // use LCS ID
                if (serviceId != recent.ServiceId)
                  continue;
              }
              else {
                // use web service name
                if (connection.Name != recent.ConnectionName)
                  continue;
              }
            }

            var recentXml = xmlDoc.CreateElement ("recent");
            recents.AppendChild (recentXml);
            recentXml.SetAttribute ("id", recent.RecentId);
            recentXml.SetAttribute ("connection", recent.ConnectionName);
            recentXml.SetAttribute ("connection", recent.ConnectionName);
            // An entry without its own service id is written with the active system's GUID, so
            // after the next load it matches by GUID.
            recentXml.SetAttribute ("serviceId", (recent.ServiceId.IsSet()) ? recent.ServiceId : serviceId);
            recentXml.SetAttribute ("client", recent.Client);
            recentXml.SetAttribute ("nodeId", recent.NodeId);
            recentXml.SetAttribute ("caption", recent.DisplayName);
            recentXml.SetAttribute ("clientType", recent.CanvasAppType + "");
            recentXml.SetAttribute ("url", recent.Url);
            recentXml.SetAttribute ("userId", recent.UserId);
            recentXml.SetAttribute ("lastaccessed", recent.LastAccessed.ToString ("yyyyMMdd_HHmmss"));
            recentXml.SetAttribute ("connectionType", recent.Type.ToString ());
            recentXml.SetAttribute ("count", recent.Count.ToString ());
            cnt++;
          }

          // FileMode.Create replaces any existing file. A failure while writing is only logged
          // here, and the count log and change command below still follow.
          using (FileStream fStream = new FileStream (filename, FileMode.Create)) {
            using (StreamWriter writer = new StreamWriter (fStream)) {
              try {
                xmlDoc.Save (writer);
                writer.Flush ();
                writer.Close ();
              }
              catch (Exception ex) {
                Log.LogException (ex, "Failed to save settings.");
              }
            }
          }

          Log<Ambits.Runtime>.Verbose ("Count of saved recents: " + cnt);
        }
        catch (Exception ex) {
          Log.LogException (ex, "Failed to persist recents");
        }

        // Sent whether or not the write succeeded.
        SendRecentsChangedCmd(true);
      }
    }

    private static void SendRecentsChangedCmd(bool toSender) {
      Log.Verbose("RecentsManager:SendRecentsChangedCmd"); 
      // Without a runtime instance nothing is sent.
      if (FederatedRuntime.INSTANCE != null) {
        FederatedRuntime.INSTANCE.SendPersistedDataChangedCmd(PersistedDataType.RECENTS, RefreshDataState.NEW_DATA_AVAILABLE,
          toSender);
      }
    }

    /// <summary>
    /// Reload recents from file
    /// </summary>
    public void Reload () {
      // Outside REMEMBER mode there is no file to trust, so nothing is reloaded.
      if (_recentsMode == RecentsMode.REMEMBER) {
        LoadRecents ();
      }
    }

    /// <summary>
    /// Load recent items from client file.
    /// </summary>
    public virtual void LoadRecents(bool clear = true) {
      using (new Footprint ()) {
        // The uuid-named file is preferred. The name-based file, or the legacy unencoded name when
        // only that exists, is read only when the uuid file is missing.
        var filename = GetCorrectEncodedFilenameOrOld (FilenameServiceName, OldFilename);
        var simCfgFile = FilenameServiceUuid;
        var encodedName = false;

        try {
          if (!File.Exists (simCfgFile) && !File.Exists (filename)) {
            // With no file at all, the list is cleared only when clear is set; SaveRecents passes
            // false, so its in-memory list survives.
            if (clear) _recents.Clear ();
            return;
          }

          if (!File.Exists (simCfgFile) && File.Exists (filename)) {
            simCfgFile = filename;
            encodedName = true;
          }

          Log<Ambits.Runtime>.Verbose ("Load recents from file: " + simCfgFile);

          // FileShare.ReadWrite allows reading while another process still has the file open for
          // writing.
          using (var fileStream = new FileStream (simCfgFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
            using (var streamReader = new StreamReader (fileStream)) {
              var xmlDoc = new XmlDocument ();
              xmlDoc.Load (streamReader);
              streamReader.Close ();
              fileStream.Close ();

              var recents = xmlDoc.SelectSingleNode ("/recents");
              if (recents == null) return;

              // it is fine to clear the recents, because the file contains also recents of other systems!
              // The timestamp of the last system's file says nothing of this one's, so it is reset.
              if (clear && !IsSameSystem ()) {
                _recents.Clear ();
                LastTimeStamp = DateTime.MinValue;
              }

              // check version
              if (recents.Attributes != null) {
                // A root without a version attribute makes this throw, which the catch below logs
                // as a failed load.
                var version = recents.Attributes["version"];
                if (version.Value == "3.0") {
                  var timestampStr = recents.Attributes["timestamp"].Value;

                  // The timestamp must be exactly four-digit year, month, day, an underscore, then
                  // hours, minutes and seconds. ParseExact with a null provider uses the current
                  // culture.
                  var timestamp = DateTime.ParseExact (timestampStr, "yyyyMMdd_HHmmss", null);

                  // only update if the file is newer.
                  var dif = DateTime.Compare (LastTimeStamp, timestamp);
                  LastTimeStamp = timestamp;

                  if (dif >= 0) {
                    return;
                  }
                }
                else
                  _recents.Clear ();
              }

              ParseRecentsFromXml (recents);
              // A file read under the name-based path is written straight back under the uuid
              // path. Passing false stops SaveRecents from loading again in the middle of this
              // load.
              if (encodedName) SaveRecents (false);
            }
          }
          return;
        }
        catch (Exception e) {
          Log.LogException (e, "Failed to depersist recents");
          return;
        }
      }
    }

    /// <summary>
    /// Each child element becomes a Recent: a missing id gets a new GUID, a missing caption falls
    /// back to the Url, and a legacy "user" attribute is hashed into UserId. Entries whose id is
    /// already present are skipped, so in-memory versions win. A malformed enum, date or count
    /// throws and ends the parse for the remaining elements.
    /// </summary>
    private void ParseRecentsFromXml (XmlNode recentCollection) {
      lock (_recents) {
        foreach (XmlNode recentNode in recentCollection.ChildNodes) {
          var id = recentNode.GetAttribute ("id");
          var con = recentNode.GetAttribute ("connection");
          var serviceId = recentNode.GetAttribute ("serviceId");
          var cli = recentNode.GetAttribute ("client");
          var nodeId = recentNode.GetAttribute ("nodeId");
          var caption = recentNode.GetAttribute ("caption");
          var clientType = recentNode.GetAttribute ("clientType");
          var url = recentNode.GetAttribute ("url");
          var user = recentNode.GetAttribute ("user");
          var userId = recentNode.GetAttribute ("userId");
          var lastaccessed = recentNode.GetAttribute ("lastaccessed");
          var connectionType = recentNode.GetAttribute ("connectionType");
          var count = recentNode.GetAttribute ("count");

          if (user.IsSet() && !userId.IsSet())
            userId = user.ToLowerInvariant().Sha512();

          // ticket #188688 / 14045
          if (con == SyntheticRuntime.WEB_CONNECTION.Name && !nodeId.StartsWith ("QL:")) {
            nodeId = "QL:" + nodeId;
          }

          // prior to 6.0 RTM we did not save the connection type in NWBC! ... only in eclipse version!
          if (!connectionType.IsSet ()) connectionType = "NONE";

          var recent = new Recent {
              RecentId = (id.IsSet ()) ? id : Guid.NewGuid ().ToString (),
              ConnectionName = con,
              ServiceId = serviceId,
              Client = cli,
              NodeId = nodeId,
              DisplayName = caption.IsSet () ? caption : url,
              CanvasAppType = (CanvasAppType) Enum.Parse (typeof (CanvasAppType), clientType),
              Url = url,
              UserId = userId,
              LastAccessed = DateTime.ParseExact (lastaccessed, "yyyyMMdd_HHmmss", null),
              Type = (ConnectionType) Enum.Parse (typeof (ConnectionType), connectionType),
              Count = Convert.ToInt32 (count)
          };

          if (!ContainsId (recent.RecentId))
            _recents.Add (recent);
        }
      }
      Log<Ambits.Runtime>.Verbose ("Count of loaded recents: " + _recents.Count);
    }

    private bool IsSameSystem () {
      if (_recents.Count > 0) {
        var recent = _recents[0];
        // Dereferences the active primary connection, so calling this without one throws.
        if (recent.ServiceId == FederatedRuntime.INSTANCE.ActivePrimaryConnection.LandscapeService.GUID)
        {
          return true;
        }
      }
      return false;
    }

    private bool ContainsId (string id) {
      foreach (IRecent recent in _recents) {
        // A linear scan, so parsing n elements costs up to n squared comparisons.
        if (recent.RecentId == id) return true;
      }
      return false;
    }

    #endregion

    #region MruFile / Filename Methods

    internal static string RecentsFolderPath
    {
      get
      {
        // The folder is the roaming application data folder combined with a fixed relative path;
        // it is not created here.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SAP\NWBC\Recents");
      }
    }

    /// <summary>
    /// return the filename for the mru-file which using the connection name for file name generation.
    /// </summary>
    internal static string FilenameServiceName {
      get {
        string filename;

        // Outside the simulator, the name is derived from the active connection's name with the
        // "_NWBC" suffix. The simulator uses a fixed test name in SimulatorPath or the default
        // folder.
        if (!UseSimulator)
          filename = FederatedRuntimeUtil
            .PathAndEncodedFileName(
            FederatedRuntimeUtil.ActivePrimaryConnectionName,
            @"SAP\NWBC\Recents", "_NWBC", ".recents");
        else {
          var embedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SAP\NWBC\Recents");
          if (SimulatorPath.IsSet())
            embedFolder = SimulatorPath;

          filename = Path.Combine(embedFolder, @"Test_Name_SAPBC.recents");
        }

        return filename;
      }
    }

    /// <summary>
    /// return the filename for the mru-file which using the service id for file name generation.
    /// </summary>
    internal static string FilenameServiceUuid {
      get {
        string filename;

        // Like FilenameServiceName, but keyed by the active connection's landscape GUID, so
        // outside the simulator an active primary connection is required.
        if (!UseSimulator)
          filename = FederatedRuntimeUtil
            .PathAndEncodedFileName(
            FederatedRuntime.INSTANCE.ActivePrimaryConnection.LandscapeService.GUID,
            @"SAP\NWBC\Recents", "_SAPBC", ".recents");
        else {
          var embedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SAP\NWBC\Recents");
          if (SimulatorPath.IsSet())
            embedFolder = SimulatorPath;

          filename = Path.Combine(embedFolder, @"Test_UUID_SAPBC.recents");
        }

        return filename;
      }
    }

    /// <summary>
    /// return the filename for the mru-file which using the connection name for file name generation.
    /// </summary>
    internal string OldFilename {
      get {
        string embedFolder = RecentsFolderPath;

        Connection connection = FederatedRuntime.INSTANCE.ActivePrimaryConnection;
        string sysName = "Unknown";
        // "Unknown" is used when there is no connection or it has no name.
        if (connection != null && !String.IsNullOrEmpty (connection.Name))
          sysName = connection.Name;

        // first try to remove invalid characters from sysname
        var invalidFilenameChars = Path.GetInvalidFileNameChars ();
        // The name is cut at its first invalid file-name character, e.g. "PRD/100" becomes "PRD"
        // and gives "PRD_NWBC.recents".
        var idx = sysName.IndexOfAny (invalidFilenameChars);
        if (idx > -1)
          sysName = sysName.Substring (0, idx);

        var filename = sysName + "_NWBC.recents";

        // make sure that the directory exists
        Directory.CreateDirectory (embedFolder);

        filename = Path.Combine (embedFolder, filename);

        return filename;
      }
    }

    /// <summary>
    /// Get the path and file name of the recents file. If we have a legacy file (old name), then return
    /// that one instead, so the file can be 'auto' converted to the new encoded name.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public static string GetCorrectEncodedFilenameOrOld(string filename, string oldFilename) {
      // The legacy name is returned only when that file exists and the new one does not, so a
      // converted file always takes precedence.
      if (File.Exists (oldFilename) && !File.Exists (filename))
        return oldFilename;
        
      return filename;
    }
    

    #endregion


    #region Recents Cleanup
    // Prior to RBA 6 SP9 we stored the recents in up to two files, "name" based and "uuid" based names.
    // Now we only store in the uuid based file, but thru a legacy method will read the name based file at
    // startup - and convert it a single time with the new encoded uuid filenames.
    internal void PurifyRecents (bool clearDuplicates, bool clearOuttimed)
    {
      try
      {
        // Duplicates are detected through IRecent.Equals and the first occurrence is kept, so with
        // newest-first insertion the newest copy survives.
        if (clearDuplicates)
        {
          var newList = new List<IRecent> ();
          foreach (IRecent recent in _recents)
          {
            if (!ContainsRecent (recent, newList))
            {
              newList.Add (recent);
            }
          }
          _recents = newList;
        }

        if (clearOuttimed)
        {
          // Entries last accessed more than three months before LastTimeStamp are dropped. For
          // example, with LastTimeStamp at noon on some day, an entry from three months and one
          // day earlier goes. The step is skipped while the timestamp is still MinValue.
          if (LastTimeStamp > DateTime.MinValue)
          {
            var newList = new List<IRecent> ();
            var timeOut = LastTimeStamp.AddMonths (-3);
            foreach (IRecent recent in _recents)
            {
              if (recent.LastAccessed >= timeOut) newList.Add (recent);
            }
            _recents = newList;
          }
        }

      }
      catch (Exception e)
      {
        Log.LogException (e, "Exception occured during clean-up of recents");
      }
      // The flag is cleared even after an exception, so the cleanup is not retried on later saves.
      _purifyRecents = false;
    }

    private bool ContainsRecent (IRecent recent, List<IRecent> newList) {
      foreach (IRecent r in newList) {
        // Relies on IRecent.Equals, which may compare either by reference or by content depending
        // on the implementation.
        if (r.Equals (recent)) return true;
      }
      return false;
    }

    #endregion

    #region Simulator Code

    /// <summary>
    /// Constructor that used for simulation only
    /// </summary>
    internal RecentsManager (
          bool useSimulator,
          string xmlRecents,
          string sysId, string client, string user, string path) {
      // Unlike the public constructor, this neither reads the configured mode nor loads a file and
      // does not subscribe to runtime changes. The static mode keeps whatever value it already
      // had.
      LastTimeStamp = DateTime.MinValue;

      UseSimulator = useSimulator;
      SimulatorPath = path;

      // The shared web connection object gets the given system id, name and client, so every other
      // user of it sees these values.
      _simulatorConnection = SyntheticRuntime.WEB_CONNECTION;
      _simulatorConnection.SystemId = sysId;
      _simulatorConnection.Name = sysId;
      _simulatorConnection.Client = client;

      SimulatorLoadRecentsFromString (xmlRecents);
    }

    private void SimulatorLoadRecentsFromString (string xmlRecents) {
      if (UseSimulator && !String.IsNullOrEmpty (xmlRecents)) {
        var xmlContext = new XmlParserContext (null, null, null, XmlSpace.None);
        using (var fStream = new XmlTextReader (xmlRecents, XmlNodeType.Document, xmlContext)) {
          // With no resolver, the reader does not fetch external entities or DTDs referenced by
          // the string.
          fStream.XmlResolver = null;
          var xmlDoc = new XmlDocument ();
          xmlDoc.Load (fStream);
          var recents = xmlDoc.SelectSingleNode ("/recents");
          // A string without a recents root leaves the list empty.
          if (recents == null) return;
          ParseRecentsFromXml (recents);
        }
      }
    }    
    #endregion
  }
}
