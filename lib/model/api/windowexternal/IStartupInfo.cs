namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// What a tab starts with: its node and start URL.
    /// </summary>
    public interface IStartupInfo : System.ICloneable
    {
    }

    /// <summary>
    /// A tab's session and what it started with.
    /// </summary>
    public interface ISessionInfo
    {
    }
}
