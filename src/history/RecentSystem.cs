/*
 * Holds one system's service GUID, display name and last access time as a recent-system entry.
 */
using System;

namespace com.sap.nw.nwbc.runtime.implementation.history
{
    public class RecentSystem : IRecentSystem
    {
        public string ServiceGuid { get; set; }
        public string ServiceName { get; set; }
        public DateTime LastAccessed { get; set; }
    }
}
