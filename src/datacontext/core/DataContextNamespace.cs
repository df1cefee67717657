/*
 * Holds one named set of string key/value entries inside a data context and guards it with a read
 * key and a write key. AccessKey canonicalizes keys by trimming them and treating empty or
 * whitespace-only keys as null, so a namespace created without a key accepts callers that pass
 * none. Write creates or updates an entry, and both Write and Get hand back a
 * DataContextEntryComFacade bound to the caller's author and write key. Delete and
 * CleanAllEntriesOfAuthor remove entries through MasterDelete, which sets IsDirty whenever
 * something was actually removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation.datacontext.com_facade;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.runtime.implementation.datacontext.core
{
    internal class DataContextNamespace
    {
        internal int Count
        {
            get { return _entries.Count; }
        }

        internal string Name { get; private set; }
        /// <summary>
        /// ReadKey stays private because reads are only checked through Matches inside this class,
        /// while WriteKey is exposed internally.
        /// </summary>
        private AccessKey ReadKey { get; set; }
        internal AccessKey WriteKey { get; private set; }

        /// <summary>
        /// The owning context is used here only to look up subscriptions by this namespace's Name.
        /// </summary>
        private readonly DataContextInternal _context;

        /// <summary>
        /// Passing this as the key to Delete clears every entry of the namespace instead of
        /// removing a single key.
        /// </summary>
        public const string ALL_KEYS = "*";

        /// <summary>
        /// Keys use the default string comparer, so lookups are ordinal and case-sensitive.
        /// </summary>
        private readonly Dictionary<string, DataContextEntry> _entries =
            new Dictionary<string, DataContextEntry>();

        public DataContextNamespace(DataContextInternal context,
            string name, string readKey, string writeKey)
        {
            _context = context;
            Name = name;
            ReadKey = new AccessKey(readKey);
            WriteKey = new AccessKey(writeKey);
        }

        public override string ToString()
        {
            return Name + " [" + _entries.Count + "]";
        }

        /// <summary>
        /// Wraps a namespace key and compares by its canonical string, so null, "" and "  " are all
        /// equal to one another and all hash to 0.
        /// </summary>
        internal class AccessKey
        {
            private readonly string _accessKey;

            public AccessKey(string accessKey)
            {
                _accessKey = CanonicalizeKey(accessKey);
            }

            /// <summary>
            /// Example: "  abc " becomes "abc", while "   " and "" both become null, the same as
            /// passing no key.
            /// </summary>
            private string CanonicalizeKey(string accessKey)
            {
                if (accessKey != null)
                {
                    accessKey = accessKey.Trim();
                    if (accessKey.Length == 0)
                    {
                        accessKey = null;
                    }
                }

                return accessKey;
            }

            public bool Equals(AccessKey other)
            {
                // This resolves to the static object.Equals on the two strings, which handles null
                // on either side and compares string values.
                return Equals(other._accessKey, _accessKey);
            }

            public override bool Equals(object obj)
            {
                if (!(obj is AccessKey))
                {
                    return false;
                }
                return Equals((AccessKey)obj);
            }

            public override string ToString()
            {
                return _accessKey ?? "<none>";
            }

            public override int GetHashCode()
            {
                return _accessKey == null ? 0 : _accessKey.GetHashCode();
            }

            public static bool operator ==(AccessKey first, AccessKey second)
            {
                // The static object.Equals returns true for two nulls and false for exactly one
                // null before it dispatches to the overridden Equals(object).
                return Equals(first, second);
            }

            public static bool operator !=(AccessKey first, AccessKey second)
            {
                return !(first == second);
            }

            /// <summary>
            /// The candidate is canonicalized the same way before comparing, so " k " matches a key
            /// of "k", and a keyless namespace matches null, "" or whitespace.
            /// </summary>
            public bool Matches(string keyAsString)
            {
                return _accessKey == CanonicalizeKey(keyAsString);
            }
        }

        /// <summary>
        /// The key is checked before the write key, so an unset key raises ArgumentNullException
        /// even when the write key is wrong. A new key gets a DataContextEntry owned by this
        /// namespace, while an existing one is updated through SetValue with the write key passed
        /// on again. Either way the caller receives a new facade rather than the stored entry.
        /// </summary>
        internal IDataContextEntry Write(string key, string value, Author author, string writeKey)
        {
            if (!key.IsSet())
                throw new ArgumentNullException("key");

            if (!WriteKey.Matches(writeKey))
            {
                throw new UnauthorizedAccessException("Invalid Access: writeKey is wrong (given:" + writeKey + ")");
            }

            DataContextEntry dataContextEntry;
            if (!_entries.TryGetValue(key, out dataContextEntry))
            {
                dataContextEntry = new DataContextEntry(this, key, value, author);
                _entries[key] = dataContextEntry;
            }
            else
            {
                dataContextEntry.SetValue(value, author, writeKey);
            }
            return new DataContextEntryComFacade(dataContextEntry, author, writeKey);
        }

        /// <summary>
        /// Unlike Write and Read, an unset key returns null before the read key is checked; a
        /// missing entry also yields null. The writeKey is not checked here and is only handed to
        /// the facade.
        /// </summary>
        internal IDataContextEntry Get(string key, Author author, string readKey, string writeKey)
        {
            if (!key.IsSet())
                return null;

            if (!ReadKey.Matches(readKey))
            {
                throw new UnauthorizedAccessException("Invalid Access: readKey is wrong (given:" + readKey + ")");
            }

            DataContextEntry dataContextEntry;
            if (!_entries.TryGetValue(key, out dataContextEntry))
                return null;

            return new DataContextEntryComFacade(dataContextEntry, author, writeKey);
        }

        /// <summary>
        /// Only the write key is checked here; an unset key passes on to MasterDelete, which
        /// ignores it.
        /// </summary>
        internal void Delete(string key, string writeKey)
        {
            if (!WriteKey.Matches(writeKey))
            {
                throw new UnauthorizedAccessException("Invalid Access: writeKey is wrong (given:" + writeKey + ")");
            }

            MasterDelete(key);
        }

        /// <summary>
        /// MasterDelete performs no key check. It sets IsDirty only on a real change, so clearing
        /// an already empty namespace or removing an absent key leaves the flag untouched.
        /// </summary>
        private void MasterDelete(string key)
        {
            if (key.IsSet())
            {
                if (key == ALL_KEYS)
                {
                    if (_entries.Count > 0)
                    {
                        IsDirty = true;
                        _entries.Clear();
                    }
                }
                else if (_entries.Remove(key))
                {
                    {
                        IsDirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored string directly instead of a facade, so no author or write key is
        /// needed.
        /// </summary>
        public string Read(string key, string namespaceReadKey)
        {
            if (!key.IsSet())
            {
                throw new ArgumentNullException("key");
            }

            if (!ReadKey.Matches(namespaceReadKey))
            {
                throw new UnauthorizedAccessException("Invalid Access: readKey is wrong (given:" + namespaceReadKey + ")");
            }

            DataContextEntry dataContextEntry;
            if (!_entries.TryGetValue(key, out dataContextEntry))
            {
                return null;
            }

            return dataContextEntry.value;
        }

        /// <summary>
        /// ToList copies the current keys, so the returned array does not reflect entries added or
        /// removed afterwards.
        /// </summary>
        public ImmutableArray ListKeys(string namespaceReadKey)
        {
            if (!ReadKey.Matches(namespaceReadKey))
            {
                throw new UnauthorizedAccessException("Invalid Access: readKey is wrong (given:" + namespaceReadKey + ")");
            }

            return new ImmutableArrayImpl(_entries.Keys.ToList());
        }

        /// <summary>
        /// Looks up this namespace's callbacks by Name in the context's shared subscription map and
        /// yields null when the map has no entry for that name.
        /// </summary>
        private HashSet<JsCallback> Subscriptions
        {
            get
            {
                HashSet<JsCallback> jsCallbacks;
                return !_context._subscriptions.TryGetValue(Name, out jsCallbacks) ? null : jsCallbacks;
            }
        }

        /// <summary>
        /// IsDirty is set by MasterDelete; nothing in this class resets it.
        /// </summary>
        internal bool IsDirty { get; set; }

        /// <summary>
        /// Matching keys are collected first because removing from _entries while enumerating its
        /// Values would throw. Removal goes through MasterDelete, so no write key is required.
        /// Authors are compared with ==, which is reference equality unless Author overloads the
        /// operator.
        /// </summary>
        public void CleanAllEntriesOfAuthor(Author author)
        {
            List<string> list = new List<string>();

            foreach (DataContextEntry entry in _entries.Values)
            {
                if (entry._lastAuthor == author)
                    list.Add(entry._key);
            }

            foreach (string key in list)
            {
                MasterDelete(key);
            }
        }
    }
}
