/*
 * Describes a recently used system by its service identifier, display name and the time it was
 * last accessed.
 */
using System;

namespace com.sap.nw.nwbc.runtime.implementation
{
    public interface IRecentSystem
    {
        string ServiceGuid { get; set; }

        string ServiceName { get; set; }

        DateTime LastAccessed { get; set; }
    }
}
