using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using com.sap.nw.nwbc.util.trace;

/// <summary>
/// All Sessions should iomplement this interface to receive events from the FESH.
/// </summary>
namespace com.sap.nw.nwbc.runtime.implementation.services
{
    /// <summary>
    /// Forwards popup-size, received-event, unsubscribed-event and opener-window callbacks to its
    /// public events; every other callback only writes a debug line and changes nothing, so ref
    /// arguments come back as passed.
    /// </summary>
    public class SessionContextEvents : model.runtime.ISessionContextEvents
    {
        #region private helpers

        /// <summary>
        /// NoInlining keeps this helper as its own stack frame, so Scope.Current(1) reaches the
        /// calling event method rather than whatever frame an inlined copy would leave.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DummyImplemented()
        {
            // Argument 1 skips this helper's frame, so the logged signature names the callback
            // that was invoked.
            string signature = Scope.Current(1);
            Log.Debug("+++++ dummy implementation: " + signature);
        }
        #endregion

        #region protocol ISessionContextEvents
        /// <summary>
        /// Any read of this property throws NotImplementedException, so callers must not touch it.
        /// </summary>
        public object SessionInfo
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        ///Event called when Session will be closed
        /// </summary>
        public void EvBeforeSessionClosure()
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function registers a client method that will be executed when the session is about to close.
        /// </summary>
        /// <param name="functionName">Name of the function to be called when the Session will be closed.</param>
        public void EvBeforeSessionClosureCallbackRegistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function unregisters a client method implemented for the beforeSessionClosure event.
        /// </summary>
        /// <param name="functionName">Name of the function to be unregistered for beforeSessionClosure.</param>
        public void EvBeforeSessionClosureCallbackUnregistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///Event called when an applciation asks for a transaction URL for the session that is about to be opended. 
        ///This event can be used to calculate the final URL that should be opened.
        /// </summary>
        /// <param name="target">The target specified in the session config XML for this session.</param>
        /// <param name="url">The startup URL of the application to be displayed into the browser for this session.</param>
        public void EvCalculateTargetURL(String target, ref String url)
        {
            // The url is left as passed, so the caller opens the startup URL unchanged.
            DummyImplemented();
        }

        /// <summary>
        ///This function registers a client method for detecting possible changes within the session.
        /// </summary>
        /// <param name="functionName">Name of the function that checks for dirty data.</param>
        public void EvDirtyCheckCallbackRegistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function unregisters the client methods connected to event 'dirtyCheck'.
        /// </summary>
        /// <param name="functionName">Name of the function that was registered for event dirtyCheck.</param>
        public void EvDirtyCheckCallbackUnregistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        /// Event to set the window size used in the popup mode
        /// </summary>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="sessionId">The session identifier.</param>
        public void EvEPCMSetPopupSize(Object width, Object height, String sessionId)
        {
            FireNwbcSetPopupSize(width, height, sessionId);
        }

        /// <summary>
        ///This method handles the dirty check for the Session.
        ///In this implementation it leaves the passed value unchanged.
        /// </summary>
        /// <param name="dirty">Return value</param>
        public void EvIsDirty(ref bool dirty)
        {
            // The dirty flag is left as the caller set it, so the session never reports itself
            // dirty on its own.
            DummyImplemented();
        }

