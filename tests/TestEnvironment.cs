using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nwbc.Tests
{
    /// <summary>
    /// Points the user's application-data folder and the configuration folder of the program at a
    /// fresh temporary folder, once for the test run.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string Folder = Create();

        private static string Create()
        {
            string folder = Path.Combine(Path.GetTempPath(), "nwbc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            com.sap.nw.nwbc.util.trace.Log.Level = System.Diagnostics.TraceLevel.Error;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Environment.SetEnvironmentVariable("APPDATA", folder);
            Environment.SetEnvironmentVariable("NWBC_CONFIG_DIR", Path.Combine(folder, "SAP", "NWBC"));
            Directory.CreateDirectory(Path.Combine(folder, "SAP", "NWBC"));
            return folder;
        }

        /// <summary>
        /// Makes sure the folders are set.
        /// </summary>
        public static void Init()
        {
            Directory.CreateDirectory(Folder);
        }

        public static string ConfigFolder
        {
            get { return Path.Combine(Folder, "SAP", "NWBC"); }
        }
    }
}
