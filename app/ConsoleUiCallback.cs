/*
 * Prints the host's user-interface events as text lines on the given writer and answers its
 * callbacks without any window. Dialogs, warnings and errors return their default answer, and
 * logon data is read line by line from the given reader. Queries about suspended pages, start URLs
 * and the active window answer with false, null or a zero handle. Two signals let a caller follow
 * the session: Started completes at the first StartupFinished, and LoggedOff is set by LogOffInUi.
 * GetLoginUi returns this same object, so logon prompts use the same reader and writer.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.httpruntime.login.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation;
using GuiScripting;

namespace com.sap.nw.nwbc.app
{
    /// <summary>
    /// The user interface of the program on the console: messages, warnings and errors are
    /// printed, a dialog answers with its default button, user and password are read from the
    /// console, titles and navigations are printed, and windows are counted.
    /// </summary>
    public class ConsoleUiCallback : IUiCallback, ILoginUi
    {
        /// <summary>
        /// Any TextReader works here, for example a StringReader that holds scripted user and
        /// password lines.
        /// </summary>
        private readonly TextReader _in;
        private readonly TextWriter _out;
        /// <summary>
        /// Counter behind CreateNewShellWindow; it starts at 0, so the first window id is 1.
        /// </summary>
        private int _windows;

        public ConsoleUiCallback(TextReader input, TextWriter output)
        {
            _in = input;
            _out = output;
        }

        public FederatedRuntime Runtime { get; private set; }

        /// <summary>
        /// Completes with the connection once a logon has finished.
        /// </summary>
        public TaskCompletionSource<Connection> Started { get; } = new TaskCompletionSource<Connection>();

        /// <summary>
        /// Set when the user logs off.
        /// </summary>
        public ManualResetEventSlim LoggedOff { get; } = new ManualResetEventSlim();

        public void SetRuntime(FederatedRuntime federatedRuntime)
        {
            Runtime = federatedRuntime;
        }

        /// <summary>
        /// The answer is always 0, whatever type and buttons ask for.
        /// </summary>
        public int ShowModalDialog(int type, string title, string message, int buttons)
        {
            _out.WriteLine(title + ": " + message);
            return 0;
        }

        public object GetSapGuiShortCutSession(string shortCutPath)
        {
            // The shortcut file is parsed once, and its system, client, user and language feed the
            // session request below.
            var shortcut = new com.sap.nw.nwbc.sapgui_com.api.SapShortcut(shortCutPath);
            return GuiApplication.Instance.OpenSession(shortcut.SystemName, null, shortcut.Client, shortcut.User, shortcut.Language);
        }

        public void TitleChanged(SessionId sessionId, string title)
        {
            _out.WriteLine("Title of " + sessionId + ": " + title);
        }

        public Task StartupFinished(Connection connection, string error)
        {
            // The error is appended only when it is non-empty, e.g. a connection named DEV with
            // error "" prints "Logged on to DEV".
            _out.WriteLine("Logged on to " + connection.Name + (string.IsNullOrEmpty(error) ? "" : ": " + error));
            // TrySetResult does not throw on a second logon; the first connection stays the task's
            // result.
            Started.TrySetResult(connection);
            return Task.FromResult(0);
        }

        public void CloseCanvas(SessionId sessionId)
        {
            _out.WriteLine("Closed " + sessionId);
        }

        public void OnFoundationResumeLastSuspendedURL(Connection connection, SessionId sessionId)
        {
            _out.WriteLine("Resume last page of " + sessionId);
        }

        public void OnFoundationResumeSuspendedURL(Connection connection, SessionId sessionId, string url, bool useSuspendedUrlForResume, Postbody postBody)
        {
            _out.WriteLine("Resume " + url + " in " + sessionId);
        }

        public bool OnFoundationSuspendedURLExists(SessionId sessionId)
        {
            return false;
        }

        public string GetStartUrl(SessionId id)
        {
            return null;
        }

        public void NavigateInUi(NavigationContext context)
        {
            // A null Node makes both ?. parts null, and string concatenation turns them into empty
            // text; a null context would still throw.
            _out.WriteLine("Navigate to " + context.Node?.DisplayName + " " + context.Node?.Url);
        }

        public Task HighlightNode_Async(SessionId sessionId, string nodeId)
        {
            _out.WriteLine("Highlight " + nodeId);
            return Task.FromResult(0);
        }

        public string ShowWarning(string title, string message, string defaultButton, params string[] buttons)
        {
            _out.WriteLine("Warning: " + title + ": " + message);
            // Buttons are ignored and defaultButton is passed back unchanged, null included.
            return defaultButton;
        }

        public string ShowError(string title, string message, string defaultButton, params string[] buttons)
        {
            _out.WriteLine("Error: " + title + ": " + message);
            return defaultButton;
        }

        public void UserPasswordNeeded(ref string user, ref SecureString password, out bool dataConfirmed)
        {
            // The current user is shown in brackets; an empty line keeps it.
            _out.Write("User [" + user + "]: ");
            string line = _in.ReadLine();
            // A null line (end of input) also keeps the user.
            if (!string.IsNullOrEmpty(line))
            {
                user = line;
            }
            _out.Write("Password: ");
            string text = _in.ReadLine();
            // The incoming password is replaced, never extended, so the result holds exactly the
            // typed characters.
            password = new SecureString();
            foreach (char c in text ?? "")
            {
                password.AppendChar(c);
            }
            // Only end of input counts as cancel: an empty password line gives an empty
            // SecureString and true. For example, input "\nsecret\n" keeps the user, gives a
            // 6-character password and confirms it.
            dataConfirmed = text != null;
        }

        public ILoginUi GetLoginUi(Connection connection)
        {
            return this;
        }

        public bool GetCredentials(Connection connection, ref string user, out SecureString password)
        {
            _out.WriteLine("Logon to " + connection.Name);
            // An out parameter must be assigned before it can be passed by ref; UserPasswordNeeded
            // then replaces it.
            password = null;
            bool confirmed;
            UserPasswordNeeded(ref user, ref password, out confirmed);
            return confirmed;
        }

        public void StartDesktopSearch(string query)
        {
            _out.WriteLine("Desktop search: " + query);
        }

        public Task<CanvasWindowId> CreateNewShellWindow()
        {
            // Interlocked keeps ids distinct under concurrent calls: 1, 2, 3 and so on.
            return Task.FromResult(new CanvasWindowId(Interlocked.Increment(ref _windows)));
        }

        public void LogOffInUi(string logOffUrl)
        {
            _out.WriteLine("Logged off");
            // The event stays set, so a waiter that starts later also returns at once.
            LoggedOff.Set();
        }

        public void NotifyFlpReady(string tabId)
        {
            _out.WriteLine("Launchpad ready in " + tabId);
        }

        public void ApplyFlpTheme(string themeResult)
        {
            _out.WriteLine("Theme: " + themeResult);
        }

        public void OnFlpThemeChanged()
        {
            _out.WriteLine("Theme changed");
        }

        public void ApplyFlpLanguage(string language, string tabId)
        {
            _out.WriteLine("Language of " + tabId + ": " + language);
        }

        public nint GetHandleOfActiveWindow()
        {
            return IntPtr.Zero;
        }

        public void SetBusyCursor(bool b)
        {
        }

        public void ShowPreloadingWindow(string loadingText)
        {
            _out.WriteLine(loadingText);
        }

        public void HidePreloadingWindow()
        {
        }

        public void SendInitLsapiCommand(Connection connection)
        {
        }

        public void SendPersistedDataChanged(string serviceGuuid, PersistedDataType dataType, RefreshDataState refreshState, bool toSender)
        {
            // Only the type and refresh state are printed; the service id and toSender are not
            // used.
            _out.WriteLine("Changed " + dataType + " (" + refreshState + ")");
        }

        public void ResolveStartupIntent(string intent)
        {
            _out.WriteLine("Start intent: " + intent);
        }

        public void OnFlpVersionReceived(FlpVersion versioString)
        {
            _out.WriteLine("Launchpad version " + versioString);
        }
    }
}
