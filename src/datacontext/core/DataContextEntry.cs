/*
 * Holds the value and data type stored under one key of a DataContextNamespace and records which
 * author last set them. Creating an entry marks its namespace dirty. Each setter first checks the
 * caller's write key against the namespace's WriteKey and throws ArgumentException on a mismatch.
 * It then hands off to Commit, which flags the namespace only when the text actually changed.
 */
using System;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.datacontext.core
{
    public class DataContextEntry
    {
        internal readonly string _key;

        internal Author _lastAuthor;
        private readonly DataContextNamespace _namespace;
        private string _value;
        /// <summary>
        /// Starts as null because the constructor does not set it, so a first SetDataType(null,
        /// ...) counts as unchanged.
        /// </summary>
        private string _dataType;

        internal DataContextEntry(DataContextNamespace @namespace, string key, string value, Author lastAuthor)
        {
            _namespace = @namespace;
            _key = key;
            _value = value;
            _lastAuthor = lastAuthor;
            _namespace.IsDirty = true;
        }

        public override string ToString()
        {
            return _namespace.Name + "::" + _key + "=" + _value + " (" + _lastAuthor + ")";
        }

        internal string value
        {
            get { return _value; }
        }

        internal string dataType
        {                   
            get { return _dataType; }
        }

        /// <summary>
        /// Records the author even when nothing changed. Setting value "5" on an entry that already
        /// holds "5" leaves IsDirty as it was but still updates _lastAuthor.
        /// </summary>
        private void Commit(Author author, bool changed)
        {
            if (changed)
            {
                _namespace.IsDirty = true;
            }
            _lastAuthor = author;
        }


        internal void SetDataType(string datatype, Author author, string writeKey)
        {
            if (!_namespace.WriteKey.Matches(writeKey))
            {
                throw new ArgumentException("Invalid Access: writeKey is wrong");
            }

            string oldValue = _dataType;
            _dataType = datatype;
            Commit(author, oldValue != datatype);
        }

        internal void SetValue(string val, Author author, string writeKey)
        {
            if (!_namespace.WriteKey.Matches(writeKey))
            {
                throw new ArgumentException("Invalid Access: writeKey is wrong");
            }

            string oldValue = _value;
            _value = val;
            Commit(author, oldValue != val);
        }
    }
}
