/*
 * Keeps the landscape: HTTP systems, launchpad systems, desktop-GUI systems and search providers,
 * loaded lazily from the landscape file in the configuration folder and rewritten in full when a
 * saved service is added or removed. The service classes only hold properties; LandscapeAccessor
 * maps each one to a Service element through its kind attribute and back. Landscape holds a single
 * accessor created on first use, and LandscapeLocal returns that same one. IsTemporary separates
 * what GetServices and GetTempServices return, and ToBeSaved decides whether a service reaches the
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.config.ServiceLandscape
{
    /// <summary>
    /// A service of the landscape: a system or a search provider.
    /// </summary>
    public class LandscapeService : ILandscapeItem
    {
        /// <summary>
        /// Each new instance gets a fresh GUID; Load replaces it with the file's uuid when there is
        /// one.
        /// </summary>
        public string GUID { get; set; } = Guid.NewGuid().ToString();

        public string Name { get; set; }

        /// <summary>
        /// Whether the service is written to the landscape file; a service only mixed in for this
        /// run is not.
        /// </summary>
        public bool ToBeSaved { get; set; } = true;

        /// <summary>
        /// A temporary service: one made for a URL start, not configured.
        /// </summary>
        public bool IsTemporary { get; set; }

        public override string ToString()
        {
            // For example, "DEV [<guid>]"; a null Name gives " [<guid>]".
            return Name + " [" + GUID + "]";
        }
    }

    /// <summary>
    /// A system reached over HTTP.
    /// </summary>
    public class LandscapeServiceNwbc : LandscapeService
    {
        public string Url { get; set; }

        /// <summary>
        /// The name of the system's ConnectionType.
        /// </summary>
        public string Type { get; set; }

        public string Client { get; set; }

        public string Language { get; set; }

        public string User { get; set; }

        public bool UseDisplayRules { get; set; }
    }

    /// <summary>
    /// A launchpad system.
    /// </summary>
    public class LandscapeServiceFiori : LandscapeServiceNwbc
    {
        public string SystemID { get; set; }

        public string AppServer { get; set; }
    }

    /// <summary>
    /// A system reached through the desktop GUI program.
    /// </summary>
    public class LandscapeServiceSapGui : LandscapeService
    {
        public string SystemID { get; set; }

        public string Server { get; set; }

        public string Client { get; set; }

        public string Language { get; set; }

        public string User { get; set; }
    }

    /// <summary>
    /// A search provider the user or the administrator configured.
    /// </summary>
    public class LandscapeServiceSearchProvider : LandscapeService
    {
        public string Url { get; set; }

        public string Mnemonic { get; set; }

        public SearchCanvasAppType Type { get; set; }

        public bool Final { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsEnabled { get; set; } = true;
    }

    public static class LandscapeExtensionMethods
    {
        /// <summary>
        /// The ConnectionType a service's type names; Default for none or an unknown one.
        /// </summary>
        public static ConnectionType ToConnectionType(this string type)
        {
            ConnectionType result;
            // Case is ignored, so "http" and "HTTP" give the same member; null or an unknown name
            // gives Default.
            return Enum.TryParse(type, true, out result) ? result : ConnectionType.Default;
        }
    }

    public static class Landscape
    {
        private static LandscapeAccessor _instance;

        public static LandscapeAccessor Instance
        {
            // Built on the first read; LandscapeLocal hands out the same object.
            get { return _instance ?? (_instance = new LandscapeAccessor()); }
        }
    }

    /// <summary>
    /// The landscape of the local user; the same as Landscape.
    /// </summary>
    public static class LandscapeLocal
    {
        public static LandscapeAccessor Instance
        {
            get { return Landscape.Instance; }
        }
    }

    /// <summary>
    /// The landscape: the services of Landscape.xml in the configuration folder, and those added
    /// while the program runs. Added or removed services that are to be saved are written back.
    /// File format: &lt;Landscape&gt;&lt;Service kind="Nwbc|Fiori|SapGui|SearchProvider" uuid="..." name="..." .../&gt;...
    /// </summary>
    public class LandscapeAccessor
    {
        public const string FileName = "Landscape.xml";

        /// <summary>
        /// Null until the first read of Services and again after ResetInstance.
        /// </summary>
        private List<LandscapeService> _services;

        private static string FilePath
        {
            get { return Path.Combine(NwbcConfiguration.Folder, FileName); }
        }

        private List<LandscapeService> Services
        {
            get
            {
                // The lock keeps a first load and ResetInstance from running at the same time.
                lock (this)
                {
                    return _services ?? (_services = Load());
                }
            }
        }

        public List<T> GetServices<T>() where T : LandscapeService
        {
            // The type must match exactly: GetServices<LandscapeServiceNwbc>() leaves out
            // LandscapeServiceFiori entries although they derive from it, and
            // GetServices<LandscapeService>() finds none of the loaded services, since Load only
            // creates subclasses.
            return Services.Where(s => s.GetType() == typeof(T) && !s.IsTemporary).Cast<T>().ToList();
        }

        public List<T> GetTempServices<T>() where T : LandscapeService
        {
            return Services.Where(s => s.GetType() == typeof(T) && s.IsTemporary).Cast<T>().ToList();
        }

        public LandscapeService GetServiceById(string guid)
        {
            // The first match in list order wins if two services share a GUID.
            return Services.FirstOrDefault(s => s.GUID == guid);
        }

        public LandscapeService GetServiceByName(string name)
        {
            // Names are not unique; the first service in list order with that name is returned.
            return Services.FirstOrDefault(s => s.Name == name);
        }

        public void AddService(LandscapeService service)
        {
            // No duplicate check: adding the same service twice lists it twice and saves it twice.
            Services.Add(service);
            if (service.ToBeSaved)
            {
                // Save rewrites the whole file from the current list, not only this service.
                Save();
            }
        }

        public void RemoveService(LandscapeService service)
        {
            // A service that was not in the list or is not to be saved causes no write.
            if (Services.Remove(service) && service.ToBeSaved)
            {
                Save();
            }
        }

        /// <summary>
        /// Drops what was added in this run and reads the file again.
        /// </summary>
        public Task ResetInstance()
        {
            lock (this)
            {
                // The next read of Services loads the file again, so services added with ToBeSaved
                // false are gone.
                _services = null;
            }
            return Task.FromResult(0);
        }

        private static List<LandscapeService> Load()
        {
            var services = new List<LandscapeService>();
            // A missing file gives an empty list; no file is created here.
            if (!File.Exists(FilePath))
            {
                return services;
            }

            var doc = new XmlDocument();
            doc.Load(FilePath);
            foreach (XmlNode node in doc.SelectNodes("/Landscape/Service"))
            {
                LandscapeService service;
                // Elements with an unknown or missing kind are skipped before any service is made.
                switch (node.GetAttribute("kind"))
                {
                    case "Nwbc":
                    case "Fiori":
                        // Launchpad services first get their own two attributes, then share the
                        // HTTP attributes below.
                        var nwbc = node.GetAttribute("kind") == "Fiori"
                            ? new LandscapeServiceFiori { SystemID = node.GetAttribute("systemId"), AppServer = node.GetAttribute("appServer") }
                            : new LandscapeServiceNwbc();
                        nwbc.Url = node.GetAttribute("url");
                        nwbc.Type = node.GetAttribute("type");
                        nwbc.Client = node.GetAttribute("client");
                        nwbc.Language = node.GetAttribute("language");
                        nwbc.User = node.GetAttribute("user");
                        // Only the exact text "true" turns display rules on.
                        nwbc.UseDisplayRules = node.GetAttribute("displayRules") == "true";
                        service = nwbc;
                        break;
                    case "SapGui":
                        service = new LandscapeServiceSapGui
                        {
                            SystemID = node.GetAttribute("systemId"),
                            Server = node.GetAttribute("server"),
                            Client = node.GetAttribute("client"),
                            Language = node.GetAttribute("language"),
                            User = node.GetAttribute("user"),
                        };
                        break;
                    case "SearchProvider":
                        SearchCanvasAppType type;
                        // When the text does not parse, type keeps default(SearchCanvasAppType),
                        // the member with value 0.
                        Enum.TryParse(node.GetAttribute("type"), out type);
                        service = new LandscapeServiceSearchProvider
                        {
                            Url = node.GetAttribute("url"),
                            Mnemonic = node.GetAttribute("mnemonic"),
                            Type = type,
                            IsEnabled = node.GetAttribute("enabled") != "false",
                            IsReadOnly = node.GetAttribute("readonly") == "true",
                        };
                        break;
                    default:
                        continue;
                }
                // When GetAttribute yields null, the GUID made by the constructor stays.
                service.GUID = node.GetAttribute("uuid") ?? service.GUID;
                service.Name = node.GetAttribute("name");
                service.IsTemporary = node.GetAttribute("temporary") == "true";
                services.Add(service);
            }
            return services;
        }

        private void Save()
        {
            var doc = new XmlDocument();
            // The document is built from the in-memory list only, so Service elements that Load
            // skipped are not written back.
            XmlElement root = doc.CreateElement("Landscape");
            doc.AppendChild(root);
            // Temporary services are written too when ToBeSaved, with temporary="true" so Load
            // restores the flag.
            foreach (LandscapeService service in Services.Where(s => s.ToBeSaved))
            {
                XmlElement node = doc.CreateElement("Service");
                var values = new Dictionary<string, string> { { "uuid", service.GUID }, { "name", service.Name } };
                if (service.IsTemporary)
                {
                    values["temporary"] = "true";
                }
                if (service is LandscapeServiceNwbc nwbc)
                {
                    // LandscapeServiceFiori derives from LandscapeServiceNwbc, so it lands in this
                    // branch and is told apart here and below.
                    values["kind"] = service is LandscapeServiceFiori ? "Fiori" : "Nwbc";
                    values["url"] = nwbc.Url;
                    values["type"] = nwbc.Type;
                    values["client"] = nwbc.Client;
                    values["language"] = nwbc.Language;
                    values["user"] = nwbc.User;
                    // Null entries are not written (see below), so displayRules appears only when
                    // true, just as Load treats a missing one as false.
                    values["displayRules"] = nwbc.UseDisplayRules ? "true" : null;
                    if (service is LandscapeServiceFiori fiori)
                    {
                        values["systemId"] = fiori.SystemID;
                        values["appServer"] = fiori.AppServer;
                    }
                }
                else if (service is LandscapeServiceSapGui gui)
                {
                    values["kind"] = "SapGui";
                    values["systemId"] = gui.SystemID;
                    values["server"] = gui.Server;
                    values["client"] = gui.Client;
                    values["language"] = gui.Language;
                    values["user"] = gui.User;
                }
                else if (service is LandscapeServiceSearchProvider provider)
                {
                    values["kind"] = "SearchProvider";
                    values["url"] = provider.Url;
                    values["mnemonic"] = provider.Mnemonic;
                    // The enum name is written, which Enum.TryParse in Load reads back.
                    values["type"] = provider.Type.ToString();
                    // Written only for disabled providers, matching Load's enabled-unless-"false"
                    // rule.
                    values["enabled"] = provider.IsEnabled ? null : "false";
                    values["readonly"] = provider.IsReadOnly ? "true" : null;
                }
                // Null values are dropped, so unset properties leave no empty attributes.
                foreach (var value in values.Where(v => v.Value != null))
                {
                    node.SetAttribute(value.Key, value.Value);
                }
                root.AppendChild(node);
            }

            // The configuration folder may not exist before the first save.
            Directory.CreateDirectory(NwbcConfiguration.Folder);
            doc.Save(FilePath);
        }
    }
}
