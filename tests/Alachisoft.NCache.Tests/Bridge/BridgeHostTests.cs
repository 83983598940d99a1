using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Security;
using Alachisoft.NCache.SocketServer;
using Xunit;

namespace Alachisoft.NCache.Tests.Bridge
{
    /// <summary>The bridge host as the bridge daemon starts it, in a process without its own settings.</summary>
    [Collection("Client API")]
    public class BridgeHostTests
    {
        [Fact]
        public void WithoutABindAddressTheBridgeHostStartsListening()
        {
            // The service's settings name its cluster address, as the published service's do.
            string previousDir = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
            string dir = Path.Combine(Path.GetTempPath(), "ncache-bridgehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "bin", "service"));
            File.WriteAllText(Path.Combine(dir, "bin", "service", "Alachisoft.NCache.Daemon.dll.config"),
                "<configuration><appSettings><add key=\"NCacheServer.BindToClusterIP\" value=\"127.0.0.1\"/></appSettings></configuration>");
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", dir);
            ISecurityProvider security = NodeSecurityProvider.NodeSecurity.SecurityProvider;
            NBridgeHost host = new NBridgeHost();
            try
            {
                host.Start();
                using (TcpClient client = new TcpClient())
                    client.Connect(IPAddress.Loopback, 9816);
            }
            finally
            {
                host.Stop();
                NodeSecurityProvider.NodeSecurity.SetSecurityProvider(security);
                // This process's bridge service has no daemon of its own: the other tests' bridges start as before the licence check.
                typeof(BridgeServer).GetProperty("LicenceRefusal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
                Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", previousDir);
                ServiceConfiguration.Load();
                BridgeConfigurationManager.ScanConfiguration();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
