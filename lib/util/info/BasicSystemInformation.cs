using System.Net.NetworkInformation;
using System.Security.Principal;

namespace com.sap.nw.nwbc.util.info
{
    /// <summary>
    /// Facts about this machine and the running process.
    /// </summary>
    public static class BasicSystemInformation
    {
        /// <summary>
        /// Whether the user of the process is an administrator of the machine.
        /// </summary>
        public static bool ProcessCanElevateToAdmin
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>
        /// The domain this machine belongs to; empty for none (which Linux reports as "(none)").
        /// </summary>
        public static string MachineDomain
        {
            get
            {
                string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                return domain == null || domain == "(none)" ? "" : domain;
            }
        }
    }
}
