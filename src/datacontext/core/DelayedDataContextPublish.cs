/*
 * Batches data context publishing per thread. Each instance pushes itself onto a thread-static
 * stack, and disposing it pops the stack; PublishChanges runs only when the outermost scope on
 * that thread ends.
 */
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.runtime.implementation.datacontext.core
{
    public class DelayedDataContextPublish : IDisposable
    {
        internal static bool WillBeDoneLater => __stack != null && __stack.Count > 0;

        private readonly DataContextInternal _contextInternal;

        public DelayedDataContextPublish(DataContextInternal contextInternal)
        {
            _contextInternal = contextInternal;
            // A ThreadStatic field initializer runs only on the first thread, so every other
            // thread starts with null and creates its stack here.
            if (__stack == null)
            {
                __stack = new Stack<DelayedDataContextPublish>();
            }
            __stack.Push(this);
        }

        public void Dispose()
        {
            __stack.Pop();
            if (__stack.Count == 0)
            {
                _contextInternal.PublishChanges();
            }
        }

        [ThreadStatic] private static Stack<DelayedDataContextPublish> __stack = new Stack<DelayedDataContextPublish>();
    }
}
