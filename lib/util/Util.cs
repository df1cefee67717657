using System;
using System.IO;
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

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// A pair of values.
    /// </summary>
    public class Tuple<TFirst, TSecond>
    {
        public readonly TFirst first;
        public readonly TSecond second;

        public Tuple(TFirst first, TSecond second)
        {
            this.first = first;
            this.second = second;
        }
    }
}

namespace com.sap.nw.nwbc.util
{
    public static class SystemUtil
    {
        /// <summary>
        /// The assembly of the program, which holds the runtime.
        /// </summary>
        public static System.Reflection.Assembly GetMainAssembly()
        {
            return typeof(SystemUtil).Assembly;
        }
    }

    /// <summary>
    /// Numbered backups of a file beside it: name.1.bak is the newest.
    /// </summary>
    public static class FileBackup
    {
        private static string BackupName(string fileName, int number)
        {
            return fileName + "." + number + ".bak";
        }

        /// <summary>
        /// The backups of the file, newest first.
        /// </summary>
        public static IOrderedEnumerable<string> GetListOfBackups(string fileName)
        {
            int count = 0;
            while (File.Exists(BackupName(fileName, count + 1)))
            {
                count++;
            }
            return Enumerable.Range(1, count).Select(number => BackupName(fileName, number)).OrderByDescending(File.GetLastWriteTimeUtc);
        }

        public static bool FindBackup(string fileName)
        {
            return File.Exists(BackupName(fileName, 1));
        }

        /// <summary>
        /// The newest backup; null when there is none.
        /// </summary>
        public static string GetLatestBackupFileName(string fileName)
        {
            return FindBackup(fileName) ? BackupName(fileName, 1) : null;
        }

        /// <summary>
        /// Copies the file to a new newest backup and keeps at most maxBackups of them.
        /// </summary>
        public static void MakeBackup(string fileName, int maxBackups)
        {
            if (!File.Exists(fileName))
            {
                return;
            }
            for (int number = maxBackups - 1; number >= 1; number--)
            {
                if (File.Exists(BackupName(fileName, number)))
                {
                    File.Copy(BackupName(fileName, number), BackupName(fileName, number + 1), true);
                }
            }
            File.Copy(fileName, BackupName(fileName, 1), true);
        }
    }
}
