/*
 * Keeps one CfgProperty per CfgEnums member, seeded from a built-in table of types and defaults
 * and then overridden by the options file when the single instance is first built. The type
 * recorded from each default decides how file text is converted. Readers use the
 * GetSinglePropertyValue overloads. SetSinglePropertyValue leaves read-only properties alone and,
 * when asked, calls Save, which merges current values into the file without touching entries the
 * file marks read-only. Attribute changes and SetSapEasyAccessToNonVisible stay in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// The configuration properties of the client; each has its type and default in NwbcConfiguration.
    /// </summary>
    public enum CfgEnums
    {
        MIXIN_SERVREMOTEFAV_INTONAVTREE,
        /// <summary>
        /// The obsolete member is still in Defaults, so it is read and saved like any other.
        /// </summary>
        [Obsolete("The menu tree takes the navigation tree's setting.")]
        MIXIN_SERVREMOTEFAV_INTOMENUTREE,
        SHOW_TECHNICAL_NAMES_IN_BACKENDPAGE,
        USE_SAPMENU_INSTEADOF_ROLETREE,
        SHOW_NWBC_CONFIG,
        ALLOW_FRONTEND_CONFIGURATION,
        /// <summary>
        /// A string with no default; Program reads it when no start argument is given.
        /// </summary>
        LAST_USED_SYSTEM_ID,
        ALLOW_NAVIGATION_TO_OTHER_SYSTEMS,
        ALLOW_TEMPORARY_CONNECTIONS,
        ALLOW_AUTOMATION,
        ACCESSIBILITY_FRONTEND,
        ENTRY_PAGE,
        ENABLE_LEGACY_UI_NAVIGATION,
        FAVORITES_ENABLED,
        RECENTS_MODE,
        TABS_SINGLE_TAB_MODE,
        TYPEAHEAD_NAVTREE_ENABLED,
        SEARCH_DO_REMOTE_LOOKUP,
        SEARCH_INCLUDE_LOCAL_FAVORITES,
        SEARCH_INCLUDE_NAVTREE,
        SEARCH_INCLUDE_ACTIVE_SYSTEM_FAVORITES,
        SEARCH_USE_DESKTOP_SEARCH,
        BALLOON_DYNAMIC_SEARCHPROVIDER_ENABLED,
        USE_CLASSIC_BACKEND_EASY_ACCESS_TILE,
    }

    /// <summary>
    /// The page a new window starts with.
    /// </summary>
    public enum NwbcEntryPage
    {
        START_PAGE,
        INDEX_PAGE,
    }

    /// <summary>
    /// The numeric id of an enumerated property value; cast it to the property's own enum.
    /// </summary>
    public enum ValueId
    {
    }

    public static class CfgUtil
    {
        public enum CustomAttributeID
        {
            /// <summary>
            /// Key of CfgProperty.Attributes; values set through
            /// SetTemporarelyPropertyAttributeGlobal.
            /// </summary>
            HIDDEN,
        }
    }

    /// <summary>
    /// One property: its value, and whether the administrator fixed it.
    /// </summary>
    public class CfgProperty
    {
        /// <summary>
        /// Internal, so properties are only made from the Defaults table.
        /// </summary>
        internal CfgProperty(CfgEnums id, Type type, object value)
        {
            Id = id;
            Type = type;
            Value = value;
        }

        public CfgEnums Id { get; }

        /// <summary>
        /// The type of the default, which Parse converts file text into.
        /// </summary>
        internal Type Type { get; }

        public object Value { get; internal set; }

        /// <summary>
        /// Set only from the readonly attribute of the file, never from code outside this file.
        /// </summary>
        public bool IsReadOnly { get; internal set; }

        internal Dictionary<CfgUtil.CustomAttributeID, bool> Attributes { get; } = new Dictionary<CfgUtil.CustomAttributeID, bool>();

        public ValueId ValueId
        {
            // Convert.ToInt32 gives the numeric value of an enum or bool and 0 for null, e.g.
            // ENTRY_PAGE set to INDEX_PAGE gives 1.
            get { return (ValueId)Convert.ToInt32(Value); }
        }
    }

    /// <summary>
    /// The client's configuration, read from NwbcOptions.xml in the configuration folder. A
    /// property that the file does not hold takes its default; a property marked readonly="true"
    /// in the file is fixed by the administrator. Changed values are written back to the file.
    /// File format: &lt;configuration&gt;&lt;property name="CFG_ENUM" value="..." readonly="true|false"/&gt;...
    /// </summary>
    public class NwbcConfiguration
    {
        public const string FileName = "NwbcOptions.xml";

        /// <summary>
        /// Created on the first read of Instance and kept for the rest of the run.
        /// </summary>
        private static NwbcConfiguration _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Holds an entry for every CfgEnums member because Defaults lists all of them; a member
        /// added without a Defaults entry makes every lookup of it throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<CfgEnums, CfgProperty> _properties = new Dictionary<CfgEnums, CfgProperty>();

#pragma warning disable 618
        /// <summary>
        /// References the obsolete member, hence the suppressed warning 618 around it.
        /// </summary>
        private static readonly Dictionary<CfgEnums, KeyValuePair<Type, object>> Defaults = new Dictionary<CfgEnums, KeyValuePair<Type, object>>
        {
            { CfgEnums.MIXIN_SERVREMOTEFAV_INTONAVTREE, Default(false) },
            { CfgEnums.MIXIN_SERVREMOTEFAV_INTOMENUTREE, Default(false) },
            { CfgEnums.SHOW_TECHNICAL_NAMES_IN_BACKENDPAGE, Default(false) },
            { CfgEnums.USE_SAPMENU_INSTEADOF_ROLETREE, Default(false) },
            { CfgEnums.SHOW_NWBC_CONFIG, Default(false) },
            { CfgEnums.ALLOW_FRONTEND_CONFIGURATION, Default(true) },
            { CfgEnums.LAST_USED_SYSTEM_ID, new KeyValuePair<Type, object>(typeof(string), null) },
            { CfgEnums.ALLOW_NAVIGATION_TO_OTHER_SYSTEMS, Default(true) },
            { CfgEnums.ALLOW_TEMPORARY_CONNECTIONS, new KeyValuePair<Type, object>(typeof(bool), null) },
            { CfgEnums.ALLOW_AUTOMATION, Default(false) },
            { CfgEnums.ACCESSIBILITY_FRONTEND, Default(false) },
            { CfgEnums.ENTRY_PAGE, Default(NwbcEntryPage.START_PAGE) },
            { CfgEnums.ENABLE_LEGACY_UI_NAVIGATION, Default(false) },
            { CfgEnums.FAVORITES_ENABLED, Default(true) },
            { CfgEnums.RECENTS_MODE, Default(RecentsMode.REMEMBER) },
            { CfgEnums.TABS_SINGLE_TAB_MODE, Default(false) },
            { CfgEnums.TYPEAHEAD_NAVTREE_ENABLED, Default(true) },
            { CfgEnums.SEARCH_DO_REMOTE_LOOKUP, Default(true) },
            { CfgEnums.SEARCH_INCLUDE_LOCAL_FAVORITES, Default(true) },
            { CfgEnums.SEARCH_INCLUDE_NAVTREE, Default(true) },
            { CfgEnums.SEARCH_INCLUDE_ACTIVE_SYSTEM_FAVORITES, Default(true) },
            { CfgEnums.SEARCH_USE_DESKTOP_SEARCH, Default(true) },
            { CfgEnums.BALLOON_DYNAMIC_SEARCHPROVIDER_ENABLED, Default(true) },
            { CfgEnums.USE_CLASSIC_BACKEND_EASY_ACCESS_TILE, Default(true) },
        };
#pragma warning restore 618

        /// <summary>
        /// The type comes from the value, e.g. Default(true) records bool and
        /// Default(NwbcEntryPage.START_PAGE) records NwbcEntryPage.
        /// </summary>
        private static KeyValuePair<Type, object> Default(object value)
        {
            return new KeyValuePair<Type, object>(value.GetType(), value);
        }

        public static NwbcConfiguration Instance
        {
            get
            {
                lock (_lock)
                {
                    // The lock keeps two first readers from building two instances; if the
                    // constructor throws, _instance stays null and the next read tries again.
                    return _instance ?? (_instance = new NwbcConfiguration());
                }
            }
        }

        /// <summary>
        /// The folder of the configuration files: NWBC_CONFIG_DIR, else SAP/NWBC in the user's
        /// application-data folder.
        /// </summary>
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("NWBC_CONFIG_DIR");
                return folder.IsSet() ? folder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP", "NWBC");
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(Folder, FileName); }
        }

        private NwbcConfiguration()
        {
            // Defaults go in first, so a property the file does not mention keeps its default.
            foreach (var entry in Defaults)
            {
                _properties[entry.Key] = new CfgProperty(entry.Key, entry.Value.Key, entry.Value.Value);
            }

            // Without a file the defaults stand and nothing is written here.
            if (!File.Exists(FilePath))
            {
                return;
            }

            var doc = new XmlDocument();
            doc.Load(FilePath);
            foreach (XmlNode node in doc.SelectNodes("/configuration/property"))
            {
                CfgEnums id;
                // Property names that match no CfgEnums member are skipped.
                if (!Enum.TryParse(node.GetAttribute("name"), out id))
                {
                    continue;
                }
                CfgProperty property = _properties[id];
                // A badly formed value throws out of the constructor, so reading Instance fails.
                property.Value = Parse(property.Type, node.GetAttribute("value"));
                // Only the exact text "true" marks a property read-only.
                property.IsReadOnly = node.GetAttribute("readonly") == "true";
            }
        }

        private static object Parse(Type type, string text)
        {
            // Null stays null, so the property reads as unset.
            if (text == null)
            {
                return null;
            }
            if (type.IsEnum)
            {
                // Enum names are matched case-sensitively: "INDEX_PAGE" parses, "index_page"
                // throws ArgumentException.
                return Enum.Parse(type, text);
            }
            // Bool text parses without regard to case, so the "True" or "False" that Save writes
            // reads back.
            return Convert.ChangeType(text, type);
        }

        public CfgProperty GetSingleProperty(CfgEnums id)
        {
            return _properties[id];
        }

        public object GetSinglePropertyValue(CfgEnums id)
        {
            return _properties[id].Value;
        }

        public object GetSinglePropertyValue(CfgEnums id, object defaultValue)
        {
            // Falls back only when the stored value is null, not when it equals the default.
            return _properties[id].Value ?? defaultValue;
        }

        public T GetSinglePropertyValue<T>(CfgEnums id)
        {
            object value = _properties[id].Value;
            // Null becomes default(T), e.g. false for the unset ALLOW_TEMPORARY_CONNECTIONS; a T
            // that does not match the stored type throws InvalidCastException.
            return value == null ? default(T) : (T)value;
        }

        /// <summary>
        /// Sets the value; with persist, writes the configuration file. A read-only property
        /// keeps its value.
        /// </summary>
        public void SetSinglePropertyValue(CfgEnums id, object value, bool persist)
        {
            CfgProperty property = _properties[id];
            // A read-only property is skipped silently: no change and no save.
            if (property.IsReadOnly)
            {
                return;
            }
            // The value is stored without checking it against the property's type.
            property.Value = value;
            if (persist)
            {
                Save();
            }
        }

        /// <summary>
        /// Sets an attribute of the property for this run only.
        /// </summary>
        public void SetTemporarelyPropertyAttributeGlobal(CfgEnums id, CfgUtil.CustomAttributeID attribute, bool value)
        {
            // Attributes never reach the file, so a restart loses them; setting an attribute twice
            // keeps the last value.
            _properties[id].Attributes[attribute] = value;
        }

        /// <summary>
        /// Hides the classic Easy Access page for this run.
        /// </summary>
        public void SetSapEasyAccessToNonVisible()
        {
            // Writes Value directly, without the IsReadOnly check or the save of
            // SetSinglePropertyValue.
            _properties[CfgEnums.USE_CLASSIC_BACKEND_EASY_ACCESS_TILE].Value = false;
        }

        private void Save()
        {
            var doc = new XmlDocument();
            // The existing file is loaded first so entries that are not rewritten below, such as
            // read-only ones, stay as they are.
            if (File.Exists(FilePath))
            {
                doc.Load(FilePath);
            }
            else
            {
                doc.AppendChild(doc.CreateElement("configuration"));
            }

            // Properties read-only since startup are left out entirely.
            foreach (CfgProperty property in _properties.Values.Where(p => !p.IsReadOnly))
            {
                // Enum names contain no quotes, so the XPath literal stays well formed.
                var node = (XmlElement)doc.SelectSingleNode("/configuration/property[@name='" + property.Id + "']");
                // A property without an entry that still equals its default gets no entry, e.g.
                // FAVORITES_ENABLED at true writes nothing but at false adds one; an entry the
                // loaded file now marks read-only is also left.
                if ((node == null && Equals(property.Value, Defaults[property.Id].Value)) || node?.GetAttribute("readonly") == "true")
                {
                    continue;
                }
                if (node == null)
                {
                    node = doc.CreateElement("property");
                    node.SetAttribute("name", property.Id.ToString());
                    doc.DocumentElement.AppendChild(node);
                }
                // A null value drops the value attribute, while the entry itself and its name
                // remain.
                if (property.Value == null)
                {
                    node.RemoveAttribute("value");
                }
                else
                {
                    // ToString writes enum names and "True"/"False" for bools, both of which Parse
                    // reads back.
                    node.SetAttribute("value", property.Value.ToString());
                }
            }

            // The folder may not exist yet on a first save.
            Directory.CreateDirectory(Folder);
            doc.Save(FilePath);
        }
    }
}
