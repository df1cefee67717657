/*
 * Records navigation history in a SQLite store and reads it back as history, recently used and
 * frequently used lists. CreateHistoryEntry validates a navigation, AdaptHistoryEntry normalizes
 * its URL and derives a proof sample, and AddOrChangeHistory writes the Urls, Nodes and Visits
 * rows, matching existing URLs first by proof sample and then by AreEqualUrls. Entries made before
 * a user id exists are held in an in-memory dictionary and written when SqliteWrapper reports a
 * connection state change. All state is static and shared: the current RecentsMode gates writes
 * and reads, and MaxHistoryLocalDateTime, set by CleanUpExpiredEntries, bounds new visits. Most
 * changes go through FireHistoryChangedEvent, which raises HistoryChanged and asks the process
 * agent to sync through a two-second timer. Init sets up the queue, the mode and the event
 * handlers.
 */
namespace com.sap.nw.nwbc.runtime.implementation.history
{
	using com.sap.nw.nwbc.config;
	using com.sap.nw.nwbc.model.landscape;
	using com.sap.nw.nwbc.model.node;
	using com.sap.nw.nwbc.model.runtime;
	using com.sap.nw.nwbc.nwbcruntime.util;
	using com.sap.nw.nwbc.sapgui_com.api;
	using com.sap.nw.nwbc.util;
	using com.sap.nw.nwbc.util.sqlite;
	using com.sap.nw.nwbc.util.sqlite.DataRecords;
	using com.sap.nw.nwbc.util.sqlite.Internals;
	using com.sap.nw.nwbc.util.sqlite.Tables;
	using com.sap.nw.nwbc.util.trace;
	using static com.sap.nw.nwbc.util.trace.ambit.Ambits;
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Timers;
	using System.Web;

    public class HistoryManager
	{
		#region Constants

		/// <summary>
		/// Debounce timer for sync requests: it fires 2000 ms after CallProcAgentToSyncData starts
		/// it, and its handler stops it again, so it acts once per start even though
		/// System.Timers.Timer repeats by default.
		/// </summary>
		private static Timer _timerProcAgentSyncBuffer = new System.Timers.Timer { Interval = 2000 };
		/// <summary>
		/// True while a sync request is pending; cleared by the timer handler once the process
		/// agent has been asked. While it is true, further changes don't restart the timer, so a
		/// burst of changes yields one request.
		/// </summary>
		private static bool _callSyncData = false;
		/// <summary>
		/// Start of every proof sample built for SAPGUI URLs, e.g.
		/// "sapgui:sysid=ABC,transaction=T1".
		/// </summary>
		public static string ProofSamplePrefixGui = "sapgui:";
		/// <summary>
		/// Folder under the roaming application data directory that DeleteOldRecentFiles removes
		/// recursively when history is cleared together with recents.
		/// </summary>
		internal static string _recentsFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP\\NWBC\\Recents");

		#endregion

		#region Properties and Fields

		/// <summary>
		/// Entries waiting for an active user id, keyed by their adapted Url so a URL is queued at
		/// most once; filled by QueueHistoryEntry and drained by ProcessHistoryStack.
		/// </summary>
		private static Dictionary<string, HistoryEntry> _queuedHistoryEntries;
		/// <summary>
		/// Oldest timestamp a new visit may have; set by CleanUpExpiredEntries to now minus the
		/// retention days. Until that runs it holds the DateTime default, the minimum value, so
		/// every new visit passes the check in AddOrChangeHistory.
		/// </summary>
		public static DateTime MaxHistoryLocalDateTime;
		/// <summary>
		/// Read from configuration in Init and replaced at runtime by UpdateHistoryMode;
		/// NEVER_REMEMBER blocks new entries in CreateHistoryEntry and makes every list query
		/// return an empty list.
		/// </summary>
		internal static RecentsMode _historyMode;
		/// <summary>
		/// Retention in days, read again from configuration on each CleanUpExpiredEntries call.
		/// </summary>
		private static int _retentionTime;

		#endregion

		#region Events

		/// <summary>
		/// Raised with the kind of change after inserts, updates, deletes and clears; subscribers
		/// run on the thread that made the change.
		/// </summary>
		public static Action<TransactionType> HistoryChanged;
		/// <summary>
		/// Raised by TryAddUrl with the id of the Urls record whose favicon id was replaced.
		/// </summary>
		public static Action<long> FavIconChanged;

		#endregion

		#region Methods

		/// <summary>
		/// Prepares the shared state: creates an empty queue, hooks ProcessHistoryStack to
		/// connection state changes, casts the configured value id to RecentsMode, so config ids
		/// and enum values must line up, and attaches the sync timer handler. Each call replaces
		/// the queue with an empty one and attaches both handlers again.
		/// </summary>
		public static void Init()
		{
			_queuedHistoryEntries = new Dictionary<string, HistoryEntry>();
			SqliteWrapper.Instance.ConnectionStateChanged += OnConnectionStateChanged;
			_historyMode = (RecentsMode)NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.HIST_OPT_HISTORY_MODE).ValueId;
			Log<Runtime>.Verbose($"HistoryManager: current history mode = {_historyMode}");
			_timerProcAgentSyncBuffer.Elapsed += new ElapsedEventHandler(OnProcAgentSyncBufferTimer);
		}

		/// <summary>
		/// At runtime the RecentsMode could change at any time, defined by the config setting or the context menu settings of
		/// the history view.
		/// </summary>
		public static RecentsMode HistoryMode 
		{
			get { return _historyMode; }
		}

