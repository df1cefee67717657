using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.httpruntime.login.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.sapguiruntime.core;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Nwbc.Tests")]

namespace com.sap.nw.nwbc.app
{
    /// <summary>
    /// The start: nwbc [system name or id | URL | shortcut file]. Without an argument the last
    /// used system is started. After the logon the federated navigation tree is printed; the
    /// program ends when the user logs off or presses Enter.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var callback = new ConsoleUiCallback(Console.In, Console.Out);
            int result = Start(args.FirstOrDefault(), callback, Console.Out).Result;
            if (result == 0)
            {
                Task.WaitAny(Task.Run(() => Console.In.ReadLine()), Task.Run(() => callback.LoggedOff.Wait()));
            }
            return result;
        }

        /// <summary>
        /// Creates the runtime, logs on to the system the argument names and prints the federated
        /// tree. 0 when the logon succeeded, 1 when it did not.
        /// </summary>
        public static async Task<int> Start(string argument, ConsoleUiCallback callback, TextWriter output)
        {
            // the favorites and the recent systems are saved into this folder, which nothing else makes
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP", "NWBC"));
            var runtime = new FederatedRuntime(callback);
            try
            {
                Connection connection = await FindConnection(runtime, argument ?? (string)NwbcConfig.INSTANCE.GetSinglePropertyValue(CfgEnums.LAST_USED_SYSTEM_ID));
                if (connection == null)
                {
                    callback.ShowError("Start", "No system found for '" + argument + "'", "OK");
                    return 1;
                }

                connection = await runtime.ActivateConnection(connection.LandscapeService.GUID, null);
                if (connection == null || connection.Status.State != ConnectionState.ONLINE)
                {
                    callback.ShowError("Start", "Logon failed", "OK");
                    return 1;
                }
            }
            catch (LogonUnsuccessfulException e)
            {
                callback.ShowError("Logon", e.Message, "OK");
                return 1;
            }
            catch (Exception e) when (e is System.Net.WebException || e is UriFormatException)
            {
                callback.ShowError("Start", e.Message, "OK");
                return 1;
            }

            await callback.Started.Task;
            await PrintTree(runtime.GetFederatedVirtualRoot(), output, "");
            return 0;
        }

        private static async Task<Connection> FindConnection(FederatedRuntime runtime, string argument)
        {
            if (string.IsNullOrEmpty(argument))
            {
                return null;
            }
            if (argument.Contains("://"))
            {
                return runtime.GetOrCreateConnectionForStartup(argument, new SapNwbcUrl(argument));
            }
            if (File.Exists(argument))
            {
                return await runtime.FindOrCreateConnectionForSapShortcut(SapGuiRuntime.Instance, new SapShortcut(argument));
            }
            return runtime.FindConnection(argument) ?? runtime.FindConnectionById(argument);
        }

        private static async Task PrintTree(Node node, TextWriter output, string indent)
        {
            foreach (Node child in await node.GetChildren())
            {
                output.WriteLine(indent + child.DisplayName + "  [" + child.Id + "]" + (string.IsNullOrEmpty(child.Url) ? "" : "  " + child.Url));
                await PrintTree(child, output, indent + "  ");
            }
        }
    }
}
