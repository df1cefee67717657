/*
 * Turns the XML text a system reports of itself into a SystemInfo. Parse reads the root's
 * attributes into the properties, the param elements into a lookup by SystemInfoParamT and the
 * whitelist URLs into a list. GetParam then answers from that lookup, and SystemConfiguration only
 * wraps the root's baseUrl.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.model.api.runtime.systeminfo
{
    /// <summary>
    /// What a system reports of itself (the response of ~api/getsysteminfo):
    /// &lt;systemInfo systemId="..." client="..." language="..." baseUrl="..." accessibility="true|false"&gt;
    ///   &lt;param name="SystemInfoParamT" value="..."/&gt;... &lt;whitelist&gt;&lt;url&gt;...&lt;/url&gt;&lt;/whitelist&gt;
    /// &lt;/systemInfo&gt;
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// Filled only by Parse, with one value per parameter name; when two param elements share a
        /// name, the later one wins.
        /// </summary>
        private readonly Dictionary<SystemInfoParamT, string> _params = new Dictionary<SystemInfoParamT, string>();

        public string SystemId { get; private set; }

        public string Client { get; private set; }

        public string Language { get; private set; }

        public bool Accessibility { get; private set; }

        public List<string> Whitelist { get; } = new List<string>();

        public SystemConfiguration Configuration { get; private set; }

        /// <summary>
        /// The system info of the response; null when it is none.
        /// </summary>
        public static SystemInfo Parse(string xml, Connection connection = null)
        {
            // Text that is not set gives null without parsing, while text that is set but not
            // well-formed XML makes LoadXml throw.
            if (!xml.IsSet())
            {
                return null;
            }

            var doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode root = doc.SelectSingleNode("/systemInfo");
            // A root element other than systemInfo gives null as well.
            if (root == null)
            {
                return null;
            }

            // Only an accessibility attribute of exactly "true" sets Accessibility, so "True" or
            // "1" leave it false.
            var info = new SystemInfo
            {
                SystemId = root.GetAttribute("systemId"),
                Client = root.GetAttribute("client"),
                Language = root.GetAttribute("language"),
                Accessibility = root.GetAttribute("accessibility") == "true",
                Configuration = new SystemConfiguration(root.GetAttribute("baseUrl")),
            };
            foreach (XmlNode param in root.SelectNodes("param"))
            {
                SystemInfoParamT name;
                // Names that do not parse as a SystemInfoParamT member are skipped, so they do not
                // fail the whole parse.
                if (Enum.TryParse(param.GetAttribute("name"), out name))
                {
                    info._params[name] = param.GetAttribute("value");
                }
            }
            foreach (XmlNode url in root.SelectNodes("whitelist/url"))
            {
                // URLs are kept in document order, duplicates included.
                info.Whitelist.Add(url.InnerText);
            }
            return info;
        }

        public string GetParam(SystemInfoParamT param)
        {
            string value;
            // A parameter the response did not carry gives null.
            return _params.TryGetValue(param, out value) ? value : null;
        }
    }

    /// <summary>
    /// Where the system's client services are.
    /// </summary>
    public class SystemConfiguration
    {
        public SystemConfiguration(string fullBaseUrl)
        {
            FullBaseUrl = fullBaseUrl;
        }

        public string FullBaseUrl { get; }
    }
}
