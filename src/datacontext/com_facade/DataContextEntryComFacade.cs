/*
 * Wraps one DataContextEntry for COM callers and fixes the author and write key at construction,
 * so every later assignment to value or dataType carries them to the core setters. Reads return
 * the core fields directly. Writes run inside a try whose catch logs through
 * DataContextComFacade.TraceAndRethrow and throws again, so a wrong write key surfaces as a logged
 * ArgumentException.
 */
using System;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation.datacontext.core;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.runtime.implementation.datacontext.com_facade
{
    public class DataContextEntryComFacade : MarshalByRefObject, IDataContextEntry
    {
        private readonly DataContextEntry _core;
        private readonly Author _author;
        /// <summary>
        /// Compared with the namespace's write key on each set, not here.
        /// </summary>
        private readonly string _writeKey;

        public DataContextEntryComFacade(DataContextEntry core, Author author, string writeKey)
        {
            _core = core;
            _author = author;
            _writeKey = writeKey;
        }


        public string value
        {
            get { return _core.value; }
            set
            {
                try
                {
                    _core.SetValue(value, _author, _writeKey);
                }
                catch (Exception e)
                {
                    throw DataContextComFacade.TraceAndRethrow(e);                    
                }
            }
        }

        public string dataType
        {
            get { return _core.dataType; }
            set
            {
                try
                {
                    _core.SetDataType(value, _author, _writeKey);
                }
                catch (Exception e)
                {
                    throw DataContextComFacade.TraceAndRethrow(e);                    
                }
            }
        }
    }
}
