/*
 * Exposes a data context to COM and script callers by passing each call on to a
 * DataContextInternal, and supplies the Author given at construction to subscriptions, writes,
 * entry lookups and XML export and import. Each data operation first calls
 * WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION. It then runs the core call inside a try
 * whose catch logs a warning through TraceAndRethrow and throws the same exception again, and most
 * operations also wrap this in a Footprint trace scope. Optional arguments typed object are
 * narrowed with as string, so any non-string value reaches the core as null.
 */
using System;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation.datacontext.core;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.runtime.implementation.datacontext.com_facade
{
    /// <summary>
    /// AutoDual generates a class interface with both dispatch and vtable access, so COM clients
    /// see the public members directly. MarshalByRefObject lets the instance be used across
    /// AppDomain boundaries by reference.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class DataContextComFacade : MarshalByRefObject, IDataContext, IDisposable
    {
        /// <summary>
        /// These fields are set in the constructor and cleared by Dispose. After Dispose, any call
        /// that reaches _core fails with a NullReferenceException, which is logged and rethrown
        /// like any other error.
        /// </summary>
        private DataContextInternal _core;
        private Author _author;
        private CallbackExecutor _callbackExecutor;

        /// <summary>
        /// Only author is checked for null; core and callbackExecutor are stored as given.
        /// </summary>
        public DataContextComFacade(DataContextInternal core, Author author, CallbackExecutor callbackExecutor)
        {
            if (author == null) throw new ArgumentNullException("author");
            _core = core;
            _author = author;
            _callbackExecutor = callbackExecutor;
        }

        /// <summary>
        /// Hidden from the COM interface. It only drops the three references and disposes nothing
        /// it holds.
        /// </summary>
        [ComVisible(false)]
        public void Dispose()
        {
            _core = null;
            _author = null;
            _callbackExecutor = null;
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so each catch block ends in its own throw
        /// statement. DataContextEntryComFacade uses it as well.
        /// </summary>
        [ComVisible(false)]
        internal static Exception TraceAndRethrow(Exception e)
        {
            Log.Warn("+++ Exception when JS calling DataContext: " + e.Message);
            return e;
        }

        public void subscribe(string @namespace, string callbackMethod, object callbackObj = null)
        {
            using (new Footprint<core.Ambits.WindowExternal>(null, "namespace=", @namespace, " callbackMethod=", callbackMethod, " author=", _author))
            {
                WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
                try
                {
                    if (callbackMethod == null) throw new ArgumentNullException("callbackMethod");
                    // The name is trimmed before the check, so ' onChange ' is stored as
                    // 'onChange', while 'a b' or 'go();' is rejected because a space or semicolon
                    // remains.
                    callbackMethod = callbackMethod.Trim();
                    if (callbackMethod.Contains(" ") || callbackMethod.Contains(";"))
                        throw new ArgumentException("callbackMethod has invalid format: '" + callbackMethod + "'");
                    // The callback bundles the executor, the optional target object, the cleaned
                    // name and this facade's author.
                    _core.Subscribe(@namespace, new JsCallback(_callbackExecutor, callbackObj, callbackMethod, _author));
                }
                catch (Exception e)
                {
                    throw TraceAndRethrow(e);
                }
            }
        }

        /// <summary>
        /// Unlike subscribe, this makes no format check, and a null callbackMethod is passed on as
        /// null instead of being rejected.
        /// </summary>
        public void unsubscribe(string @namespace, string callbackMethod, object callbackObj = null)
        {
            using (new Footprint<core.Ambits.WindowExternal>(null, "namespace=", @namespace, " callbackMethod=", callbackMethod, " author=", _author))
            {
                WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
                try
                {
                    // The callback is rebuilt from the same parts as in subscribe, with the name
                    // trimmed as subscribe stores it.
                    _core.Unsubscribe(@namespace, new JsCallback(_callbackExecutor, callbackObj, callbackMethod?.Trim(), _author));
                }
                catch (Exception e)
                {
                    throw TraceAndRethrow(e);
                }
            }
        }

        public override string ToString()
        {
            // Null fields render as empty text, so after Dispose this yields "@".
            return _author + "@" + _core;
        }

        /// <summary>
        /// Lower-case alias for script callers, returning the same text as ToString.
        /// </summary>
        public string toString()
        {
            return ToString();
        }

        public string read(string name, object @namespace = null, object namespaceReadKey = null)
        {
            using (var footprint = new Footprint<Verbose>(null, "name=", name, " namespace=", @namespace as string, " author=", _author))
            {
                WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
                try
                {
                    string val = _core.Read(name, @namespace as string, namespaceReadKey as string);
                    // Records the value read in the trace scope before the scope closes.
                    footprint.SetResult(val);
                    return val;
                }
                catch (Exception e)
                {
                    throw TraceAndRethrow(e);
                }
            }
        }

        public IDataContextEntry write(string key, string value, object @namespace = null, object namespaceWriteKey = null, object namespaceReadKey = null)
        {
            using (new Footprint<Verbose>(null, "name=", key, " value='", value, "' namespace=", @namespace as string, " author=", _author))
            {
                WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
                try
                {
                    // The facade's author is passed along with the keys so the core can attribute
                    // the write.
                    return _core.Write(key, value, @namespace as string, namespaceWriteKey as string, namespaceReadKey as string, _author);
                }
                catch (Exception e)
                {
                    throw TraceAndRethrow(e);
                }
            }
        }

        public void remove(string key, object @namespace = null, object namespaceWriteKey = null)
        {
            using (new Footprint<Verbose>(null, "name=", key, " namespace=", @namespace as string, " author=", _author))
            {
                WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
                try
                {
                    // Removal passes only namespaceWriteKey; no read key is involved.
                    _core.Delete(key, @namespace as string, namespaceWriteKey as string);
                }
                catch (Exception e)
                {
                    throw TraceAndRethrow(e);
                }
            }
        }

        public void publishChanges()
        {
            using (new Footprint<Verbose>(null, "author=", _author))
            {
                WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
                try
                {
                    _core.PublishChanges();
                }
                catch (Exception e)
                {
                    throw TraceAndRethrow(e);
                }
            }
        }

        /// <summary>
        /// Not wrapped in a Footprint, like listKeys and entry, so these calls open no trace scope;
        /// their exceptions are still logged through TraceAndRethrow.
        /// </summary>
        public ImmutableArray listNamespaces()
        {
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            try
            {
                return _core.ListNamespaces();
            }
            catch (Exception e)
            {
                throw TraceAndRethrow(e);
            }
        }

        public ImmutableArray listKeys(string @namespace, object namespaceReadKey = null)
        {
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            try
            {
                return _core.ListKeys(@namespace, namespaceReadKey as string);
            }
            catch (Exception e)
            {
                throw TraceAndRethrow(e);
            }
        }

        public IDataContextEntry entry(string name, object @namespace = null, object namespaceReadKey = null, object namespaceWriteKey = null)
        {
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            try
            {
                // The read key precedes the write key here, which is the opposite of their order
                // in write's parameters.
                return _core.Get(name, @namespace as string, namespaceReadKey as string, namespaceWriteKey as string, _author);
            }
            catch (Exception e)
            {
                throw TraceAndRethrow(e);
            }
        }

        public void asyncRefresh()
        {
            using (new Footprint())
            {
                WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
                try
                {
                    _core.AsyncRefresh();
                }
                catch (Exception e)
                {
                    throw TraceAndRethrow(e);
                }
            }
        }

        public string toXml()
        {
            using (new Footprint())
            {
                WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
                try
                {
                    return _core.ToXml(_author);
                }
                catch (Exception e)
                {
                    throw TraceAndRethrow(e);
                }
            }
        }

        public void fromXml(string xml, bool mergeWithExisting)
        {
            using (new Footprint())
            {
                WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
                try
                {
                    // mergeWithExisting is passed through unchanged, and the core decides what
                    // happens to existing entries.
                    _core.FromXml(_author, xml, mergeWithExisting);
                }
                catch (Exception e)
                {
                    throw TraceAndRethrow(e);
                }
            }
        }
    }
}