        /// <summary>
        ///Event called when a menu entry of a main menu bar using this XML interface is actually executed (not only selected).
        /// </summary>
        /// <param name="menuId">Unique identifier for the menu selected</param>
        /// <param name="entryId">Unique identifier for the menu entry selected</param>
        public void EvMenuEntrySelected(String menuId, String entryId)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function registers a client method for handling the execution from menu items.
        /// </summary>
        /// <param name="functionName">Name of the function to handle the execution from menu items.</param>
        public void EvMenuSelectionCallbackRegistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function unregisters a client method implemented for the menuAction event.
        /// </summary>
        /// <param name="functionName">Name of the function to be unregistered.</param>
        public void EvMenuSelectionCallbackUnregistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        /// Event called when the help center should to open. Open the help center if required that depends on your 
        /// application.
        /// </summary>
        public void EvOpenHelpCenter()
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function registers a client method for opening help center.
        /// </summary>
        /// <param name="functionName">Name of the function to be called for openHelpCenter.</param>
        public void EvOpenHelpCenterCallbackRegistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function unregisters a client method implemented for the openHelpCenter event.
        /// </summary>
        /// <param name="functionName">Name of the function to be unregistered for openHelpCenter.</param>
        public void EvOpenHelpCenterCallbackUnregistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function registers a client method for activating/deactivating the primary help context mode.
        /// </summary>
        /// <param name="functionName">Name of the callback to be called when primary help context reference should be activated.</param>
        public void EvPrimaryHelpActivationCallbackRegistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function unregisters a client method for activating/deactivating the primary help context mode.
        /// </summary>
        /// <param name="functionName">Name of the callback to be called when primary help context reference should be activated.</param>
        public void EvPrimaryHelpActivationCallbackUnregistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///Event called when the state of primary help reference has to be changed
        /// </summary>
        /// <param name="state">passed state</param>
        public void EvPrimaryHelpActivationChanged(bool state)
        {
            DummyImplemented();
        }

        /// <summary>
        /// Print the content of the current application.
        /// </summary>
        public void EvPrint()
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function registers a client method for printing.
        /// </summary>
        /// <param name="functionName">Name of the function to be called for printing.</param>
        public void EvPrintCallbackRegistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function unregisters a client method implemented for the print event.
        /// </summary>
        /// <param name="functionName">Name of the function to be unregistered for print.</param>
        public void EvPrintCallbackUnregistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///Event raised when the client receives an event.
        /// </summary>
        /// <param name="nameSpace">Name space of the event.</param>
        /// <param name="name">Event name.</param>
        /// <param name="parameters">Parameters of the event.</param>
        public void EvReceiveEvent(String nameSpace, String name, String parameters)
        {
            FireNwbcReceiveEvent(nameSpace, name, parameters);
        }

        /// <summary>
        ///This function registers a client method for handing arrived event messages.
        /// </summary>
        /// <param name="functionName">Name of the function to be called for handling arrived event messages.</param>
        public void EvReceiveEventCallbackRegistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function unregisters a client method implemented for a arrived event message.
        /// </summary>
        /// <param name="functionName">Name of the function to be unregistered for arrived event message.</param>
        public void EvReceiveEventCallbackUnregistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function registers a client method for the calculation of the target URL.
        /// </summary>
        /// <param name="functionName">Name of the callback function to calculate the target URL.</param>
        public void EvTargetUrlCalculationCallbackRegistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///This function Unregisters a client method implemented for the calculation of the target URL
        /// </summary>
        /// <param name="functionName">Name of the callback function to calculate the target URL.</param>
        public void EvTargetUrlCalculationCallbackUnregistered(String functionName)
        {
            DummyImplemented();
        }

        /// <summary>
        ///Event raised when the client receives an event that was not subscribed by the client.
        /// </summary>
        /// <param name="nameSpace">Name space of the event.</param>
        /// <param name="name">Event name.</param>
        /// <param name="parameters">Parameters of the event.</param>
        public void EvUnsubscribedReceiveEvent(String nameSpace, String name, String parameters)
        {
            FireNwbcUnsubscribedReceiveEvent(nameSpace, name, parameters);
        }

        /// <summary>
        ///This function returns the current open 4.2 WDA modal dialog window, if present
        /// </summary>
        /// <param name="sessionId">The session identifier</param>
        /// <param name="external">The external</param>
        public void EvGetOpenerWindowExternal(model.runtime.SessionId sessionId, ref model.api.windowexternal.IWindowExternal external)
        {
            // With no subscriber, or when a subscriber throws, external keeps the value the caller
            // passed in.
            FireNwbcGetOpenerWindowExternal(sessionId, ref external);
        }
        #endregion

