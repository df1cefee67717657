using System;
using System.Collections;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.runtime.implementation.datacontext.com_facade
{
    /// <summary>
    /// Implementation of com.sap.nw.nwbc.extension_api.datacontext.ImmutableArray
    /// </summary>
    public class ImmutableArrayImpl : extension_api.datacontext.ImmutableArray
    {
        /// <summary>
        /// The encapsulated collection
        /// </summary>
        private readonly IList _collection;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="collection">the collection to encapsulate</param>
        public ImmutableArrayImpl(IList collection)
        {
            // Rejects null up front so count and at never fail later with a null reference.
            if (collection == null)
            {
                throw new System.ArgumentNullException("collection");
            }

            // Wraps the list without copying, so changes made through the original list show
            // through this view.
            _collection = collection;
        }
        /// <see cref="extension_api.datacontext.ImmutableArray"/>
        public int count { get { return _collection.Count; } }

        /// <see cref="extension_api.datacontext.ImmutableArray"/>
        public object at(int i)
        {
            // No bounds check here; an index outside 0..count-1 raises the list's own out-of-range
            // exception.
            return _collection[i];
        }
    }
}
