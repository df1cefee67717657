namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// The parameters of a system's information.
    /// </summary>
    public enum SystemInfoParamT
    {
        APP_SERVER_NAME,
        APP_SERVER_URL,
        APP_SERVER_WEB_URI,
        CLIENT,
        SERVICE,
        CONTEXT_ROOT,
        HOST,
        SERVER,
        PROT_HOST_PORT,
        NODE_LOCATION,
        SYSTEM_HOST,
        SYSTEM_INSTANCE,
        SYSTEM_PORT,
        SYSTEM_PROTOCOL,
        SYSTEM_USER,
        SYSTEM_USER_FULLNAME,
    }

    /// <summary>
    /// The client's own pages, which are no node of a system's tree.
    /// </summary>
    public enum ContentNode
    {
        IndexPage,
        NewTabpage,
        SapEasyAccess,
        Blank,
        NewFioriPage,
    }

    public static class ContentNodeEnum
    {
        /// <summary>
        /// The node id of the page.
        /// </summary>
        public static string GetString(ContentNode node)
        {
            switch (node)
            {
                case ContentNode.IndexPage: return "__INDEX_PAGE__";
                case ContentNode.NewTabpage: return "__NEW_TAB_PAGE__";
                case ContentNode.SapEasyAccess: return "__EASY_ACCESS_PAGE__";
                case ContentNode.Blank: return "__EMPTY_GUI_PAGE__";
                default: return "__NEW_FIORI_PAGE__";
            }
        }
    }
}
