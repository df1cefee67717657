// Stand-in for the browser's security-zone manager, a Windows COM component that cannot be
// created under Mono. It maps a URL to a zone by its own rules: a local file is LocalMachine, a
// host without dots is Intranet, a host listed in NWBC_TRUSTED_HOSTS (comma-separated, a listed
// domain also covers its subdomains) is Trusted, and any other host is Internet.
using System;
using System.Linq;

namespace com.sap.nw.nwbc.util.win32
{
    public class InternetZoneManager : IInternetSecurityManager
    {
        private const uint LocalMachine = 0, Intranet = 1, Trusted = 2, Internet = 3;

        public void MapUrlToZone(string url, out uint zone, uint flags)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                zone = Internet;
            }
            else if (uri.IsFile)
            {
                zone = LocalMachine;
            }
            else if (!uri.Host.Contains("."))
            {
                zone = Intranet;
            }
            else
            {
                string[] trusted = (Environment.GetEnvironmentVariable("NWBC_TRUSTED_HOSTS") ?? "")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(h => h.Trim().ToLowerInvariant()).ToArray();
                string host = uri.Host.ToLowerInvariant();
                zone = trusted.Any(t => host == t || host.EndsWith("." + t)) ? Trusted : Internet;
            }
        }
    }
}
