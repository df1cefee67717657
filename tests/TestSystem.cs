using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Backend;
using com.sap.nw.nwbc.app;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation;

namespace Nwbc.Tests
{
    /// <summary>
    /// The stand-in backend on a free port, a landscape that names it, and runtimes started as
    /// the program starts them, with the console user interface reading the given input.
    /// </summary>
    public static class TestSystem
    {
        public const string DevGuid = "4f1c2a5e-0000-4000-8000-000000000001";
        public const string GuiGuid = "4f1c2a5e-0000-4000-8000-000000000002";

        public static readonly BackendServer Backend = StartBackend();

        private static BackendServer StartBackend()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new BackendServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "backend.xml"));
            server.Start();
            return server;
        }

        /// <summary>
        /// Writes the sample landscape with the HTTP system on the backend's port.
        /// </summary>
        public static void WriteLandscape(string folder = null)
        {
            string sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample", LandscapeAccessor.FileName));
            File.WriteAllText(Path.Combine(folder ?? TestEnvironment.ConfigFolder, LandscapeAccessor.FileName), sample.Replace("127.0.0.1:50080", "127.0.0.1:" + Backend.Port));
            Landscape.Instance.ResetInstance().Wait();
        }

        /// <summary>
        /// Runs the program in a process of its own over the configuration folder, with the input;
        /// a run not ended after the time is ended here. Gives what the program printed.
        /// </summary>
        public static string RunProgram(string configFolder, string argument, string input, int milliseconds)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nwbc.exe") + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["NWBC_CONFIG_DIR"] = configFolder;
            using (Process program = Process.Start(start))
            {
                Task<string> output = program.StandardOutput.ReadToEndAsync();
                program.StandardInput.Write(input);
                program.StandardInput.Close();
                if (!program.WaitForExit(milliseconds))
                {
                    program.Kill();
                }
                return output.Result;
            }
        }

        /// <summary>
        /// A new runtime over a fresh landscape, with the console user interface reading input.
        /// </summary>
        public static FederatedRuntime NewRuntime(out ConsoleUiCallback ui, out StringWriter output, string input = "demo\nwelcome\n")
        {
            TestEnvironment.Init();
            WriteLandscape();
            LastOutput = output = new StringWriter();
            ui = new ConsoleUiCallback(new StringReader(input), TextWriter.Synchronized(output));
            return new FederatedRuntime(ui);
        }

        /// <summary>
        /// Takes every connection of the runtime offline, so that no system is logged on.
        /// </summary>
        public static void TakeOffline(FederatedRuntime runtime)
        {
            foreach (Connection online in runtime.ActiveConnections.ToList())
            {
                online.SetStatus(ConnectionState.OFFLINE);
            }
        }

        /// <summary>
        /// What the user interface of the runtime made last printed.
        /// </summary>
        public static StringWriter LastOutput { get; private set; }

        /// <summary>
        /// A runtime logged on to the HTTP system, once its tree is loaded.
        /// </summary>
        public static async Task<FederatedRuntime> LoggedOn()
        {
            ConsoleUiCallback ui;
            StringWriter output;
            FederatedRuntime runtime = NewRuntime(out ui, out output);
            await runtime.ActivateConnection(DevGuid, null);
            await ui.Started.Task;
            return runtime;
        }
    }
}
