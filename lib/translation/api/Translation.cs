/*
 * Hands out the user-interface texts by NwbcTextID from a fixed English table and fills in any
 * arguments with string.Format. Refill_F leaves the table unchanged, so every language gets the
 * same English texts. Each member of NwbcTextID has an entry, so a lookup by a declared member
 * always finds a text. A new member needs a matching entry, or Get throws KeyNotFoundException for
 * it.
 */
using System.Collections.Generic;

namespace com.sap.nw.nwbc.translation.api
{
    /// <summary>
    /// Keys of the text table; several of the texts carry a {0} placeholder that Get fills from its
    /// arguments.
    /// </summary>
    public enum NwbcTextID
    {
        SH_ABAP_FAVORITES_MENU,
        SH_ANNOUNCE_DYNAMIC_SEARCHPROV_MSG,
        SH_ANNOUNCE_DYNAMIC_SEARCHPROV_TIT,
        SH_BUTTON_ALLOW,
        SH_BUTTON_ALWAYSALLOW,
        SH_BUTTON_REJECT,
        SH_FAVORITES_AND_RECENTS,
        SH_INDEX_PAGE,
        SH_INTENT_NOT_RESOLVABLE,
        SH_LOADING_NAVIGATION_DATA_TITLE,
        SH_MESSAGE_TYPE_ERROR,
        SH_NEWTAB_PAGE,
        SH_OK_BUTTON,
        SH_SCRIPT_SECURITY_WARNING,
        SH_SEARCH_DESKTOP,
        SH_SECURITY_INVALID_WHITELIST,
        SH_SECURITY_TEMPCONN_ADMINBLOCKED,
        SH_SECURITY_TEMPCONN_BLOCKED,
        SH_SECURITY_WARNING,
        SH_STANDARD_NAVIGATION_ITEMS,
        SH_SYSTEM_FAVORITES_MENU,
        SH_WEB_FAVORITES_MENU,
        TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_ERROR,
        TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_INFO,
        TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_OFF,
        TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_VERBOSE,
        TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_WARNING,
    }

    /// <summary>
    /// The texts of the user interface. Only English is held, so a refill for a logon language
    /// keeps the English texts.
    /// </summary>
    public static class Translation
    {
        /// <summary>
        /// Two ids share a text: SH_MESSAGE_TYPE_ERROR and the error trace level both read "Error".
        /// </summary>
        private static readonly Dictionary<NwbcTextID, string> English = new Dictionary<NwbcTextID, string>
        {
            { NwbcTextID.SH_ABAP_FAVORITES_MENU, "Favorites" },
            { NwbcTextID.SH_ANNOUNCE_DYNAMIC_SEARCHPROV_MSG, "This page offers the search provider '{0}'. You can use it in the search field." },
            { NwbcTextID.SH_ANNOUNCE_DYNAMIC_SEARCHPROV_TIT, "Search provider available" },
            { NwbcTextID.SH_BUTTON_ALLOW, "Allow" },
            { NwbcTextID.SH_BUTTON_ALWAYSALLOW, "Always Allow" },
            { NwbcTextID.SH_BUTTON_REJECT, "Reject" },
            { NwbcTextID.SH_FAVORITES_AND_RECENTS, "Favorites and Recents" },
            { NwbcTextID.SH_INDEX_PAGE, "Index" },
            { NwbcTextID.SH_INTENT_NOT_RESOLVABLE, "The target '{0}' cannot be resolved." },
            { NwbcTextID.SH_LOADING_NAVIGATION_DATA_TITLE, "Loading navigation data of {0}..." },
            { NwbcTextID.SH_MESSAGE_TYPE_ERROR, "Error" },
            { NwbcTextID.SH_NEWTAB_PAGE, "New Tab" },
            { NwbcTextID.SH_OK_BUTTON, "OK" },
            { NwbcTextID.SH_SCRIPT_SECURITY_WARNING, "A page wants to run a script. Do you allow it?" },
            { NwbcTextID.SH_SEARCH_DESKTOP, "Desktop Search" },
            { NwbcTextID.SH_SECURITY_INVALID_WHITELIST, "The whitelist entry '{0}' is not valid." },
            { NwbcTextID.SH_SECURITY_TEMPCONN_ADMINBLOCKED, "Your administrator does not allow connections to systems that are not configured: {0}" },
            { NwbcTextID.SH_SECURITY_TEMPCONN_BLOCKED, "The connection to {0} is blocked, because the system lies outside the trusted zones." },
            { NwbcTextID.SH_SECURITY_WARNING, "Security Warning" },
            { NwbcTextID.SH_STANDARD_NAVIGATION_ITEMS, "Standard Navigation Items" },
            { NwbcTextID.SH_SYSTEM_FAVORITES_MENU, "System Favorites" },
            { NwbcTextID.SH_WEB_FAVORITES_MENU, "Web Favorites" },
            { NwbcTextID.TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_ERROR, "Error" },
            { NwbcTextID.TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_INFO, "Info" },
            { NwbcTextID.TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_OFF, "Off" },
            { NwbcTextID.TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_VERBOSE, "Verbose" },
            { NwbcTextID.TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_WARNING, "Warning" },
        };

        /// <summary>
        /// Looks the id up in English and formats only when arguments are given; for example,
        /// Get(NwbcTextID.SH_INTENT_NOT_RESOLVABLE, "X") gives "The target 'X' cannot be resolved."
        /// </summary>
        public static string Get(NwbcTextID id, params object[] args)
        {
            // The indexer throws for an id outside the table, such as an integer cast to
            // NwbcTextID that names no member.
            string text = English[id];
            // Without arguments, or with a null array, the text comes back unformatted, so a
            // placeholder such as {0} stays as written. With fewer arguments than placeholders
            // string.Format throws FormatException, and extra arguments are ignored.
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        /// <summary>
        /// Refills the texts for a language; English is the one held.
        /// </summary>
        public static void Refill_F(string language)
        {
        }
    }
}
