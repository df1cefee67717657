/*
 * Declares a recently used system entry with its service guid, service name and last access time.
 */
using System; 

namespace com.sap.nw.nwbc.runtime.implementation.history
{
    public interface IRecentSystem
    {
        String ServiceGuid { get; set; }
        String ServiceName { get; set; }
        DateTime LastAccessed { get; set; }
    }
}
