namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// The data context of a shell window, as the shell fills it on navigation and hands it to
    /// pages and side panels.
    /// </summary>
    public interface IDataContextInternal
    {
    }

    /// <summary>
    /// The kinds of application a node starts.
    /// </summary>
    public enum AppType
    {
        APP_TYPE_UNKNOWN,
        APP_TYPE_SAP_GUI,
        APP_TYPE_WEBDYNPRO,
        APP_TYPE_WEBUI,
        APP_TYPE_BSPWD,
        APP_TYPE_ITS,
    }

    /// <summary>
    /// The state of the window.external object that pages call.
    /// </summary>
    public static class WindowExternalAbstract
    {
        /// <summary>
        /// Throws when the shell has shut window.external down; this program never does, so the
        /// object stays usable.
        /// </summary>
        public static void IF_UNUSABLE_THROW_EXCEPTION()
        {
        }
    }
}
