/*
 * Holds the current session and its startup information. Clear resets both without replacing the
 * StartupInfo object, so references taken earlier stay valid. ToString shows the session id in
 * brackets, or "[n/a]" when no session is set, followed by the node and "StartUrl=" with the start
 * URL.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;

namespace com.sap.nw.nwbc.runtime.implementation
{
    public class SessionInfo : ISessionInfo
    {
        private Session _session;
        private readonly StartupInfo _startupInfo = new StartupInfo();

        /// <summary>
        /// Clear the current session info
        /// </summary>
        public void Clear()
        {
            _startupInfo.Clear();
            _session = null;
        }

        public Session Session { [System.Diagnostics.DebuggerStepThrough] get { return _session; } set { _session = value; } }

        public IStartupInfo StartupInfo { [System.Diagnostics.DebuggerStepThrough] get { return _startupInfo; } }

        public override string ToString()
        {
            return string.Format("[{0}] {1} StartUrl={2}",
              _session != null ? _session.Id.ToString() : "n/a",
              _startupInfo.Node, _startupInfo.StartURL);
        }
    }
}
