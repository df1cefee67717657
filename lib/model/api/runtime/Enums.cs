using System;

namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// The state of a connection. The files of different versions call the logged-on state
    /// ONLINE, CONNECTED and UP; they are one state.
    /// </summary>
    public enum ConnectionState
    {
        OFFLINE,
        LOGGING_IN,
        ONLINE,
        CONNECTED = ONLINE,
        UP = ONLINE,
    }

    /// <summary>
    /// The kind of system a connection leads to. The files of different versions spell a kind in
    /// several ways; each spelling of a kind has the kind's value.
    /// </summary>
    public enum ConnectionType
    {
        Default,
        /// <summary>An ABAP backend over HTTP(S).</summary>
        ABAP,
        Abap = ABAP,
        HTTP = ABAP,
        HTTPS = ABAP,
        BACKEND_WEBSERVICES = ABAP,
        SYSTEM = ABAP,
        /// <summary>A portal.</summary>
        PORTAL,
        Portal = PORTAL,
        PORTAL_HTTPS = PORTAL,
        BACKEND_EASYACCESS = PORTAL,
        /// <summary>A launchpad system.</summary>
        FIORI,
        Fiori = FIORI,
        /// <summary>Launchpad systems of their own kinds, told apart from FIORI by the runtime.</summary>
        OSS,
        CP,
        Abap_Without_Login,
        Portal_Without_Login,
        SyntheticBackend,
        /// <summary>A service of an ABAP system reached through a sub-connection.</summary>
        ICFSERVICE,
        /// <summary>A plain web address.</summary>
        WEB,
        WEB_LINK = WEB,
        WEB_NATIVE = WEB,
        URL = WEB,
    }

    /// <summary>
    /// How a node's content is shown. The values are flags, so a node can name several.
    /// </summary>
    [Flags]
    public enum CanvasAppType
    {
        UNDEFINED = 0,
        UNKNOWN = UNDEFINED,
        NO_CANVAS = 1 << 0,
        BACKEND = 1 << 1,
        BACKEND_WEBTABLE_ONLY = 1 << 2,
        BEX_BW_QUERY_VIEW = 1 << 3,
        BUSINESS_INTELLIGENCE = 1 << 4,
        OSLC_CONTENT_VIEW_WINDOW = 1 << 5,
        PORTAL_FRAME_CONTENT_VIEW_WINDOW = 1 << 6,
        PORTAL_FRAME_PAGE_WINDOW = 1 << 7,
        PORTAL_PAGE_DESIGNER_LITE = 1 << 8,
        SAP_GUI = 1 << 9,
        SAPGUI = SAP_GUI,
        CAT_SAPGUI = SAP_GUI,
        ABAP_BROWSER = 1 << 10,
        TRANSACTION = 1 << 11,
        WEB = 1 << 12,
        HTML = 1 << 13,
        HTMLnWeb = 1 << 14,
        WDynBoth = 1 << 15,
    }

    /// <summary>
    /// The technology of a backend page.
    /// </summary>
    public enum CanvasType
    {
        UNKNOWN,
        BSPWD,
        WD_DYNPRO,
    }

    public enum LinkType
    {
    }

    public enum TabType
    {
        Node,
        Favorite,
        QuickInfo,
        Theme,
    }

    public enum LsapiNavMode
    {
        NAVIGATE,
        INPLACE,
        NORMAL,
    }

    public enum RuntimeContextKey
    {
        SystemContext,
        SessionContext,
        RoleContext,
    }

    public enum SncSsoLogonMode
    {
        Disabled,
    }

    public enum PersistedDataType
    {
        FAVORITES,
        RECENTS,
        TABS,
    }

    public enum RefreshDataState
    {
        MODIFIED,
        SAVED,
        NEW_DATA_AVAILABLE,
    }

    public enum RecentsMode
    {
        REMEMBER,
        CLEAR_ON_LOGOFF,
        NEVER_REMEMBER,
    }

    /// <summary>
    /// Where imported favorites come from. EASY_ACCESS and EasyAccess are one source.
    /// </summary>
    public enum ImportType
    {
        IE,
        Chrome,
        EasyAccess,
        EASY_ACCESS = EasyAccess,
        File,
    }
}
