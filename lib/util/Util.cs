using System;
using System.Linq;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util
{
    public static class ConvertUtils
    {
        /// <summary>
        /// Escapes as RFC 2396 does, and also the characters a file name may not hold.
        /// </summary>
        public static string EscapeDataStringRfc2396PlusPath(string value)
        {
            string escaped = Uri.EscapeDataString(value ?? "");
            foreach (char c in "!*'()")
            {
                escaped = escaped.Replace(c.ToString(), "%" + ((int)c).ToString("X2"));
            }
            return escaped;
        }
    }

    public static class DebugUtil
    {
        public static void IgnoreException(Exception exception, string context)
        {
            Log.Verbose("Ignored: ", context, " ", exception.Message);
        }

        public static void Todo_NotYetImplemented()
        {
            Log.Debug("Not yet implemented: ", Scope.Current(1));
        }
    }

    public static class URLTools
    {
        private static readonly string[] SessionParams = { "sap-sessionid", "sap-contextid", "sap-ext-sid" };

        /// <summary>
        /// Removes every occurrence of the query parameter from the URL.
        /// </summary>
        public static void RemoveURLParamater(ref string url, string name)
        {
            if (!url.IsSet())
            {
                return;
            }
            int query = url.IndexOf('?');
            if (query < 0)
            {
                return;
            }
            var kept = url.Substring(query + 1).Split('&')
                .Where(p => p.Length > 0 && !p.Split('=')[0].Equals(name, StringComparison.OrdinalIgnoreCase));
            string rest = string.Join("&", kept);
            url = url.Substring(0, query) + (rest.Length > 0 ? "?" + rest : "");
        }

        /// <summary>
        /// Removes the session parameters, which tie a URL to one logon.
        /// </summary>
        public static void RemoveSessionParams(ref string url)
        {
            foreach (string name in SessionParams)
            {
                RemoveURLParamater(ref url, name);
            }
        }

        public static bool IsJavascriptWndClosingUrl(string url)
        {
            return url != null && url.Replace(" ", "").StartsWith("javascript:window.close()", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Records the calls made into the shell's API in the trace.
    /// </summary>
    public class ShellApiLog
    {
        public static readonly ShellApiLog Instance = new ShellApiLog();

        public void LogMethodCall(string method)
        {
            Log.Info("Shell API call: ", method);
        }
    }

    public class NwbcException : Exception
    {
        public NwbcException(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyPatchLevelAttribute : Attribute
    {
        public AssemblyPatchLevelAttribute(string patchLevel)
        {
            PatchLevel = patchLevel;
        }

        public string PatchLevel { get; }
    }
}
