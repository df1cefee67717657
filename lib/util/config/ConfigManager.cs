using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.util.config
{
    /// <summary>
    /// The program's own settings.
    /// </summary>
    public enum ConfigEntry
    {
        /// <summary>The address of the page that shows the navigation tree.</summary>
        HTTP_HOST_NAVTREE,
        /// <summary>The address of the page that lists the systems.</summary>
        HTTP_HOST_LOCAL_REGISTRY,
        /// <summary>Whether the demo workcenters of the .configuration file are shown.</summary>
        DEMO_MODE_SHOW_LOCAL_CFG,
    }

    /// <summary>
    /// Reads the program's own settings: the environment variable NWBC_&lt;ENTRY&gt;, else the default.
    /// </summary>
    public class ConfigManager
    {
        public static readonly ConfigManager Instance = new ConfigManager();

        private static readonly Dictionary<ConfigEntry, string> Defaults = new Dictionary<ConfigEntry, string>
        {
            { ConfigEntry.HTTP_HOST_NAVTREE, "http://navtree.local/" },
            { ConfigEntry.HTTP_HOST_LOCAL_REGISTRY, "http://registry.local/" },
            { ConfigEntry.DEMO_MODE_SHOW_LOCAL_CFG, "false" },
        };

        public T ReadValue<T>(ConfigEntry entry)
        {
            string value = Environment.GetEnvironmentVariable("NWBC_" + entry) ?? Defaults[entry];
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
