using System;
using System.Linq;
using System.Web;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// The kinds of system a start URL can name.
    /// </summary>
    public enum ConnectionType
    {
        Abap,
        Abap_Without_Login,
        Portal,
        Portal_Without_Login,
        Fiori,
    }

    /// <summary>
    /// A URL the client is started with: the system's logon URL and the user, language and client
    /// its query names (sap-user, sap-language, sap-client).
    /// </summary>
    public class SapNwbcUrl
    {
        private static readonly string[] LogonParameters = { "sap-user", "sap-language", "sap-client" };

        public SapNwbcUrl(string url)
        {
            CompleteUrl = url;
            var uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            User = query["sap-user"];
            Language = query["sap-language"];
            AbapClient = query["sap-client"];

            string rest = string.Join("&", query.AllKeys.Where(k => k != null && !LogonParameters.Contains(k))
                .Select(k => k + "=" + Uri.EscapeDataString(query[k])));
            LoginUrl = uri.GetLeftPart(UriPartial.Path) + (rest.IsSet() ? "?" + rest : "");

            string path = uri.AbsolutePath.ToLowerInvariant();
            ConnectionType = path.Contains("/irj/") ? ConnectionType.Portal
                : path.Contains("/ui") && uri.Fragment.IsSet() ? ConnectionType.Fiori
                : ConnectionType.Abap;
        }

        public string CompleteUrl { get; }

        /// <summary>
        /// The URL without the logon parameters.
        /// </summary>
        public string LoginUrl { get; }

        public string User { get; }

        public string Language { get; }

        public string AbapClient { get; }

        public ConnectionType ConnectionType { get; }

        public override string ToString()
        {
            return CompleteUrl;
        }
    }
}
