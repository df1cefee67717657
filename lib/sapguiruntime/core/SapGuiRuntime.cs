using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.sapgui_com.api;
using GuiScripting;

namespace com.sap.nw.nwbc.sapguiruntime.core
{
    /// <summary>
    /// The runtime of the systems reached through the desktop GUI program: one connection per GUI
    /// system of the landscape, and the temporary ones of shortcut starts.
    /// </summary>
    public class SapGuiRuntime : Runtime
    {
        public static readonly SapGuiRuntime Instance = new SapGuiRuntime();

        public override string Name
        {
            get { return "GUI Runtime"; }
        }

        public override List<Connection> LoadConnections()
        {
            return Landscape.Instance.GetServices<LandscapeServiceSapGui>()
                .Select(s => (Connection)new SapGuiConnection(this, s) { CreatedByAdmin = true }).ToList();
        }

        /// <summary>
        /// The connection to the shortcut's system and client; a new temporary one when there is
        /// none.
        /// </summary>
        public Task<Connection> FindOrCreateTemporaryConnection(SapShortcut shortcut)
        {
            Connection connection = Connections.FirstOrDefault(c =>
                string.Equals(c.SystemId, shortcut.SystemName, StringComparison.OrdinalIgnoreCase)
                && (c.Client == null || shortcut.Client == null || c.Client == shortcut.Client));
            if (connection == null)
            {
                var service = new LandscapeServiceSapGui
                {
                    Name = shortcut.SystemName + " " + shortcut.Client,
                    SystemID = shortcut.SystemName,
                    Client = shortcut.Client,
                    User = shortcut.User,
                    Language = shortcut.Language,
                    IsTemporary = true,
                    ToBeSaved = false,
                };
                connection = new SapGuiConnection(this, service);
                Connections.Add(connection);
            }
            return Task.FromResult(connection);
        }
    }

    /// <summary>
    /// A connection to a system through the GUI program: connecting opens a session there.
    /// </summary>
    public class SapGuiConnection : Connection
    {
        public SapGuiConnection(SapGuiRuntime runtime, LandscapeServiceSapGui service)
            : base(runtime, service, ConnectionState.OFFLINE, ConnectionType.Default)
        {
            SystemId = service.SystemID;
            Client = service.Client;
            Language = service.Language;
            CurrentUser = service.User;
            Url = service.Server;
        }

        /// <summary>
        /// The session of the GUI program; null before connecting.
        /// </summary>
        public GuiSession Session { get; private set; }

        public override Task Connect(SncSsoLogonMode sncSsoMode, CanvasWindowId windowId)
        {
            SetStatus(ConnectionState.LOGGING_IN);
            Session = GuiApplication.Instance.OpenSession(SystemId, Url, Client, CurrentUser, Language);
            SetStatus(ConnectionState.ONLINE);
            RaiseLogonFinished(windowId, Task.FromResult(true));
            return Task.FromResult(0);
        }
    }
}
