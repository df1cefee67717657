/*
 * Keeps an in-memory list of search suggestions, newest first and capped at 1000, backed by the
 * SQLite suggestions table. The constructor starts loading the list in the background, and each
 * lookup or save first waits for that load and reloads if the static DeleteAllRecords has run
 * since. GetSuggestion returns the first case-insensitive prefix match and remembers it, so
 * CreateOrUpdateSuggestion can reuse that record when the same text is submitted; saving moves or
 * adds the record at the front, trims the list and writes the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.sqlite.DataRecords;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.runtime.implementation.history
{
    public class SuggestionsManager
    {
        internal DateTime LastTimeStamp;
        /// <summary>
        /// Match remembered by GetSuggestion for reuse on save; cleared on reload because it would
        /// point into the old list.
        /// </summary>
        internal SuggestionRecord LastSuggestion;
        /// <summary>
        /// Counts the calls of DeleteAllRecords, which has no instance; a manager that has loaded
        /// fewer of them reloads on its next lookup or save.
        /// </summary>
        private static int _recordsDeleted;
        private int _recordsDeletedLoaded;
        private readonly Task _loading;

        private List<SuggestionRecord> _suggestions = new List<SuggestionRecord>();

        private const int Maxcount = 1000;

        public SuggestionsManager()
        {
            SqliteWrapper.Instance.ConnectionStateChanged += OnConnectionStateChanged;

            // Loads in the background; lookups and saves wait for it.
            _recordsDeletedLoaded = _recordsDeleted;
            // Sampling the counter before the load starts means a DeleteAllRecords call during the
            // first load still triggers a reload afterwards.
            _loading = Task.Run (async () =>
            {
                _suggestions = await GetAllSuggestions();
            });
        }

        private void OnConnectionStateChanged ()
        {
        }

        /// <summary>
        /// Waits for the first load, and loads again once all records were deleted since.
        /// </summary>
        private async Task LoadSuggestions()
        {
            await _loading;
            if (_recordsDeletedLoaded != _recordsDeleted)
            {
                _recordsDeletedLoaded = _recordsDeleted;
                _suggestions = await GetAllSuggestions();
                LastSuggestion = null;
            }
        }

        public async Task<string> GetSuggestion(string input)
        {
            await LoadSuggestions();

            // The first match in list order wins, so recent entries beat older ones: with Sales
            // report ahead of sales order, input SAL returns Sales report.
            var lastSuggestion = _suggestions.FirstOrDefault(x => x.SuggestionValue.ToLower().StartsWith(input.ToLower()));
            if (lastSuggestion == null)
            {
                return null;
            }

            LastSuggestion = lastSuggestion;
            return lastSuggestion.SuggestionValue;
        }

        public async Task<bool> CreateOrUpdateSuggestion(string searchQuery)
        {
            SuggestionRecord record = null;

            // Waiting here means a save right after construction sees the loaded list and does not
            // add a second record for a stored query.
            await LoadSuggestions();

            // A repeated query typed without autocomplete finds its record in the list too.
            record = searchQuery.ToLower().Equals(LastSuggestion?.SuggestionValue.ToLower())
                ? LastSuggestion 
                : _suggestions.FirstOrDefault(x => x.SuggestionValue.ToLower().Equals(searchQuery.ToLower()));
            
            if (record == null)
            {
                record = new SuggestionRecord()
                {
                    SuggestionValue = searchQuery,
                    UserId = SqliteWrapper.Instance.ActiveUserId,
                    ConnectionId = SqliteWrapper.Instance.ActiveConnectionId,
                    Timestamp = DateTime.Now
                };

                // A new record has Id 0, which AddOrChangeSuggestionRecord takes as the sign to
                // insert rather than update.
                _suggestions.Insert(0, record);
            }
            else
            {
                record.Timestamp = DateTime.Now;

                // Removing and reinserting moves the reused record to the front, keeping the list
                // ordered by last use.
                _suggestions.Remove(record);
                _suggestions.Insert(0, record); 
            }

            // keep constantly the list at this size
            if (_suggestions.Count > Maxcount)
            {
                // Only the in-memory list is trimmed here; surplus rows in the table are deleted
                // on the next load. With 1001 entries, the one at index 1000, the oldest, is
                // dropped.
                _suggestions.RemoveRange(Maxcount, _suggestions.Count - Maxcount);
            }

            return await AddOrChangeSuggestionRecord(record);
        }

        private async Task<bool> DeleteSuggestionRecords(IEnumerable<SuggestionRecord> itemsToDelete)
        {
            bool result = true;
            foreach (var suggestionRecord in itemsToDelete)
            {
                // Every record is attempted even after a failure; the result is true only if all
                // deletions succeed.
                bool deleteResult = await SqliteWrapper.Instance.Suggestions.Delete("Id", suggestionRecord.Id);
                result = result && deleteResult;
            }
            return result;
        }

        public static async Task<bool> DeleteAllRecords()
        {
            var result = await SqliteWrapper.Instance.DeleteFromTable(SqliteWrapper.Instance.Suggestions.Table);
            // The counter goes up after the delete whatever its result, so every live manager
            // reloads on its next call.
            System.Threading.Interlocked.Increment(ref _recordsDeleted);
            return result;
        }

        private async Task<List<SuggestionRecord>> GetAllSuggestions()
        {
            using (new Footprint<Ambits.Runtime>("GetAllSuggestions"))
            {
                IList<SuggestionRecord> allRecords = await SqliteWrapper.Instance.Suggestions.GetAllLastUsedSuggestions();
                {
                    // Records past the first 1000 in the order returned are deleted from the
                    // table, so storage is brought back to the cap.
                    if (allRecords.Count > Maxcount)
                    {
                        var resultList = allRecords.Take(Maxcount);
                        var itemsToDelete = allRecords.Skip(Maxcount);
                        await DeleteSuggestionRecords(itemsToDelete);
                        allRecords = new List<SuggestionRecord>(resultList);
                    }
                }

                return new List<SuggestionRecord>(allRecords);
            }

        }

        private static async Task<bool> AddOrChangeSuggestionRecord(SuggestionRecord record)
        {
            var success = false;
            
            if (record.Id == 0)
            {
                success = await SqliteWrapper.Instance.Suggestions.Insert(record, false);
            }
            else
            {
                success = await SqliteWrapper.Instance.Suggestions.Update(record, true);
            }

            return success;
        }
    }
}
