using System;
using System.Runtime.InteropServices;
using System.Security.Authentication;

namespace Alachisoft.NCache.Common.TLS
{
    /// <summary>Tells whether this machine's TLS stack can use a pinned protocol version.</summary>
    public static class TlsProtocolSupport
    {
        /// <summary>
        /// Null when the version can be used here (None leaves the choice to the system); otherwise
        /// why it cannot. TLS 1.3 needs Windows build 20348 or later, and is not offered on macOS.
        /// </summary>
        public static string GetUnsupportedReason(SslProtocols protocol)
        {
            if (protocol != SslProtocols.Tls13)
                return null;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && Environment.OSVersion.Version.Build < 20348)
                return "TLS 1.3 is not supported on this Windows version (build " + Environment.OSVersion.Version.Build + "); it needs Windows Server 2022 or Windows 11. Use tls12 or auto.";

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return "TLS 1.3 is not supported on macOS. Use tls12 or auto.";

            return null;
        }
    }
}
