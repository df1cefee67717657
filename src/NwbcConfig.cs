/*
 * Gives lazily cached access to the shared NWBC configuration object and turns stored trace-level
 * strings into System.Diagnostics.TraceLevel values and localized display names. INSTANCE fills
 * its static field on first read under a lock, and later reads return the cached object.
 * TranslateLevel and GetDisplayName do not depend on each other. TranslateLevel logs and falls
 * back to Error instead of throwing.
 */
using System;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// Central class to access NWBC Configuration values.
    /// </summary>
    public static class NwbcConfig
    {
        /// <summary>
        /// private NWBC Configuration attribute
        /// </summary>
        static private NwbcConfiguration __instance = null;

        /// <summary>
        /// lock for initialization of __instance
        /// </summary>
        static private readonly object configlock = new object();


        /// <summary>
        /// Provides the cached static instance of NWBC configuration.
        /// </summary>
        static public NwbcConfiguration INSTANCE
        {
            get
            {
                // The outer check lets every read after the first skip the lock.
                if (__instance == null)
                {
                    lock (configlock)
                    {
                        // A second check is needed because another thread may have set the field
                        // while this one waited for the lock.
                        if (__instance == null)
                        {
                            __instance = NwbcConfiguration.Instance;
                        }
                    }
                }
                return __instance;
            }
        }

        public static System.Diagnostics.TraceLevel TranslateLevel(string persistedTraceLevel)
        {
            try
            {

                // MAPPING 2016
                if (persistedTraceLevel == NwbcTraceLevelID.Verbose.ToString())
                {
                    // A value equal to the name of NwbcTraceLevelID.Verbose maps straight to
                    // TraceLevel.Verbose without going through Enum.Parse.
                    return System.Diagnostics.TraceLevel.Verbose;
                }

                // The string is matched against TraceLevel names case-sensitively, so "Info" gives
                // TraceLevel.Info while "info" throws and ends in the catch below.
                var lvl = (System.Diagnostics.TraceLevel)Enum.Parse(typeof(System.Diagnostics.TraceLevel), persistedTraceLevel);
                return lvl;
            }
            catch (Exception ex)
            {
                Log<Ambits.Configuration>.LogException(ex, "Failed to translate persisted trace level: "+persistedTraceLevel+" ("+ex.Message+")");
                // A null, empty or unknown value arrives here through an Enum.Parse exception, so
                // callers always get a usable level, Error, rather than an exception.
                return System.Diagnostics.TraceLevel.Error;
            }
        }

        public static string GetDisplayName(System.Diagnostics.TraceLevel level)
        {
            // Each of the five TraceLevel members maps to its own translated text.
            switch (level)
            {
                case System.Diagnostics.TraceLevel.Error:
                    return Translation.Get(NwbcTextID.TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_ERROR);
                case System.Diagnostics.TraceLevel.Info:
                    return Translation.Get(NwbcTextID.TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_INFO);
                case System.Diagnostics.TraceLevel.Off:
                    return Translation.Get(NwbcTextID.TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_OFF);
                case System.Diagnostics.TraceLevel.Verbose:
                    return Translation.Get(NwbcTextID.TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_VERBOSE);
                case System.Diagnostics.TraceLevel.Warning:
                    return Translation.Get(NwbcTextID.TXT_NWBC_PV_RT_GLOBAL_TRACE_LEVEL_WARNING);
                default:
                    // Only a TraceLevel value that is not a named member, such as a cast integer,
                    // reaches this branch, so callers must handle a null name.
                    return null;
            }
        }
    }
}
