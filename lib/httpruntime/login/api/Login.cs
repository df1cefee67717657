using System;
using System.Security;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.login.api
{
    /// <summary>
    /// The login screen of a connection: asks the user for user and password.
    /// </summary>
    public interface ILoginUi
    {
        /// <summary>
        /// False when the user cancels.
        /// </summary>
        bool GetCredentials(Connection connection, ref string user, out SecureString password);
    }

    /// <summary>
    /// Gives the login screen for a connection.
    /// </summary>
    public delegate ILoginUi GetLoginUi(Connection connection);

    /// <summary>
    /// The system refused the user's credentials, or the user gave none.
    /// </summary>
    public class LogonUnsuccessfulException : Exception
    {
        public LogonUnsuccessfulException(Connection connection, string message) : base(message)
        {
            Connection = connection;
        }

        public Connection Connection { get; }
    }
}
