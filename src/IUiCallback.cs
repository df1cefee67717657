/*
 * Defines the operations a user interface implementation supplies through a callback object. These
 * cover modal dialogs and warnings, canvas and shell window handling, resuming suspended URLs,
 * login and password prompts, and theme and language application. They also cover busy and
 * preloading indicators and notifications about persisted data. SetRuntime hands the
 * implementation a FederatedRuntime, and several members return Task so callers can await them.
 */
using System.Security;
using System.Threading.Tasks;
using com.sap.nw.nwbc.httpruntime.login.api;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation
{
    public interface IUiCallback
    {
        void SetRuntime(FederatedRuntime federatedRuntime);

        int ShowModalDialog(int type, string title, string message, int buttons);

        object GetSapGuiShortCutSession(string shortCutPath);

        void TitleChanged(SessionId sessionId, string title);

        Task StartupFinished(Connection connection, string error);

        void CloseCanvas(SessionId sessionId);

        void OnFoundationResumeLastSuspendedURL(Connection connection, SessionId sessionId);

        void OnFoundationResumeSuspendedURL(Connection connection, SessionId sessionId, string url, bool useSuspendedUrlForResume, Postbody postBody);

        bool OnFoundationSuspendedURLExists(SessionId sessionId);

        string GetStartUrl(SessionId id);

        void NavigateInUi(NavigationContext context);

        Task HighlightNode_Async(SessionId sessionId, string nodeId);

        /// <summary>
        /// ShowWarning and ShowError take any number of button labels and return a string, unlike
        /// ShowModalDialog, which takes and returns int codes.
        /// </summary>
        string ShowWarning(string title, string message, string defaultButton, params string[] buttons);

        string ShowError(string title, string message, string defaultButton, params string[] buttons);

        /// <summary>
        /// User and password are passed by reference so the implementation can replace them, and
        /// dataConfirmed is an out flag it must always assign.
        /// </summary>
        void UserPasswordNeeded(ref string user, ref SecureString password, out bool dataConfirmed);

        void StartDesktopSearch(string query);

        ILoginUi GetLoginUi(Connection connection);

        Task<CanvasWindowId> CreateNewShellWindow();

        void LogOffInUi(string logOffUrl);

        void NotifyFlpReady(string tabId);

        void ApplyFlpTheme(string themeResult);

        void OnFlpThemeChanged();

        void ApplyFlpLanguage(string language, string tabId);

        nint GetHandleOfActiveWindow();
                
        void SetBusyCursor(bool b);

        void ShowPreloadingWindow(string loadingText);

        void HidePreloadingWindow();

        void SendInitLsapiCommand(Connection connection);

        void SendPersistedDataChanged(string serviceGuuid, PersistedDataType dataType, RefreshDataState refreshState, bool toSender);

        void ResolveStartupIntent(string intent);
        void OnFlpVersionReceived(FlpVersion versioString);
    }
}
