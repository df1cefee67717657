using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace com.sap.nw.nwbc.sapgui_com.api
{
    /// <summary>
    /// The URL of a GUI page in the browser, such as
    /// http://host:8000/sap/bc/gui/sap/its/webgui;~sysid=DEV;~service=3200?~transaction=*SU01%20USR02-BNAME=X&amp;sap-client=000&amp;sap-language=EN
    /// </summary>
    public class SapguiUrl
    {
        public SapguiUrl(string url)
        {
            var uri = new Uri(url);
            Protocol = uri.Scheme;
            Host = uri.Host;
            foreach (string part in uri.AbsolutePath.Split(';'))
            {
                if (part.StartsWith("~sysid=", StringComparison.OrdinalIgnoreCase))
                {
                    SystemId = part.Substring("~sysid=".Length);
                }
            }

            var query = HttpUtility.ParseQueryString(uri.Query);
            Client = query["sap-client"];
            Language = query["sap-language"];
            string transaction = (query["~transaction"] ?? "").TrimStart('*');
            int blank = transaction.IndexOf(' ');
            Transaction = blank < 0 ? transaction : transaction.Substring(0, blank);
            DecodedParams = blank < 0 ? "" : transaction.Substring(blank + 1);
        }

        public string Protocol { get; }
        public string Host { get; }
        public string SystemId { get; }
        public string Client { get; }
        public string Language { get; }

        /// <summary>
        /// The transaction code the page starts.
        /// </summary>
        public string Transaction { get; }

        /// <summary>
        /// The parameters given to the transaction, decoded.
        /// </summary>
        public string DecodedParams { get; }
    }

    /// <summary>
    /// A shortcut file of the GUI program: the system, client, user and language to log on with,
    /// and the command to start. Format: sections [System] (Name, Client), [User] (Name,
    /// Language) and [Function] (Command), each with key=value lines.
    /// </summary>
    public class SapShortcut
    {
        public SapShortcut(string path)
        {
            Path = path;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Contains("="))
                {
                    values[section + "." + line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
            string value;
            SystemName = values.TryGetValue("System.Name", out value) ? value : null;
            Client = values.TryGetValue("System.Client", out value) ? value : null;
            User = values.TryGetValue("User.Name", out value) ? value : null;
            Language = values.TryGetValue("User.Language", out value) ? value : null;
            Command = values.TryGetValue("Function.Command", out value) ? value : null;
        }

        public string Path { get; }
        public string SystemName { get; }
        public string Client { get; }
        public string User { get; }
        public string Language { get; }
        public string Command { get; }

        public override string ToString()
        {
            return SystemName + "/" + Client + " " + Command;
        }
    }
}
