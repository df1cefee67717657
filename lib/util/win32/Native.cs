using System;
using System.Windows.Forms;

namespace com.sap.nw.nwbc.util.win32
{
    /// <summary>
    /// Calls of the desktop's user interface.
    /// </summary>
    public static class Native
    {
        public enum MessageBoxOptions
        {
            Ok,
        }

        /// <summary>
        /// Shows a message box with an OK button.
        /// </summary>
        public static int MessageBox(IntPtr owner, string text, string caption, MessageBoxOptions options)
        {
            return (int)System.Windows.Forms.MessageBox.Show(text, caption, MessageBoxButtons.OK);
        }
    }

    /// <summary>
    /// The browser's security-zone manager, which maps a URL to its zone.
    /// </summary>
    public interface IInternetSecurityManager
    {
        void MapUrlToZone(string url, out uint zone, uint flags);
    }
}
