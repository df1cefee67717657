using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util;

using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.httpruntime.core;

namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// Static class providing utility methods for the NWBC runtime.
    /// </summary>
    public static class RuntimeUtil
    {
        /// <summary>
        /// The part of a launchpad URL that opens a transaction.
        /// </summary>
        public const string EpFlpTransactionViewPrefix = "Shell-startGUI";

        /// <summary>
        /// The first connection with the same URL; else the first one with the same scheme, host
        /// and port. With ignoreAbsolutePath the same URL is any path with the same parameters.
        /// Null when none matches, or the URL is none.
        /// </summary>
        public static Connection FindConnectionByUrl(string url, IEnumerable<Connection> connections, bool ignoreAbsolutePath)
        {
            return FindConnectionByUrl(url, connections, ignoreAbsolutePath ? UriComponents.SchemeAndServer | UriComponents.Query : UriComponents.HttpRequestUrl)
                ?? FindConnectionByUrl(url, connections, UriComponents.SchemeAndServer);
        }

        /// <summary>
        /// The first connection whose URL has the same components as the given URL.
        /// </summary>
        public static Connection FindConnectionByUrl(string url, IEnumerable<Connection> connections, UriComponents components)
        {
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target))
            {
                return null;
            }

            foreach (Connection connection in connections)
            {
                Uri connectionUri;
                if (connection != null && Uri.TryCreate(connection.Url, UriKind.Absolute, out connectionUri)
                    && Uri.Compare(target, connectionUri, components, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return connection;
                }
            }
            return null;
        }

        /// <summary>
        /// The decoded value of the URL's query parameter; null when the URL has no such parameter.
        /// </summary>
        public static string GetUrlParameterValue(string url, string name)
        {
            int query = url == null ? -1 : url.IndexOf('?');
            if (query < 0)
            {
                return null;
            }
            foreach (string parameter in url.Substring(query + 1).Split('#')[0].Split('&'))
            {
                string[] pair = parameter.Split(new[] { '=' }, 2);
                if (pair[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the URL's query parameter to the value, in place of its old value.
        /// </summary>
        public static void AddOrReplaceUrlParameter(ref string url, string name, string value)
        {
            URLTools.RemoveURLParamater(ref url, name);
            url += (url.Contains("?") ? "&" : "?") + name + "=" + Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// Returns the NWBC client version.
        /// </summary>
        /// <returns>The NWBC client version with the length normalized to Major.Minor.Patch</returns>
        public static string GetClientVersion()
        {
            string clientVersion = FederatedRuntime.INSTANCE.ClientVersion;
            string patchlevel = FederatedRuntime.INSTANCE.GetPatchLevel();


            // Keeps only the first three characters, e.g. "4.10.3" becomes "4.1"; a missing or too
            // short version falls back to "4.0".
            clientVersion = (clientVersion.IsSet() && clientVersion.Length >= 3) ? clientVersion.Substring(0, 3) : "4.0";
            // Appends only the last character of the patch level, e.g. patch "12" with "4.1"
            // yields "4.1.2".
            clientVersion =  (patchlevel.IsSet()) ? clientVersion + "." + patchlevel.Substring(patchlevel.Length - 1, 1) : clientVersion;
           
            // Digits and dots pass this check, so "4.1" and "4.1.2" are kept.
            if (! clientVersion.IsSet() || ! IsVersionNumeric(clientVersion))
            {
                return "4.0.0";
            }   

		    return clientVersion;   
        }

        /// <summary>
        /// Check whether the version is numerical, that means Major.Minor.Patch
        /// for example: Version 4.1 FP2 Patch1 is returned (4.1.1)
        /// </summary>
        /// <param name="clientVersion">The version</param>
        /// <returns>True if version only contains numeric charachters</returns>
        private static bool IsVersionNumeric(string clientVersion)
        {
            string trimmedVersion = clientVersion.Trim();

            return FederatedRuntimeUtil.IsVersionNumeric(trimmedVersion);
        }

        /// <summary>
        /// Check for a personalization workcenter.
        /// </summary>
        /// <returns> the personalization node or NULL. </returns>
        public static Node CheckForPersonalizationWc()
        {
            try
            {
                IList<Node> nodes = FederatedRuntime.INSTANCE.GetPersonalizationTree().Result.Children;
                // Zero children and more than one child both give null; only a single workcenter
                // is returned.
                if (nodes.Count != 0)
                {
                    int nodesCount = nodes.Count;
                    if (nodesCount != 1)
                    {
                        Log.Debug("Unexpected number of personalization workcenters: " + nodesCount);
                        return null;
                    }

                    return nodes[0];
                }

                return null;
            }
            catch (Exception e)
            {
                // Any failure reading the tree is logged and reported as null instead of being
                // thrown.
                Log.LogException(e, "RuntimeUtil.CheckForPersonalizationWc()");
                return null;
            }
        }

        /// <summary>
        /// Get the name of the active connection
        /// </summary>
        public static String ActiveConnectionName
        {
            get
            {
                Connection con = FederatedRuntime.INSTANCE.ActivePrimaryConnection;
                if (con != null)
                {
                    return con.Name;
                }
                return null;
            }
        }

        /// <summary>
        /// Get the name of the last used connection.
        /// </summary>
        public static String LastActiveConnectionName
        {
            get
            {
                Connection con = FederatedRuntime.INSTANCE.LastUsedConnection;
                if (con != null)
                {
                    return con.Name;
                }
                return null;
            }
        }

        /// <summary>
        /// generates a given path and a modified file name
        /// </summary>
        /// <param name="fileName">the file name</param>
        /// <param name="subPath">the file path relative to the application data folder</param>
        /// <param name="additionalName">an additional short name (sid / client / user) which is added to the file name</param>
        /// <param name="extension">the file extension</param>
        /// <returns></returns>
        public static string PathAndEncodedFileName(string fileName, string subPath, string additionalName, string extension)
        {
            // generate folder if not already existing
            string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), subPath);

            // A null or empty name still produces a usable file name.
            string file = "Unknown";
            if(!String.IsNullOrEmpty(fileName))
            {
                file = fileName;
            }

            // generate file name with () encoded (to be .NET 3.5 compatible)
            file = ConvertUtils.EscapeDataStringRfc2396PlusPath(file);
            // The extra name and extension are appended after escaping, so they are not escaped
            // and should already be valid in a file name.
            file = file + additionalName;
            file = file + extension;

            // always try to generate directory will create directory if not existing already
            System.IO.Directory.CreateDirectory(path);

            // generate combined path with encoded file name
            file = System.IO.Path.Combine(path, file);

            // The directory exists once this returns; CreateDirectory does nothing if it is
            // already present.
            return file;
        }



        /// <summary>
        /// Parses old favorite formats
        /// </summary>
        /// <param name="oneRow">the full favorite string</param>
        /// <param name="childObjectId">the child object id out param</param>
        /// <param name="parentObjectId">the parent object id out param</param>
        /// <param name="client">the client out param</param>
        /// <param name="connectionName">the connectionname out param</param>
        /// <param name="user">the user of the favorite out param</param>
        /// <param name="parsingOk">a parsing ok out param</param>
        public static void ParseOldFavoriteRow(string oneRow, out string childObjectId, out string parentObjectId, out string client, out string connectionName, out string user,
            out bool parsingOk)
        {

            // All outputs are reset first so a failed parse never leaves values from an earlier
            // row.
            parsingOk = true;
            childObjectId = null;
            parentObjectId = null;
            client = null;
            connectionName = null;
            user = null;

            try
            {
                // Fields are separated by '#': field 0 is the connection name, field 1 starts with
                // a '1' flag before the parent id, and the last field holds the user after a
                // one-character prefix.
                string[] fav = oneRow.Split(new char[] { '#' });
                parentObjectId = (fav[1].IsSet() && fav[1].Substring(0, 1).Contains("1")) ? fav[1].Substring(1) : null;
                // Only rows with exactly twelve fields carry a child id, marked by a leading "01"
                // in field 2.
                if (fav.Length == 12)
                {
                    childObjectId = (fav[2].Length > 1 && fav[2].Substring(0, 2).Contains("01")) ? fav[2].Substring(2) : null;
                }
                client = GetClientFromFavoriteRow(oneRow);
                // The empty check comes after field 1 has already been read, so a row with a
                // single field fails earlier on the index and is caught the same way.
                if (!fav[1].IsSet())
                {
                    throw new Exception("Migration of Favorites failed, System id is empty");
                }
                connectionName = fav[0];
                user = GetUserOfFavorite(oneRow);

            }
            catch (System.Exception ex)
            {
                // Any parse error, including a short row, ends here with parsingOk false and the
                // outputs as far as they were filled.
                StringBuilder msg = new StringBuilder("Parsing for following favorite failed: " + oneRow);
                msg.AppendLine();
                msg.Append("Exception: " + ex);
                Log.Warn(msg);
                parsingOk = false;
            }

        }

        private static string GetUserOfFavorite(string row)
        {
            string[] fav = row.Split(new char[] { '#' });

            int favMin1 = fav.Length - 1;
            string splittedFav = fav[favMin1];
            // Drops the first character of the last field; an empty last field throws and is
            // handled by the caller's catch.
            string user = splittedFav.Substring(1, splittedFav.Length - 1);

            return user;
        }

        private static string GetClientFromFavoriteRow(string oneRow)
        {
            string client = null;
            if (oneRow.Contains("sap-client="))
            {
                int index = oneRow.IndexOf("sap-client=");
                // Takes exactly three characters after "sap-client=" (11 characters long), e.g.
                // "sap-client=100&x" yields "100"; fewer than three remaining characters throw.
                client = oneRow.Substring(index + 11, 3);
            }

            return client;
        }


        /// <summary>
        /// Replaces the host in the url.
        /// </summary>
        /// <param name="url">The url.</param>
        /// <param name="connection">The HTTP connection.</param>
        public static void ReplaceHostForWebGuiUrl(ref string url, HttpConnection connection)
        {
            if (url == null)
            {
                return;
            }

            try
            {
                int webguiPathIndex = url.IndexOf(connection.GetSysParamValue(SystemInfoParamT.CONTEXT_ROOT));
	            string partOfUrl = url.Substring(0, webguiPathIndex);
	            // Replace swaps every occurrence of that prefix, and the configured full host is
	            // lowercased.
	            url = url.Replace(partOfUrl, connection.GetSysParamValue(SystemInfoParamT.HOST).ToLower());      
            }
            catch (Exception)
            {
              
            }
        }
    }
}
