using System;
using System.IO;
using System.Windows.Forms;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.uiutil.implementation
{
    /// <summary>
    /// Shows a status text for a window while it is in use.
    /// </summary>
    public class UiStatus : IDisposable
    {
        private readonly CanvasWindowId _windowId;

        public UiStatus(CanvasWindowId windowId, string text)
        {
            _windowId = windowId;
            Log.Info("Status of window ", windowId, ": ", text);
        }

        public void Dispose()
        {
            Log.Info("Status of window ", _windowId, " cleared");
        }
    }

    /// <summary>
    /// The program's icon in the notification area, which shows balloon messages.
    /// </summary>
    public class NwbcTrayIcon
    {
        public static readonly NwbcTrayIcon INSTANCE = new NwbcTrayIcon();

        private NotifyIcon _icon;

        public void ShowBalloon(ToolTipIcon icon, string title, string message, EventHandler onClick)
        {
            if (_icon == null)
            {
                _icon = new NotifyIcon { Text = "Business Client", Visible = true };
            }
            _icon.BalloonTipClicked += onClick;
            _icon.ShowBalloonTip(10000, title, message, icon);
        }
    }

    public static class ThemeImage
    {
        /// <summary>
        /// The folder the theme's images lie in, beside the program.
        /// </summary>
        public static Uri GetThemeBase()
        {
            return new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "theme") + Path.DirectorySeparatorChar);
        }
    }
}
