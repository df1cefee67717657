/*
 * Represents one registered callback made of an executor, an optional target object, a method name
 * and the author who registered it. Call invokes the method through the executor inside a
 * WindowExternal trace footprint. Equality ignores the target object, so two registrations with
 * the same executor, method name and author count as one, for example in a HashSet.
 */
using System;
using com.sap.nw.nwbc.model.api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.runtime.implementation.datacontext.core
{
    internal class JsCallback
    {
        private readonly CallbackExecutor _callbackExecutor;
        private readonly string _callbackName;
        private readonly object _callbackObj;

        internal readonly Author _author;

        public JsCallback(CallbackExecutor callbackExecutor, object callbackObj, string callbackMethod, Author author)
        {
            // callbackObj is the only constructor argument allowed to be null.
            if (callbackExecutor == null)
                throw new ArgumentNullException("callbackExecutor");
            if (callbackMethod == null)
                throw new ArgumentNullException("callbackName");
            if (author == null)
                throw new ArgumentNullException("author");

            _callbackExecutor = callbackExecutor;
            _callbackName = callbackMethod;
            _callbackObj = callbackObj;
            _author = author;
        }

        public void Call()
        {
            using (new Footprint<Ambits.WindowExternal>(null, this))
            {
                _callbackExecutor.Invoke(_callbackObj, _callbackName, _author);
            }
        }

        public override string ToString()
        {
            return _callbackName + " / " + _author;
        }

        public bool Equals(JsCallback other)
        {
            if (other == null)
                return false;

            // JsCallback defines no == operator, so this is a reference check that short-cuts
            // comparing an instance with itself.
            if (this == other)
                return true;

            return Equals(other._callbackExecutor, _callbackExecutor) && other._callbackName == _callbackName && other._author == _author;
        }

        public override bool Equals(object obj)
        {
            return obj is JsCallback && Equals((JsCallback)obj);
        }

        /// <summary>
        /// Combines the same three fields that Equals compares, so equal callbacks hash equally.
        /// unchecked lets the multiplications wrap around instead of throwing on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var result = _callbackExecutor.GetHashCode();
                result = (result*397) + _callbackName.GetHashCode();
                result = (result*23) + _author.GetHashCode();
                return result;
            }
        }
    }
}