        #region NwbcSetPopupSize
        /// <summary>
        /// Subscribers run inside the Fire method's try block, so an exception from one is logged
        /// and the rest of the invocation list is skipped.
        /// </summary>
        public event model.runtime.NwbcSetPopupSizeHandler NwbcSetPopupSize;
        /// <summary>
        /// Width and height are passed through untyped and unchecked; handlers must deal with
        /// whatever object types arrive.
        /// </summary>
        protected void FireNwbcSetPopupSize(Object width, Object height, String sessionId)
        {
            // Footprint is disposed on every path, including after a logged exception.
            using (new Footprint())
            {
                // Copying the delegate to a local first means a subscriber removed on another
                // thread between the null check and the call cannot cause a
                // NullReferenceException.
                model.runtime.NwbcSetPopupSizeHandler delegateFunctions = NwbcSetPopupSize;
                if (delegateFunctions != null)
                {
                    try
                    {
                        delegateFunctions(width, height, sessionId);
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and swallowed, so the session caller never sees
                        // a failing subscriber.
                        Log.LogException(e, "Failed to fire NwbcSetPopupSize event");
                    }
                }
            }
        }
        #endregion

        #region NwbNwbcReceiveEvent
        public event model.runtime.NwbcReceiveHandler NwbcReceiveEvent;
        /// <summary>
        /// Same pattern as the popup-size event: local copy, null check, and one try around the
        /// whole invocation list.
        /// </summary>
        protected void FireNwbcReceiveEvent(String nameSpace, String name, String parameters)
        {
            using (new Footprint())
            {
                model.runtime.NwbcReceiveHandler delegateFunctions = NwbcReceiveEvent;
                if (delegateFunctions != null)
                {
                    try
                    {
                        delegateFunctions(nameSpace, name, parameters);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Failed to fire NwbcReceiveEvent event");
                    }
                }
            }
        }
        #endregion

        #region NwbNwbcUnsubscribedReceiveEvent
        public event model.runtime.NwbcUnsubscribedReceiveEventHandler NwbcUnsubscribedReceiveEvent;
        /// <summary>
        /// Kept apart from NwbcReceiveEvent so that subscribers can tell events they did not
        /// subscribe to from subscribed ones.
        /// </summary>
        protected void FireNwbcUnsubscribedReceiveEvent(String nameSpace, String name, String parameters)
        {
            using (new Footprint())
            {
                model.runtime.NwbcUnsubscribedReceiveEventHandler delegateFunctions = NwbcUnsubscribedReceiveEvent;
                if (delegateFunctions != null)
                {
                    try
                    {
                        delegateFunctions(nameSpace, name, parameters);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Failed to fire NwbcUnsubscribedReceiveEvent event");
                    }
                }
            }
        }
        #endregion

        #region NwbNwbcGetOpenerWindowExternal
        public event model.runtime.NwbcGetOpenerWindowExternalHandler NwbcGetOpenerWindowExternal;
        /// <summary>
        /// With several subscribers, each one sees the value the previous one left in external, and
        /// the last assignment wins.
        /// </summary>
        protected void FireNwbcGetOpenerWindowExternal(model.runtime.SessionId sessionId, ref model.api.windowexternal.IWindowExternal external)
        {
            using (new Footprint())
            {
                model.runtime.NwbcGetOpenerWindowExternalHandler delegateFunctions = NwbcGetOpenerWindowExternal;
                if (delegateFunctions != null)
                {
                    try
                    {
                        // If a subscriber throws after assigning external, that assignment still
                        // reaches the caller, because the ref is written through directly.
                        delegateFunctions(sessionId, ref external);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Failed to fire NwbcGetOpenerWindowExternal event");
                    }
                }
            }
        }
        #endregion
    }
}
