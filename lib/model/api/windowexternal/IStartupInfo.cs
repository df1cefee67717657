using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// What a tab starts with: its node and start URL.
    /// </summary>
    public interface IStartupInfo : System.ICloneable
    {
        Node Node { get; set; }
        string StartURL { get; set; }
        string StartURLWithEsid { get; set; }
        bool EsidInherited { get; set; }
        void Clear();
    }

    /// <summary>
    /// A tab's session and what it started with.
    /// </summary>
    public interface ISessionInfo
    {
        Session Session { get; set; }
        IStartupInfo StartupInfo { get; }
        void Clear();
    }
}
