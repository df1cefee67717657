/*
 * Turns a system's search-provider XML into SearchProvider objects bound to the given connection.
 * Each provider element yields one provider with one search service built from its url and type;
 * empty or unset input returns an empty list without parsing.
 */
using System.Collections.Generic;
using System.Xml;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.httpruntime.search
{
    /// <summary>
    /// The search providers of a system (the response of ~api/getsearchproviders):
    /// &lt;searchProviders&gt;&lt;provider id="..." name="..." url="...{0}..." type="CanvasAppType" mnemonic="..."/&gt;...
    /// </summary>
    public static class HttpSearchProviders
    {
        public static List<SearchProvider> Parse(string xml, Connection connection)
        {
            var providers = new List<SearchProvider>();
            if (!xml.IsSet())
            {
                return providers;
            }
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            foreach (XmlNode node in doc.SelectNodes("/searchProviders/provider"))
            {
                CanvasAppType type;
                // A missing or unknown type leaves the enum's default value, since TryParse sets
                // it on failure and its result is ignored.
                System.Enum.TryParse(node.GetAttribute("type"), out type);
                var provider = new SearchProvider(connection)
                {
                    GUID = node.GetAttribute("id"),
                    DisplayName = node.GetAttribute("name"),
                    Mnemonic = node.GetAttribute("mnemonic"),
                };
                // The url is passed on as given, placeholder included.
                provider.Services.Add(new ClassicCanvasSearchService(node.GetAttribute("url"), type));
                providers.Add(provider);
            }
            return providers;
        }
    }
}
