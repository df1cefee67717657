/*
 * Receives session context notifications through ISessionContextEvents. Four are relayed to public
 * events: popup size, received events, unsubscribed received events and the opener window external
 * lookup. Every other notification only writes a debug log entry, and the ref arguments of those
 * notifications are left as passed. Each relay goes through a protected Fire method that copies
 * the delegate to a local and calls it only if there are subscribers. A handler exception is
 * logged rather than rethrown, so it never reaches the notifier.
 */
using System;
using System.Runtime.CompilerServices;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.runtime.implementation
{
    public class SessionContextEvents : ISessionContextEvents
    {
        #region For NWBC extensions Developers ONLY

        public event NwbcUnsubscribedReceiveEventHandler NwbcUnsubscribedReceiveEvent;
        public delegate void NwbcUnsubscribedReceiveEventHandler(String nameSpace, String name, String parameters);

        public event NwbcReceiveHandler NwbcReceiveEvent;
        public delegate void NwbcReceiveHandler(string nameSpace, string name, string parameters);
        

        /// <summary>
        /// Lets a subscriber supply the opener's window external object through the ref argument.
        /// With several subscribers, each sees the value left by the one before, and the last
        /// assignment stands.
        /// </summary>
        public event NwbcGetOpenerWindowExternalHandler NwbcGetOpenerWindowExternal;
        public delegate void NwbcGetOpenerWindowExternalHandler(SessionId sessionId, ref IWindowExternal external);

        #endregion For NWBC extensions Developers ONLY

        public event NwbcSetPopupSizeHandler NwbcSetPopupSize;
        public delegate void NwbcSetPopupSizeHandler(object width, object height, string sessionId);

        /// <summary>
        /// NoInlining keeps this method as its own stack frame under each Ev method. The string
        /// from Scope.Current(1) is logged with a marker, so stubbed notifications can be spotted
        /// in debug logs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DummyImplemented() { string m = Scope.Current(1); Log.Debug("+++++ dummy implementation: " + m); }

        /// <summary>
        /// Throws on every read.
        /// </summary>
        public object SessionInfo { get { throw new NotImplementedException(); } }

        public void EvBeforeSessionClosure() { DummyImplemented(); }

        public void EvBeforeSessionClosureCallbackRegistered(string functionName) { DummyImplemented(); }

        public void EvBeforeSessionClosureCallbackUnregistered(string functionName) { DummyImplemented(); }

        /// <summary>
        /// Stub: url keeps the value the caller passed in.
        /// </summary>
        public void EvCalculateTargetURL(string target, ref string url) { DummyImplemented(); }

        public void EvDirtyCheckCallbackRegistered(string functionName) { DummyImplemented(); }

        public void EvDirtyCheckCallbackUnregistered(string functionName) { DummyImplemented(); }

        /// <summary>
        /// Width and height are passed on untyped, exactly as received, together with the session
        /// id string.
        /// </summary>
        public void EvEPCMSetPopupSize(object width, object height, string sessionId) { this.FireNwbcSetPopupSize(width, height, sessionId); }

        /// <summary>
        /// Stub: dirty is left unchanged, so the caller's own initial value becomes the answer.
        /// </summary>
        public void EvIsDirty(ref bool dirty) { DummyImplemented(); }

        public void EvMenuEntrySelected(string menuId, string entryId) { DummyImplemented(); }

        public void EvMenuSelectionCallbackRegistered(string functionName) { DummyImplemented(); }

        public void EvMenuSelectionCallbackUnregistered(string functionName) { DummyImplemented(); }

        public void EvOpenHelpCenter() { DummyImplemented(); }

        public void EvOpenHelpCenterCallbackRegistered(string functionName) { DummyImplemented(); }

        public void EvOpenHelpCenterCallbackUnregistered(string functionName) { DummyImplemented(); }

        public void EvPrimaryHelpActivationCallbackRegistered(string functionName) { DummyImplemented(); }

        public void EvPrimaryHelpActivationCallbackUnregistered(string functionName) { DummyImplemented(); }

        public void EvPrimaryHelpActivationChanged(bool state) { DummyImplemented(); }

        public void EvPrint() { DummyImplemented(); }

        public void EvPrintCallbackRegistered(string functionName) { DummyImplemented(); }

        public void EvPrintCallbackUnregistered(string functionName) { DummyImplemented(); }

        /// <summary>
        /// Relayed unchanged to NwbcReceiveEvent subscribers.
        /// </summary>
        public void EvReceiveEvent(String nameSpace, String name, String parameters) 
        {
            this.FireNwbcReceiveEvent(nameSpace, name, parameters);
        }

        public void EvReceiveEventCallbackRegistered(string functionName) { DummyImplemented(); }

        public void EvReceiveEventCallbackUnregistered(string functionName) { DummyImplemented(); }

        public void EvTargetUrlCalculationCallbackRegistered(string functionName) { DummyImplemented(); }

        public void EvTargetUrlCalculationCallbackUnregistered(string functionName) { DummyImplemented(); }
        
        public void EvUnsubscribedReceiveEvent(String nameSpace, String name, String parameters) 
        {
            this.FireNwbcUnsubscribedReceiveEvent(nameSpace, name, parameters);
        }

        /// <summary>
        /// external is passed by reference to the subscribers. If there are none, or the first one
        /// throws before assigning, the caller's value stays as it was.
        /// </summary>
        public void EvGetOpenerWindowExternal(SessionId sessionId, ref IWindowExternal external)
        {
            this.FireNwbcGetOpenerWindowExternal(sessionId, ref external);
        }

        protected void FireNwbcSetPopupSize(object width, object height, string sessionId)
        {
            using (new Footprint())
            {
                // Copying to a local means a subscriber removed on another thread after the null
                // check cannot cause a NullReferenceException.
                var lcPopupSizeHandler = this.NwbcSetPopupSize;
                if (lcPopupSizeHandler != null)
                {
                    // A throwing subscriber stops the remaining subscribers of this multicast
                    // call; the exception is logged and not rethrown.
                    try
                    {
                        lcPopupSizeHandler(width, height, sessionId);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Failed to fire NwbcSetPopupSize event");
                    }
                }
            }
        }

        protected void FireNwbcReceiveEvent(String nameSpace, String name, String parameters)
        {
            using (new Footprint())
            {
                var lcHandler = this.NwbcReceiveEvent;
                if (lcHandler != null)
                {
                    try
                    {
                        lcHandler(nameSpace, name, parameters);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Failed to fire NwbcReceiveEvent event");
                    }
                }
            }
        }

        protected void FireNwbcUnsubscribedReceiveEvent(String nameSpace, String name, String parameters)
        {
            using (new Footprint())
            {
                var lcHandler = this.NwbcUnsubscribedReceiveEvent;
                if (lcHandler != null)
                {
                    try
                    {
                        lcHandler(nameSpace, name, parameters);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Failed to fire NwbcUnsubscribedReceiveEvent event");
                    }
                }
            }
        }

        protected void FireNwbcGetOpenerWindowExternal(SessionId sessionId, ref IWindowExternal external)
        {
            using (new Footprint())
            {
                var lcHandler = this.NwbcGetOpenerWindowExternal;
                if(lcHandler != null)
                {
                    try
                    {
                        // Assignments a subscriber makes to external before it throws are kept.
                        lcHandler(sessionId, ref external);
                    }
                    catch(Exception e)
                    {
                        Log.LogException(e, "Failed to fire NwbcGetOpenerWindowExternal event");
                    }
                }
            }
        }
    }
}