		/// <summary>
		/// Create an history entry for the provided node and url.
		/// We have to distinct if node is not visited yet or node already exists in history.
		/// </summary>
		/// <param name="node"></param>
		/// <param name="startUrl"></param>
		public static async Task<bool> CreateHistoryEntry(Node node, string startUrl, string systemInfo = "", Postbody postbody = null)
		{
			// Returns the result of AddOrChangeHistory, so true when a new visit was inserted or a
			// recent visit was refreshed; false when history is off, validation fails, the entry
			// is only queued, or the database writes fail.
			using (Footprint trace = new Footprint(null, " NodeId: ", node.Id, "; Url: ", startUrl, "; postBodyExists: ", postbody != null))
			{
				if (_historyMode == RecentsMode.NEVER_REMEMBER)
				{
					return false;
				}
				// IsValidHistoryEntry rejects a null node, a URL that is not http or https or has
				// port 0, and a negative connection id; the SQLite connection must also be usable.
				if (!IsValidHistoryEntry(node, startUrl) || !SqliteWrapper.Instance.IsValidConnection)
				{
					return false;
				}

				// Starts as a single visit at the current local time; AdaptHistoryEntry then
				// replaces Url, AppType, Hidden and Unbound and adds ProofSample.
				HistoryEntry historyEntry = new HistoryEntry
				{
					NodeId = node.Id,
					Url = startUrl,
					Title = node.DisplayName,
					AppType = node.CanvAppType,
					Hidden = false,
					Unbound = false,
					VisitCount = 1,
					SystemInfo = systemInfo,
					Timestamp = DateTime.Now
				};

				if (postbody != null)
				{
					// Stored in query-string form, so GetProofSampleFromUrl can append it like URL
					// parameters.
					historyEntry.Postbody = postbody.AsStringQuery;
				}

				historyEntry = await AdaptHistoryEntry(historyEntry, node, startUrl);

				// A connection id exists here but no user id yet: the entry is kept in memory,
				// written later by ProcessHistoryStack, and the caller gets false.
				if (SqliteWrapper.Instance.ActiveUserId < 0)
				{
					Log<Runtime>.Verbose("User not logged in, need to queue the entry.");
					QueueHistoryEntry(historyEntry);
					return false;
				}

				bool hasBeenCreated = await AddOrChangeHistory(historyEntry);

				// The event type is INSERT even when AddOrChangeHistory only moved the timestamp
				// of a recent visit.
				if (hasBeenCreated)
				{
					FireHistoryChangedEvent(TransactionType.INSERT);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Renames the Urls record matching the given url, found by proof sample and AreEqualUrls
		/// within the active connection and unbound records. Returns true and fires UPDATE only
		/// when a matching record had a different title and every write succeeded; an unchanged
		/// title returns false without writing.
		/// </summary>
		public static async Task<bool> UpdateUrlTitle(string url, string title, CanvasAppType appType, string postbody)
		{
			using (new Footprint<Runtime>(null, " url: ", url, "; title: ", title))
			{
				if (IsValidHistoryUrl(url) && (SqliteWrapper.Instance.ActiveUserId >= 0) && (SqliteWrapper.Instance.ActiveConnectionId >= 0))
				{
					string proofSample = GetProofSampleFromUrl(url, appType, postbody);

					UrlsRecord urlRecord = await TryGetExistingUrlRecord(url, proofSample, appType, true);

					if (urlRecord != null && urlRecord.Title != title)
					{
						Log<Runtime>.Verbose($"Url title {title} will be updated in Urls table.");
						urlRecord.Title = title;
						bool retVal = await SqliteWrapper.Instance.Urls.Update(urlRecord, true);
						// Only the newest visit is retitled, and only when it belongs to this URL;
						// older visits keep the title they were recorded with, which GetHistory
						// prefers over the URL title.
						VisitsRecord visit = await SqliteWrapper.Instance.Visits.GetLastVisitRecord();
						if (visit != null && visit.UrlId == urlRecord.Id)
						{
							visit.Title = title;
							retVal &= await SqliteWrapper.Instance.Visits.Update(visit, true);
						}
						if (retVal)
						{
							FireHistoryChangedEvent(TransactionType.UPDATE);
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Get the complete history list which fit to the specified filter criterias. 
		/// </summary>
		/// <param name="searchPattern"></param>
		/// <param name="includeUnbound"></param>
		/// <returns></returns>
		public static async Task<IList<HistoryItem>> GetHistory(HistoryDatePattern datePattern = HistoryDatePattern.None, string searchPattern = "", bool includeUnbound = true)
		{
			// Builds one HistoryItem per visit, not per URL: for each URL of the active connection
			// it loads the visits, all or only those inside the pattern's range, and the favicon,
			// so a URL visited three times appears three times. The visit title wins when set,
			// else the URL title; CanvasAppType is parsed from its stored name, and an empty name
			// maps to NONE.
			using (new Footprint<Runtime>(null, " datePattern: ", datePattern, "; searchPattern: ", searchPattern))
			{
				List<HistoryItem> allHistoryItems = new List<HistoryItem>();
				// In NEVER_REMEMBER mode stored history is hidden from this view, not deleted.
				if (_historyMode == RecentsMode.NEVER_REMEMBER) return allHistoryItems;

				IList<UrlsRecord> urlList = await SqliteWrapper.Instance.Urls.GetSortedUrlsForActiveConnection(includeUnbound, searchPattern);

				DateTime startDate, endDate;
				// For None the range is computed but unused, since the unfiltered visit query is
				// taken below.
				GetDatesFromPattern(datePattern, out startDate, out endDate);

				foreach (UrlsRecord urlData in urlList)
				{
					IList<VisitsRecord> visitsForUrl;
					if (datePattern == HistoryDatePattern.None)
					{
						visitsForUrl = await SqliteWrapper.Instance.Visits.GetSortedVisitsForUrl(urlData.Id);
					}
					else
					{
						visitsForUrl = await SqliteWrapper.Instance.Visits.GetSortedVisitsForDate(urlData.Id, startDate, endDate);
					}

					FavIconsRecord favIcon = await SqliteWrapper.Instance.FavIcons.GetRecordForId(urlData.FavIconId);
					foreach (VisitsRecord visit in visitsForUrl)
					{
						HistoryItem record = new HistoryItem
						{
							RecordId = visit.Id,
							UrlId = visit.UrlId,
							Url = urlData.Url,
							Title = (visit.Title.IsSet() ? visit.Title : urlData.Title),
							FavIconBase64 = favIcon != null ? favIcon.Base64 : "",
							FavIconPath = favIcon != null ? favIcon.IsResourceKey ? favIcon.IconPath : "" : "",
							Type = urlData.CanvasAppType.IsSet() ? (CanvasAppType)Enum.Parse(typeof(CanvasAppType), urlData.CanvasAppType) : CanvasAppType.NONE,
							PostBody = urlData.Postbody,
							SystemInfo = urlData.SystemInfo,
							Timestamp = visit.Timestamp
						};
						allHistoryItems.Add(record);
					}
				}

				// Sorts newest first across all URLs, so the order returned by the URL query is
				// not kept.
				if (allHistoryItems.Count > 1) allHistoryItems.Sort(new HistoryDateTimeComparer());

				return allHistoryItems;
			}
		}

		/// <summary>
		/// Comparer for History Date Time
		/// </summary>
		public class HistoryDateTimeComparer : IComparer<HistoryItem>
		{
			/// <summary>
			/// Reverses DateTime.Compare so later timestamps come first; items at 10:05 and 09:00
			/// compare as -1, putting 10:05 ahead.
			/// </summary>
			public int Compare(HistoryItem itemA, HistoryItem itemB)
			{
				return -1 * DateTime.Compare(itemA.Timestamp, itemB.Timestamp);
			}
		}

		/// <summary>
		/// Delete the provided history items from the database.
		/// </summary>
		/// <param name="itemsToDelete"></param>
		/// <returns></returns>
		public static async Task<bool> DeleteHistoryItems(IList<HistoryItem> itemsToDelete)
		{
			// Deletes each item's visit row by RecordId; Urls and Nodes rows stay until a cleanup
			// removes unused ones. The result is the AND of all deletes, so one failure yields
			// false while the rest still run, and DELETE is fired either way.
			using (new Footprint<Runtime>(null, " count of items to delete: ", itemsToDelete.Count))
			{
				bool retVal = true;
				foreach (HistoryItem item in itemsToDelete)
				{
					retVal &= await SqliteWrapper.Instance.Visits.Delete("Id", item.RecordId);
				}

				FireHistoryChangedEvent(TransactionType.DELETE);

				return retVal;
			}
		}

		/// <summary>
		/// delete history table entries (on logoff separated into active connection and all), visits table gets cleared completely
		/// </summary>
		/// <param name="onlyForActiveConnection"></param>
		/// <returns></returns>
		public static async Task<bool> DeleteHistory(bool onlyForActiveConnection = true, bool includeRecents = false)
		{
			// With onlyForActiveConnection false the whole Visits table is emptied, otherwise only
			// visits of the active connection. Both paths then drop Urls and Nodes rows no longer
			// referenced and reset every VisitCount to 0; 6000 deleted visits trigger the vacuum,
			// 5000 do not.
			using (new Footprint<Runtime>(null, " onlyForActiveConnection: ", onlyForActiveConnection, "; includeRecents: ", includeRecents))
			{
				bool retVal = true;

				if (!onlyForActiveConnection)
				{
					// Counted before the delete, because DeleteFromTable reports only success, not
					// a row count.
					int countOfVisits = SqliteWrapper.Instance.Visits.GetCountOfRecords();
					retVal &= await SqliteWrapper.Instance.DeleteFromTable(SqliteWrapper.Instance.Visits.Table);
					if (retVal)
					{
						Log<Runtime>.Verbose($"Succesfully deleted {countOfVisits} records from Visits table.");
					}
					else
					{
						Log<Runtime>.Warn("Something went wrong.Error while deleting records from Visits table, no records were deleted.");
					}
					int countOfDeleted = await SqliteWrapper.Instance.Urls.DeleteUnusedRecords();
					Log<Runtime>.Verbose($"Succesfully deleted {countOfDeleted} unused urls records.");
					countOfDeleted = await SqliteWrapper.Instance.Nodes.DeleteUnusedRecords();
					Log<Runtime>.Verbose($"Succesfully deleted {countOfDeleted} unused nodes records.");

					int countOfUpdated = await SqliteWrapper.Instance.Urls.ResetVisitCount();
					Log<Runtime>.Verbose($"Reset VisitCount to 0 in {countOfUpdated} existing Url records.");

					// execute vacuum to free memory and reorganize DB structure, but only if there were more than 5.000 visit records deleted
					if (countOfVisits > 5000)
					{
						Log<Runtime>.Verbose("As more than 5000 visit records are deleted, we execute vacuum to free memory and reorganize DB structure.");
						await SqliteWrapper.Instance.ExecuteVacuum();
					}
				}
				else
				{
					// This path gets back only a count, so retVal here can turn false only through
					// DeleteOldRecentFiles below.
					int countOfVisits = await SqliteWrapper.Instance.Visits.DeleteRecordsForActiveConnection();
					Log<Runtime>.Verbose($"Succesfully deleted {countOfVisits} records from Visits table.");
					int countOfDeleted = await SqliteWrapper.Instance.Urls.DeleteUnusedRecords();
					Log<Runtime>.Verbose($"Succesfully deleted {countOfDeleted} unused urls records.");
					countOfDeleted = await SqliteWrapper.Instance.Nodes.DeleteUnusedRecords();
					Log<Runtime>.Verbose($"Succesfully deleted {countOfDeleted} unused nodes records.");

					int countOfUpdated = await SqliteWrapper.Instance.Urls.ResetVisitCount();
					Log<Runtime>.Verbose($"Reset VisitCount to 0 in {countOfUpdated} existing Url records.");

					// execute vacuum to free memory and reorganize DB structure, but only if there were more than 5.000 visit records deleted
					if (countOfVisits > 5000)
					{
						Log<Runtime>.Verbose("As more than 5000 visit records are deleted, we execute vacuum to free memory and reorganize DB structure.");
						await SqliteWrapper.Instance.ExecuteVacuum();
					}
				}

				// CLEAR is fired whatever the delete results were.
				FireHistoryChangedEvent(TransactionType.CLEAR);

				if (includeRecents)
				{
					// The recents folder is removed only on request, as ClearOnLogOff does.
					retVal &= DeleteOldRecentFiles();
				}

				return retVal;
			}
		}

		/// <summary>
		/// Call housekeeping for expired history entries.
		/// Clean up visits and urls table as well as all unused nodes.
		/// </summary>
		public static async Task<int> CleanUpExpiredEntries(bool includeReferencedUrls = true)
		{
			// Derives the cutoff from the configured retention, e.g. 30 days at noon gives noon 30
			// days earlier, and also stores it in MaxHistoryLocalDateTime, which
			// AddOrChangeHistory uses to refuse older visits. The Urls cleanup must follow the
			// visits cleanup and precede the Nodes cleanup, since each step leaves rows
			// unreferenced for the next. The return value sums all three counts.
			using (new Footprint())
			{
				int summaryOfDeletedRecords = 0;
				_retentionTime = CfgSingleProperty.Get<int>(CfgEnums.HIST_OPT_RETENTION_TIME);
				MaxHistoryLocalDateTime = DateTime.Now.AddDays(_retentionTime * -1);

				Log<Runtime>.Verbose($"HistoryManager: current max retention time = {_retentionTime} days => MaxHistoryDateTime: {MaxHistoryLocalDateTime.Date}");

				//Clean up Visits table by deleting all records older than MaxHistoryLocalDateTime
				int tempDeleteRetVal = await SqliteWrapper.Instance.Visits.DeleteExpiredRecords(MaxHistoryLocalDateTime);
				Log<Runtime>.Verbose($"Succesfully deleted {tempDeleteRetVal} expired visits records.");
				summaryOfDeletedRecords += tempDeleteRetVal;

				if (includeReferencedUrls)
				{
					// Clean up urls table by deleting all entries not referenced by visit table by any url Id
					tempDeleteRetVal = await SqliteWrapper.Instance.Urls.DeleteUnusedRecords();
					Log<Runtime>.Verbose($"Succesfully deleted {tempDeleteRetVal} unused urls records.");
					summaryOfDeletedRecords += tempDeleteRetVal;

					// Clean up nodes table by deleting all entries not referenced by url table by any node Id
					tempDeleteRetVal = await SqliteWrapper.Instance.Nodes.DeleteUnusedRecords();
					Log<Runtime>.Verbose($"Succesfully deleted {tempDeleteRetVal} unused nodes records.");
					summaryOfDeletedRecords += tempDeleteRetVal;
				}

				Log<Runtime>.Verbose($"In summary {summaryOfDeletedRecords} records were deleted from the database tables.");

				// execute vacuum to free memory and reorganize DB structure, but only if there were more than 10.000 records deleted
				if (summaryOfDeletedRecords > 10000)
				{
					Log<Runtime>.Verbose("As more than 10000 records are deleted, we execute vacuum to free memory and reorganize DB structure.");
					await SqliteWrapper.Instance.ExecuteVacuum();
				}

				return summaryOfDeletedRecords;
			}
		}

		/// <summary>
		/// Changes only the in-memory mode and fires UPDATE only when it differs, so list views
		/// reload; stored history is not touched here, and CLEAR_ON_CLOSING acts later in
		/// ClearOnLogOff.
		/// </summary>
		public static void UpdateHistoryMode(RecentsMode historyMode)
		{
			using (new Footprint<Runtime>(null, " new historyMode: ", historyMode))
			{
				if (historyMode != _historyMode)
				{
					_historyMode = historyMode;
					if (_historyMode == RecentsMode.REMEMBER)
					{
						Log.Verbose("User changed the history mode to Remember => since now all navigation content is been recorded to the Visits URL again");
					}
					if (_historyMode == RecentsMode.NEVER_REMEMBER)
					{
						Log.Verbose("User changed the history mode to NeverRemember => since now no new entries should be persisted");
					}
					if (_historyMode == RecentsMode.CLEAR_ON_CLOSING)
					{
						Log.Verbose("User changed the history mode to ClearOnClosing => change nothing, but clear 'complete' history every time the user logs off.");
					}
					FireHistoryChangedEvent(TransactionType.UPDATE);
				}
			}
		}

		/// <summary>
		/// Runs the full clear only in CLEAR_ON_CLOSING mode: visits of every connection, unused
		/// URLs and nodes, and the recents folder.
		/// </summary>
		public static async Task ClearOnLogOff()
		{
			if (_historyMode == RecentsMode.CLEAR_ON_CLOSING)
			{
				Log.Verbose("History mode is Clear on Logoff => delete all existing history entries and recent files when closing the last shell window");
				await DeleteHistory(false, true);
			}
		}

		/// <summary>
		/// Builds the comma-separated key used to find an existing Urls record. After session
		/// parameters are removed and the URL is trimmed, SAPGUI URLs become the prefix plus each
		/// set SapguiUrl field; other absolute URLs become host and path followed by the values,
		/// not keys, of query and fragment parameters, leaving out keys containing "sap-" and
		/// values starting with "http". An empty url gives an empty string.
		/// </summary>
		public static string GetProofSampleFromUrl(string url, CanvasAppType canvasAppType, string postBody)
		{
			string proofSample = "";
			if (!url.IsSet())
			{
				return proofSample;
			}

			UrlTools.RemoveSessionParams(ref url);
			UrlTools.TrimUrl(ref url);
			proofSample = url;

			if (canvasAppType == CanvasAppType.SAPGUI)
			{
				SapguiUrl sapguiUrl = new SapguiUrl(url);
				proofSample = ProofSamplePrefixGui;
				if (sapguiUrl.SystemId.IsSet())
				{
					proofSample += "sysid=" + sapguiUrl.SystemId + ",";
				}
				if (sapguiUrl.LoginGroup.IsSet())
				{
					proofSample += "loginGroup=" + sapguiUrl.LoginGroup + ",";
				}
				if (sapguiUrl.MessageServer.IsSet())
				{
					proofSample += "messageServer=" + sapguiUrl.MessageServer + ",";
				}
				if (sapguiUrl.RfcHostName.IsSet())
				{
					proofSample += "rfcHostName=" + sapguiUrl.RfcHostName + ",";
				}
				if (sapguiUrl.ConnectString.IsSet())
				{
					proofSample += "connectString=" + sapguiUrl.ConnectString + ",";
				}
				if (sapguiUrl.Transaction.IsSet())
				{
					proofSample += "transaction=" + sapguiUrl.Transaction + ",";
				}

				proofSample = proofSample.TrimEnd(',');
			}
			else
			{
				string reduceUrl = "";
				if (url.Contains("#"))
				{
					int startOfFragment = url.IndexOf("#");
					if (startOfFragment > 0)
					{
						int endOfFragment = url.IndexOfAny(new char[] { '&', '?' }, startOfFragment);
						if (endOfFragment > 0)
						{
							reduceUrl = url.Substring(startOfFragment, endOfFragment - startOfFragment);
						}
						else
						{
							reduceUrl = url.Substring(startOfFragment);
						}
					}
				}
				// Only well-formed absolute URLs are reduced; otherwise the trimmed URL itself
				// stays the sample, still with reduceUrl prepended when present.
				if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
				{
					if (postBody.IsSet() && !proofSample.Contains(postBody))
					{
						postBody = postBody.TrimEnd('&');
						proofSample += proofSample.Contains("?") ? "&" + postBody : "?" + postBody;
					}
					Uri uri = new Uri(proofSample);
					// Keeps scheme, authority and path and drops query and fragment; the parameter
					// values are added back below.
					proofSample = uri.GetLeftPart(UriPartial.Path) + ",";
					NameValueCollection queryCollection = HttpUtility.ParseQueryString(uri.Query);
					// Parameters in the fragment after its first '?' count too, but only if that
					// part contains '='.
					if (uri.Fragment.IsSet() && uri.Fragment.Contains("?"))
					{
						int index = uri.Fragment.IndexOf('?');
						if (index >= 0)
						{
							string tempFragment = uri.Fragment.Substring(index + 1);
							if (tempFragment.Contains("="))
							{
								NameValueCollection fragmentCollection = HttpUtility.ParseQueryString(tempFragment);
								queryCollection.Add(fragmentCollection);
							}
						}
					}
					foreach (string key in queryCollection.Keys)
					{
						if (key.IsSet() && !key.ToLower().Contains("sap-") && queryCollection[key].IsSet() && !queryCollection[key].ToLower().StartsWith("http"))
						{
							proofSample += queryCollection[key] + ",";
						}
					}

					// Removing the scheme makes http and https forms of the same address give the
					// same sample.
					int positionOfProtocol = proofSample.IndexOf("://");
					if (positionOfProtocol != -1)
					{
						proofSample = proofSample.Substring(positionOfProtocol + 3);
					}

					proofSample = proofSample.TrimEnd(',');
					proofSample = proofSample.TrimEnd('/');
				}

				if (reduceUrl.IsSet())
				{
					proofSample = reduceUrl + "," + proofSample;
				}
			}

			proofSample = proofSample.UrlDecode();

			return proofSample;
		}

		/// <summary>
		/// Calculates all values which are used for storing history entries
		/// </summary>
		/// <param name="node"></param>
		/// <param name="startUrl"></param>
		private static async Task<HistoryEntry> AdaptHistoryEntry(HistoryEntry historyEntry, Node node, string startUrl)
		{
			// Picks the URL to store for a node. Nodes whose ids lack the listed prefixes and
			// whose connection type isn't NONE take the URL of the backend's copy of the node;
			// otherwise the node's own URL is used with session parameters removed. A start URL
			// containing the FLP transaction-view prefix or a '#' replaces that URL and sets the
			// type to ICFUI5Canvas_OTHERS; other start URLs are not stored.
			Node backendNode = null;
			if (!node.Id.StartsWith("QL:") && !node.Id.StartsWith("OBN:") && !node.Id.StartsWith("mutable#") &&
				!node.Id.StartsWith("SYNTH:") && node.Connection.Type != ConnectionType.NONE && node.Connection != null)
			{
				backendNode = await node.Connection.Backend.FindNode(node.Id);
			}

			string adaptedUrl = node.Url;
			if (backendNode != null)
			{
				adaptedUrl = backendNode.Url;
			}
			else
			{
				UrlTools.RemoveSessionParams(ref adaptedUrl);
			}
			UrlTools.TrimUrl(ref adaptedUrl);
			UrlTools.TrimUrl(ref startUrl);

			if (startUrl.IsSet())
			{
				// important for ui5 history entries, since the kind of json we have have to persist for reproduction is encoded into the URL
				if ((startUrl.Contains(FlpUtil.EpFlpTransactionViewPrefix) || startUrl.Contains("#")))
				{
					historyEntry.AppType = CanvasAppType.ICFUI5Canvas_OTHERS;
					// startUrl is known to be set here, so it always wins over the node URL.
					adaptedUrl = startUrl.IsSet() ? startUrl : adaptedUrl;
				}
			}

			// Dynamic parameters are stripped before the proof sample and the stored Url are
			// derived, so both ignore them.
			UrlTools.RemoveDynamicParams(ref adaptedUrl);
			// The proof sample uses the node's app type, while the hidden state below uses the
			// entry's possibly changed type.
			string proofSample = GetProofSampleFromUrl(adaptedUrl, node.CanvAppType, historyEntry.Postbody);
			historyEntry.Hidden = GetHiddenState(adaptedUrl, proofSample, historyEntry.AppType, historyEntry.NodeId);
			// Unbound marks entries whose node connection has type NONE.
			historyEntry.Unbound = (node.Connection.Type == ConnectionType.NONE);
			historyEntry.Url = adaptedUrl;
			historyEntry.ProofSample = proofSample;

			return historyEntry;
		}

		internal static bool GetHiddenState(string url, string proofSample, CanvasAppType canvasType, string nodeId)
		{
			if (!url.IsSet() || proofSample == null || nodeId == null)
			{
				return true;
			}
			if (url.ToLower().StartsWith("res://nwbc.exe"))
			{
				return true;
			}
			// hide sapgui urls which contain S000
			if (canvasType == CanvasAppType.SAPGUI && proofSample.Contains("transaction=S000"))
			{
				return true;
			}
			if (canvasType == CanvasAppType.WebView2)
			{
				return true;
			}
			if (nodeId == "__EMPTY_GUI_PAGE__")
			{
				return true;
			}
			if (!IsValidPort(url))
			{
				SqliteTrace.Write("HistoryManager: Set hidden state of URL to true, as it contains no valid port => " + url);
				return true;
			}

			return false;
		}

		internal static bool IsValidPort(string url)
		{
			Uri uri;
			if (Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsDefaultPort && uri.Port == 0)
			{
				SqliteTrace.Write("HistoryManager: Set hidden state of URL to true, as it contains no valid port => " + url);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes one entry in order: the Urls record, then the Nodes record keyed by its id, then
		/// the visit. Returns the visit write result, so false when the URL step fails or when no
		/// recent visit exists and the entry is older than MaxHistoryLocalDateTime.
		/// </summary>
		internal static async Task<bool> AddOrChangeHistory(HistoryEntry historyEntry)
		{
			// The footprint exists only while SQLite tracing is on; using accepts the null
			// otherwise.
			using (SqliteTrace.EnableSqliteTrace ? new Footprint<Sqlite>() : null)
			{
				bool retVal = false;
				UrlsRecord urlRecord = await HandleHistoryUrl(historyEntry);
				if (urlRecord != null)
				{
					await HandleHistoryNode(historyEntry, urlRecord.Id);

					// in order to validate if a new visits entry is needed, which would represent a new event in the visits table
					IList<VisitsRecord> visitsForUrl = await SqliteWrapper.Instance.Visits.GetSortedVisitsForUrl(urlRecord.Id, "Timestamp", true);

					// Trace: last visit 10:00:00, new entry 10:01:30 gives a bound of 09:59:30, so
					// the old row moves to 10:01:30; a new entry at 10:03:00 gives 10:01:00, the
					// old row is not newer, and a new row is inserted. The first element is
					// treated as the latest visit.
					if (visitsForUrl.Count >= 1 && visitsForUrl[0].Timestamp > historyEntry.Timestamp.AddMinutes(-2))
					{
						// if a new event would happen within two minutes just update the existing visits record
						Log<Runtime>.Verbose("Skip new visit entry, as the last visit was less than 2 minutes. Just update the timestamp of the existing record");
						VisitsRecord lastVisitsRecord = visitsForUrl[0];
						lastVisitsRecord.Timestamp = historyEntry.Timestamp;
						retVal = await SqliteWrapper.Instance.Visits.Update(lastVisitsRecord, true);
					}
					else if (historyEntry.Timestamp >= MaxHistoryLocalDateTime)
					{
						Log<Runtime>.Verbose($"New visit record with timestamp will be written into Visits table for url with ID {urlRecord.Id}.");
						VisitsRecord visitEntry = new VisitsRecord { UrlId = urlRecord.Id, Title = urlRecord.Title, Timestamp = historyEntry.Timestamp };
						retVal = await SqliteWrapper.Instance.Visits.Insert(visitEntry);
					}
				}
				return retVal;
			}
		}

		/// <summary>
		/// write new url record or update existing one
		/// </summary>
		/// <returns></returns>
		private static async Task<UrlsRecord> HandleHistoryUrl(HistoryEntry historyEntry)
		{
			// Returns the matching or newly inserted Urls record, or null when the write fails.
			// The lookup passes true to restrict matching except for entries that are both
			// migrated and unbound, which pass false.
			UrlsRecord urlRecord = null;
			bool activeConnectionAndUseUnbound = historyEntry.Migrate && historyEntry.Unbound ? false : true;
			urlRecord = await TryGetExistingUrlRecord(historyEntry.Url, historyEntry.ProofSample, historyEntry.AppType, activeConnectionAndUseUnbound);
			if (urlRecord == null)
			{
				// New records start without a favicon (-1) and with an empty postbody unless the
				// entry carries one.
				urlRecord = new UrlsRecord
				{
					UserId = SqliteWrapper.Instance.ActiveUserId,
					ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
					FavIconId = -1,
					Url = historyEntry.Url,
					Title = historyEntry.Title,
					CanvasAppType = historyEntry.AppType.ToString(),
					Hidden = historyEntry.Hidden,
					Unbound = historyEntry.Unbound,
					VisitCount = historyEntry.VisitCount,
					ProofSample = historyEntry.ProofSample,
					Postbody = "",
					SystemInfo = historyEntry.SystemInfo,
					Param = "",
					Timestamp = historyEntry.Timestamp
				};
				if (historyEntry.Postbody.IsSet())
				{
					// The postbody is passed to RemoveSessionParams as the query of a full URL,
					// and the prefix is cut off again by its length, so only the processed
					// parameters are stored.
					string baseUrl = "http://dummy/dummy?";
					string url = baseUrl + historyEntry.Postbody;
					UrlTools.RemoveSessionParams(ref url);
					url = url.Substring(baseUrl.Length);
					urlRecord.Postbody = url;
				}

				Log<Runtime>.Verbose("New URL will be written into Urls table.");

				bool retVal = await SqliteWrapper.Instance.Urls.Insert(urlRecord);

				// if for any reason the insert operation fails (e.g. because url entry was inserted in another thread) set Url record to null
				urlRecord = retVal ? urlRecord : null;
			}
			else
			{
				// update time and visit count entry only if visit was more than 5 seconds ago, as there can be many events in a very short time
				DateTime time = urlRecord.Timestamp.AddSeconds(5);
				// A record stamped 10:00:00 counts a visit at 10:00:06 but not one at 10:00:03.
				if (DateTime.Now > time)
				{
					SqliteTrace.Write("Increment visit count of existing URL record.");
					if (urlRecord.Hidden != historyEntry.Hidden)
					{
						urlRecord.Hidden = historyEntry.Hidden;
					}
					urlRecord.VisitCount++;
				}
				else
				{
					// Within five seconds the count stays, but URL, title, hidden state and
					// postbody follow the newer entry; Unbound can only turn on here, never off.
					SqliteTrace.Write("Skip visit count, as the last visit was less than 5 seconds.");
					if (urlRecord.Url != historyEntry.Url)
					{
						urlRecord.Url = historyEntry.Url;
					}
					if (urlRecord.Title != historyEntry.Title)
					{
						urlRecord.Title = historyEntry.Title;
					}
					if (!urlRecord.Unbound && historyEntry.Unbound)
					{
						urlRecord.Unbound = true;
					}
					if (urlRecord.Hidden != historyEntry.Hidden)
					{
						urlRecord.Hidden = historyEntry.Hidden;
					}
					if (urlRecord.Postbody != historyEntry.Postbody)
					{
						string baseUrl = "http://dummy/dummy?";
						string url = baseUrl + historyEntry.Postbody;
						UrlTools.RemoveSessionParams(ref url);
						url = url.Substring(baseUrl.Length);
						urlRecord.Postbody = url;
					}
					// if the history entry gets migrated, we also have to add the visit count
					if (historyEntry.Migrate)
					{
						// Migrated entries carry their own count, which is added on top.
						urlRecord.VisitCount = urlRecord.VisitCount + historyEntry.VisitCount;
					}
				}

				bool retVal = await SqliteWrapper.Instance.Urls.Update(urlRecord, true);

				// if for any reason the update operation fails set Url record to null to fire no history changed event at the end
				urlRecord = retVal ? urlRecord : null;
			}
			return urlRecord;
		}

		/// <summary>
		/// Returns the first record sharing the proof sample that also passes AreEqualUrls, or
		/// null; an empty url or sample returns null without querying.
		/// </summary>
		public static async Task<UrlsRecord> TryGetExistingUrlRecord(string newUrl, string proofSample, CanvasAppType currentAppType, bool activeConnectionAndUnbound = true)
		{
			UrlsRecord existingUrlRecord = null;
			if (newUrl.IsSet() && proofSample.IsSet())
			{
				IList<UrlsRecord> existingEntriesWithProofSample = await SqliteWrapper.Instance.Urls.GetRecordForProofSample(proofSample, activeConnectionAndUnbound);
				foreach (UrlsRecord recordWithPotentialEqualUrl in existingEntriesWithProofSample)
				{
					if (AreEqualUrls(recordWithPotentialEqualUrl, newUrl, currentAppType))
					{
						existingUrlRecord = recordWithPotentialEqualUrl;
						break;
					}
				}
			}
			return existingUrlRecord;
		}

		/// <summary>
		/// Decides whether a stored record and a new URL are the same address; app types must match
		/// by name. Well-formed absolute URLs are compared case-insensitively, ignoring scheme and
		/// trailing '/', with every old query key present in the new URL with the same value (extra
		/// new keys are allowed) and identical fragments. WebView2 URLs that are not well-formed
		/// are compared exactly; other cases return false.
		/// </summary>
		public static bool AreEqualUrls(UrlsRecord existingRecord, string newHistoryUrl, CanvasAppType currentAppType)
		{
			if (existingRecord.CanvasAppType == currentAppType.ToString())
			{
				if (Uri.IsWellFormedUriString(existingRecord.Url, UriKind.Absolute) && Uri.IsWellFormedUriString(newHistoryUrl, UriKind.Absolute))
				{
					string oldUrl = existingRecord.Url.ToLower();
					string newUrl = newHistoryUrl.ToLower();

					if (currentAppType == CanvasAppType.SAPGUI)
					{
						// For SAPGUI the four characters after "~service=" become "0000", e.g.
						// "~service=3200" turns into "~service=0000", so URLs differing only there
						// match.
						int pos = oldUrl.IndexOf("~service=");
						if (pos > -1)
						{
							string transVersion = oldUrl.Substring(pos + 9, 4);
							oldUrl = oldUrl.Replace(transVersion, "0000");
						}
						pos = newUrl.IndexOf("~service=");
						if (pos > -1)
						{
							string transVersion = newUrl.Substring(pos + 9, 4);
							newUrl = newUrl.Replace(transVersion, "0000");
						}
					}

					UrlTools.RemoveDynamicParams(ref oldUrl);
					UrlTools.RemoveDynamicParams(ref newUrl);
					UrlTools.TrimUrl(ref oldUrl);
					UrlTools.TrimUrl(ref newUrl);
					oldUrl = oldUrl.UrlDecode();
					newUrl = newUrl.UrlDecode();
					// The Uri objects are built from the lowercased, cleaned strings, so path,
					// query and fragment comparisons all see that form.
					Uri old = new Uri(oldUrl, UriKind.Absolute);
					Uri newOne = new Uri(newUrl, UriKind.Absolute);
					string oldPath =  old.GetLeftPart(UriPartial.Path);
					string newPath = newOne.GetLeftPart(UriPartial.Path);
					int positionOfProtocol = oldPath.IndexOf("://");
					if (positionOfProtocol != -1)
					{
						oldPath = oldPath.Substring(positionOfProtocol + 3);
					}
					oldPath = oldPath.TrimEnd('/');
					positionOfProtocol = newPath.IndexOf("://");
					if (positionOfProtocol != -1)
					{
						newPath = newPath.Substring(positionOfProtocol + 3);
					}
					newPath = newPath.TrimEnd('/');
					// now the base URL is getting compared
					if (oldPath == newPath)
					{
						// if base is ok, we have to compare query params, only key/value pairs have to match, order is irrelevant
						NameValueCollection oldUriQuery = HttpUtility.ParseQueryString(old.Query);
						NameValueCollection newUriQuery = HttpUtility.ParseQueryString(newOne.Query);
						// Iterating a NameValueCollection yields its keys.
						foreach (string oldKey in oldUriQuery)
						{
							if (!newUriQuery.AllKeys.Contains(oldKey))
							{
								return false;
							}
							if (oldUriQuery[oldKey] != newUriQuery[oldKey])
							{
								return false;
							}
						}
						// Fragments are taken from the cleaned strings, from the first '#' to the
						// end; a '#' at index 0 yields no fragment.
						string oldFragment = "";
						int fragmentPosition = oldUrl.IndexOf('#');
						if (fragmentPosition > 0)
						{
							oldFragment = oldUrl.Substring(fragmentPosition);
						}
						string newFragment = "";
						fragmentPosition = newUrl.IndexOf('#');
						if (fragmentPosition > 0)
						{
							newFragment = newUrl.Substring(fragmentPosition);
						}
						if (oldFragment != newFragment)
						{
							return false;
						}
						return true;
					}
				}
				else if(currentAppType == CanvasAppType.WebView2)
				{
					// for webview use a simple comparison
					if (existingRecord.Url == newHistoryUrl)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// write new node record or update existing one
		/// </summary>
		/// <returns></returns>
		private static async Task<bool> HandleHistoryNode(HistoryEntry historyEntry, long urlId)
		{
			// Keeps one Nodes record per URL id: inserts one when none exists, otherwise points it
			// at urlId and overwrites its node id with the entry's. Returns the write result.
			bool retVal = false;
			NodesRecord nodeRecord = await SqliteWrapper.Instance.Nodes.GetRecordForNode(urlId, false, false);
			if (nodeRecord == null)
			{
				NodesRecord newNodeRecord = new NodesRecord(urlId, historyEntry.NodeId)
				{
					UserId = SqliteWrapper.Instance.ActiveUserId,
					ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
					Unbound = historyEntry.Unbound,
					Timestamp = historyEntry.Timestamp
				};
				bool success = await SqliteWrapper.Instance.Nodes.Insert(newNodeRecord);
				retVal = success;
			}
			else
			{
				// regarding default row history we have to make sure that updated entries persisted under its base_id (default)
				if (nodeRecord.NodeId != historyEntry.NodeId)
				{
					Log<Sqlite>.Verbose("Existing node id " + nodeRecord.NodeId + " is different to new node id " + historyEntry.NodeId + ". Node ID will be overwritten.");
					nodeRecord.NodeId = historyEntry.NodeId;
				}
				nodeRecord.UrlId = urlId;
				bool success = await SqliteWrapper.Instance.Nodes.Update(nodeRecord, true);
				retVal = success;
			}
			return retVal;
		}

		/// <summary>
		/// Update or insert url record for non-CoF URLs without node ID
		/// </summary>
		/// <param name="newUrlRecord"></param>
		/// <param name="nodeId"></param>
		/// <returns></returns>
		public static async Task<UrlsRecord> TryAddUrl(UrlsRecord newUrlRecord, string nodeId, bool ignoreActiveConnection = false)
		{
			// Stores a URL given without a history node, deriving proof sample and hidden state as
			// the history path does; matching is limited to the active connection unless
			// ignoreActiveConnection is true. Enum.Parse throws when CanvasAppType is not an enum
			// member name. A new SAPGUI record gets SystemInfo "systemId,client" when both are
			// set; an existing record counts another visit only while hidden and takes over a
			// differing positive favicon id.
			CanvasAppType appType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), newUrlRecord.CanvasAppType);
			string proofSample = GetProofSampleFromUrl(newUrlRecord.Url, appType, newUrlRecord.Postbody);
			newUrlRecord.ProofSample = proofSample;
			bool hidden = GetHiddenState(newUrlRecord.Url, proofSample, appType, nodeId);
			newUrlRecord.Hidden = hidden;
			// Passing the field by ref lets RemoveDynamicParams rewrite the record's Url in place;
			// proof sample and hidden state above were derived before this.
			UrlTools.RemoveDynamicParams(ref newUrlRecord.Url);
			UrlsRecord urlRecord = await TryGetExistingUrlRecord(newUrlRecord.Url, proofSample, appType, !ignoreActiveConnection);
			if (urlRecord == null)
			{
				// if it is a sapgui URL add system info to the record
				newUrlRecord.SystemInfo = "";
				if (appType == CanvasAppType.SAPGUI)
				{
					SapguiUrl sapguiUrl = new SapguiUrl(newUrlRecord.Url);
					if (sapguiUrl.SystemId.IsSet() && sapguiUrl.Client.IsSet())
					{
						newUrlRecord.SystemInfo = sapguiUrl.SystemId + "," + sapguiUrl.Client;
					}
				}

				Log<Runtime>.Verbose("New URL will be written into Urls table.");

				await SqliteWrapper.Instance.Urls.Insert(newUrlRecord);
				urlRecord = newUrlRecord;
			}
			else
			{
				if (urlRecord.Hidden)
				{
					urlRecord.VisitCount++;
					await SqliteWrapper.Instance.Urls.Update(urlRecord, true);
				}

				// The favicon change is announced directly, without the sync timer that
				// FireHistoryChangedEvent starts.
				if (newUrlRecord.FavIconId > 0 && urlRecord.FavIconId != newUrlRecord.FavIconId)
				{
					urlRecord.FavIconId = newUrlRecord.FavIconId;
					await SqliteWrapper.Instance.Urls.Update(urlRecord, true);
					FavIconChanged?.Invoke(urlRecord.Id);
					HistoryChanged?.Invoke(TransactionType.UPDATE);
				}
			}
			return urlRecord;
		}

		/// <summary>
		/// hold history entry in memory since no connection exists / user not logged in yet
		/// </summary>
		private static void QueueHistoryEntry(HistoryEntry historyEntry)
		{
			// Creates the dictionary if Init has not run. A URL already queued keeps its first
			// entry and only takes the newer title, so timestamp and postbody stay those of the
			// first visit.
			if (_queuedHistoryEntries == null)
			{
				_queuedHistoryEntries = new Dictionary<string, HistoryEntry>();
			}
			if (!_queuedHistoryEntries.ContainsKey(historyEntry.Url))
			{
				_queuedHistoryEntries.Add(historyEntry.Url, historyEntry);
			}
			else
			{
				// the entry will be already in the stack, so adjust the title and keep the entry
				_queuedHistoryEntries[historyEntry.Url].Title = historyEntry.Title;
			}
		}

		/// <summary>
		/// called when the connection is established or login was successful => write all queued entries to sqlite DB
		/// </summary>
		private static void ProcessHistoryStack()
		{
			// Starts AddOrChangeHistory for each queued entry without awaiting it, then empties
			// the queue; unlike CreateHistoryEntry, no HistoryChanged event follows. An empty
			// queue makes this a no-op.
			if (_queuedHistoryEntries.Count > 0)
			{
				foreach (HistoryEntry historyEntry in _queuedHistoryEntries.Values)
				{
					if (historyEntry != null)
					{
						AddOrChangeHistory(historyEntry);
					}
				}
				_queuedHistoryEntries.Clear();
			}
		}

		/// <summary>
		/// Check connection_id and user_id. If not initialized create a new one or find the existing one in database.
		/// </summary>
		internal static async Task CheckActiveIds()
		{
			// Returns at once when both ids are positive. Otherwise, with an active connection
			// whose landscape GUID, client and current user are all set, it inserts a connection
			// record and a user record for whichever active id is still negative.
			if (SqliteWrapper.Instance.ActiveConnectionId > 0 && SqliteWrapper.Instance.ActiveUserId > 0)
			{
				return;
			}
			Connection activeConnection = RuntimeServices.Connections.ActiveConnection;
			if (activeConnection != null && ((ILandscapeItem)activeConnection.LandscapeService).GUID.IsSet() && activeConnection.Client.IsSet() && activeConnection.CurrentUser.IsSet())
			{
				if (SqliteWrapper.Instance.ActiveConnectionId < 0)
				{
					await SqliteWrapper.Instance.Connections.Insert(new ConnectionsRecord(((ILandscapeItem)activeConnection.LandscapeService).GUID, activeConnection.Name, activeConnection.Client, activeConnection.Type.ToString()));
				}
				if (SqliteWrapper.Instance.ActiveUserId < 0)
				{
					await SqliteWrapper.Instance.Users.Insert(new UsersRecord(activeConnection.CurrentUser));
				}
			}
		}

		/// <summary>
		/// Raised by SqliteWrapper; each state change attempts to flush the queue.
		/// </summary>
		private static void OnConnectionStateChanged()
		{
			ProcessHistoryStack();
		}

		/// <summary>
		/// Runs on a thread-pool thread 2 s after the first pending change; stopping first keeps
		/// the timer from repeating, and clearing the flag lets the next change open a new window.
		/// </summary>
		private static void OnProcAgentSyncBufferTimer(object sender, ElapsedEventArgs e)
		{
			_timerProcAgentSyncBuffer.Stop();
			if (_callSyncData)
			{
				_callSyncData = false;
				SqliteTrace.Write("Send SyncDataNeeded command to ProcessAgent (only once every 2 seconds)");
				RuntimeServices.UiCallbacks?.CallProcAgentToSyncData(DataSource.HISTORY);
			}
		}

		/// <summary>
		/// Changes at 0 s, 0.5 s and 1.5 s set the flag and start the timer once; at 2 s a single
		/// sync request for DataSource.HISTORY goes out.
		/// </summary>
		private static void CallProcAgentToSyncData()
		{
			if (!_callSyncData)
			{
				_callSyncData = true;
				_timerProcAgentSyncBuffer.Start();
			}
		}

		/// <summary>
		/// Local subscribers hear of the change at once, while the process agent is asked to sync
		/// only through the debounce.
		/// </summary>
		private static void FireHistoryChangedEvent(TransactionType type)
		{
			SqliteTrace.Write("HistoryManager: Invoke history changed event.");
			HistoryChanged?.Invoke(type);
			CallProcAgentToSyncData();
		}

		private static bool IsValidHistoryUrl(string url)
		{
			if (!url.IsSet())
			{
				return false;
			}
			if (!IsValidPort(url))
			{
				return false;
			}
			if (url.StartsWith("http://") || url.StartsWith("https://"))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Gate for CreateHistoryEntry; each rejection is logged with its reason. A connection id
		/// of 0 passes.
		/// </summary>
		private static bool IsValidHistoryEntry(Node node, string startUrl)
		{
			if (node == null)
			{
				Log.Verbose("Skip history entry: Node is null");
				return false;
			}
			if (!IsValidHistoryUrl(startUrl))
			{
				Log.Verbose("Skip history entry: Url is not valid => " + startUrl);
				return false;
			}
			if (SqliteWrapper.Instance.ActiveConnectionId < 0)
			{
				Log<Runtime>.Verbose("Skip history entry: No active connection available");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns true when the folder is gone afterwards, including when it never existed; any
		/// exception is logged and gives false.
		/// </summary>
		private static bool DeleteOldRecentFiles()
		{
			using (new Footprint())
			{
				try
				{
					string recentsFolder = _recentsFolderPath;
					// Checks if the directory already exists.
					if (Directory.Exists(recentsFolder))
					{
						// delete recursively folder with all files
						Directory.Delete(recentsFolder, true);
					}
					return true;
				}
				catch (Exception e)
				{
					// Catch the exception and log.
					Log.LogException(e, "Delete recent files");
				}
				return false;
			}
		}

		/// <summary>
		/// Maps a pattern to an inclusive local-time range ending at 23:59:59. With today as day D:
		/// Today is D, Yesterday is D-1, LastWeek runs from D-7 at midnight to the end of D, Older
		/// from ten years back to the end of D-8, and None from ten years back to the end of D, so
		/// LastWeek and Older share no day.
		/// </summary>
		private static void GetDatesFromPattern(HistoryDatePattern datePattern, out DateTime startDate, out DateTime endDate)
		{
			DateTime today = DateTime.Today;
			if (datePattern == HistoryDatePattern.Today)
			{
				startDate = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0);
				endDate = new DateTime(today.Year, today.Month, today.Day, 23, 59, 59);
			}
			else if (datePattern == HistoryDatePattern.Yesterday)
			{
				DateTime dateValue = DateTime.Today.AddDays(-1);
				startDate = new DateTime(dateValue.Year, dateValue.Month, dateValue.Day, 0, 0, 0);
				endDate = new DateTime(dateValue.Year, dateValue.Month, dateValue.Day, 23, 59, 59);
			}
			else if (datePattern == HistoryDatePattern.LastWeek)
			{
				DateTime dateValue = DateTime.Today.AddDays(-7);
				startDate = new DateTime(dateValue.Year, dateValue.Month, dateValue.Day, 0, 0, 0);
				endDate = new DateTime(today.Year, today.Month, today.Day, 23, 59, 59);
			}
			else if (datePattern == HistoryDatePattern.Older)
			{
				DateTime dateValue = DateTime.Today.AddDays(-8);
				startDate = DateTime.Today.AddYears(-10);
				endDate = new DateTime(dateValue.Year, dateValue.Month, dateValue.Day, 23, 59, 59);
			}
			else
			{
				startDate = DateTime.Today.AddYears(-10);
				endDate = new DateTime(today.Year, today.Month, today.Day, 23, 59, 59);
			}
		}

		/// <summary>
		/// Returns one item per URL, not per visit, for the active connection, ordered by the Urls
		/// Timestamp column as the query returns it, with limit passed through. RecordId is -1
		/// because no visit row stands behind the item, and postbody and system info stay unset.
		/// </summary>
		public static async Task<IList<HistoryItem>> GetRecentlyUsed(HistoryDatePattern datePattern = HistoryDatePattern.None, string searchPattern = "",
			bool includeUnbound = true, bool descending = true, long limit = 0)
		{
			using (new Footprint<Runtime>(null, " datePattern: ", datePattern, "; searchPattern: ", searchPattern))
			{
				List<HistoryItem> recentlyUsedItems = new List<HistoryItem>();
				List<UrlsRecord> urlList = new List<UrlsRecord>();
				if (_historyMode == RecentsMode.NEVER_REMEMBER) return recentlyUsedItems;

				GetDatesFromPattern(datePattern, out DateTime startDate, out DateTime endDate);
				if (datePattern == HistoryDatePattern.None)
				{
					urlList = (List<UrlsRecord>)await SqliteWrapper.Instance.Urls.GetSortedUrlsForActiveConnection(includeUnbound, searchPattern, orderByColumn:"Timestamp", 
						descending: descending, limit: limit);
				}
				else
				{
					urlList = (List<UrlsRecord>)await SqliteWrapper.Instance.Urls.GetSortedUrlsForActiveConnection(includeUnbound, searchPattern, startDate, endDate,
						orderByColumn: "Timestamp", descending: descending, limit: limit);
				}

				foreach (UrlsRecord urlData in urlList)
				{
					FavIconsRecord favIcon = await SqliteWrapper.Instance.FavIcons.GetRecordForId(urlData.FavIconId);
					HistoryItem record = new HistoryItem
					{
						RecordId = -1,
						UrlId = urlData.Id,
						Url = urlData.Url,
						Title = urlData.Title,
						FavIconBase64 = favIcon != null ? favIcon.Base64 : "",
						FavIconPath = favIcon != null ? favIcon.IsResourceKey ? favIcon.IconPath : "" : "",
						Type = urlData.CanvasAppType.IsSet() ? (CanvasAppType)Enum.Parse(typeof(CanvasAppType), urlData.CanvasAppType) : CanvasAppType.NONE,
						Timestamp = urlData.Timestamp
					};
					recentlyUsedItems.Add(record);
				}

				return recentlyUsedItems;
			}
		}

		/// <summary>
		/// Same as GetRecentlyUsed but ordered by VisitCount, which HandleHistoryUrl raises at most
		/// once per five seconds and DeleteHistory resets to 0.
		/// </summary>
		public static async Task<IList<HistoryItem>> GetFrequentlyUsed(HistoryDatePattern datePattern = HistoryDatePattern.None, string searchPattern = "",
			bool includeUnbound = true, bool descending = true, long limit = 0)
		{
			using (new Footprint<Runtime>(null, " datePattern: ", datePattern, "; searchPattern: ", searchPattern))
			{
				List<HistoryItem> frequentlyUsedItems = new List<HistoryItem>();
				List<UrlsRecord> urlList = new List<UrlsRecord>();
				if (_historyMode == RecentsMode.NEVER_REMEMBER) return frequentlyUsedItems;

				GetDatesFromPattern(datePattern, out DateTime startDate, out DateTime endDate);
				if (datePattern == HistoryDatePattern.None)
				{
					urlList = (List<UrlsRecord>)await SqliteWrapper.Instance.Urls.GetSortedUrlsForActiveConnection(includeUnbound, searchPattern, orderByColumn: "VisitCount",
						descending: descending, limit: limit);
				}
				else
				{
					urlList = (List<UrlsRecord>)await SqliteWrapper.Instance.Urls.GetSortedUrlsForActiveConnection(includeUnbound, searchPattern, startDate, endDate,
						orderByColumn: "VisitCount", descending: descending, limit: limit);
				}

				foreach (UrlsRecord urlData in urlList)
				{
					FavIconsRecord favIcon = await SqliteWrapper.Instance.FavIcons.GetRecordForId(urlData.FavIconId);
					HistoryItem record = new HistoryItem
					{
						RecordId = -1,
						UrlId = urlData.Id,
						Url = urlData.Url,
						Title = urlData.Title,
						FavIconBase64 = favIcon != null ? favIcon.Base64 : "",
						FavIconPath = favIcon != null ? favIcon.IsResourceKey ? favIcon.IconPath : "" : "",
						Type = urlData.CanvasAppType.IsSet() ? (CanvasAppType)Enum.Parse(typeof(CanvasAppType), urlData.CanvasAppType) : CanvasAppType.NONE,
						Timestamp = urlData.Timestamp
					};
					frequentlyUsedItems.Add(record);
				}

				return frequentlyUsedItems;
			}
		}
		#endregion
	}
}
