using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.settings
{
    /// <summary>
    /// The user's settings, each kept under a scope (such as a system), read from Settings.xml in
    /// the configuration folder: &lt;settings&gt;&lt;setting scope="..." key="..." value="..."/&gt;...
    /// A setting the file does not hold takes the default the caller gives.
    /// </summary>
    public class Settings
    {
        public const string FileName = "Settings.xml";

        public static readonly Settings INSTANCE = new Settings();

        private Dictionary<string, string> _values;
        private DateTime _loaded;

        /// <summary>
        /// The settings of the file, read again when the file has changed.
        /// </summary>
        private Dictionary<string, string> Values
        {
            get
            {
                lock (this)
                {
                    string path = Path.Combine(NwbcConfiguration.Folder, FileName);
                    DateTime written = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                    if (_values == null || written != _loaded)
                    {
                        _values = Load(path);
                        _loaded = written;
                    }
                    return _values;
                }
            }
        }

        private static Dictionary<string, string> Load(string path)
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                var doc = new XmlDocument();
                doc.Load(path);
                foreach (XmlNode node in doc.SelectNodes("/settings/setting"))
                {
                    values[Key(node.GetAttribute("key"), node.GetAttribute("scope"))] = node.GetAttribute("value");
                }
            }
            return values;
        }

        private static string Key(string key, string scope)
        {
            return scope + "\n" + key;
        }

        public bool FetchBoolean(string key, bool defaultValue, string scope)
        {
            string value;
            bool result;
            return Values.TryGetValue(Key(key, scope), out value) && bool.TryParse(value, out result) ? result : defaultValue;
        }

        public int FetchInteger(string key, int defaultValue, string scope)
        {
            string value;
            int result;
            return Values.TryGetValue(Key(key, scope), out value) && int.TryParse(value, out result) ? result : defaultValue;
        }
    }
}
