using System.IO;
using System.Net;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Management;
using Alachisoft.NCache.WebManager.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Alachisoft.NCache.Tests.WebManager
{
    /// <summary>The bridge pages against the bridge service's management calls served in the process, for the node of the management fixture.</summary>
    [Collection("Management service")]
    public class WebManagerBridgePagesTests : IClassFixture<WebApplicationFactory<CloudAuthController>>
    {
        private const string Node = "127.0.0.1";
        private readonly WebApplicationFactory<CloudAuthController> _factory;

        public WebManagerBridgePagesTests(ManagementServiceFixture fixture, WebApplicationFactory<CloudAuthController> factory)
        {
            _factory = factory;
        }

        /// <summary>A bridge written as the README shows, without a config-id: known by its name.</summary>
        [Fact]
        public async Task TheBridgeListShowsTheBridgeOfTheNodeWithItsCaches()
        {
            File.WriteAllText(BridgeConfigurationManager.ConfigFile,
                "<configuration><bridge-config id=\"pageBridge\" bridge-nodes=\"" + Node + "\" num-bridge-nodes=\"1\" bridge-active=\"" + Node + "\" bridge-port=\"9900\">" +
                "<queue optimized=\"False\" size=\"10\"/><perf-counter enabled=\"False\"/>" +
                "<cache cache-id=\"" + ManagementServiceFixture.CacheName + ".west\" status=\"passive\"><server name=\"127.0.0.1:1\"/></cache>" +
                "<cache cache-id=\"sourceCache.east\" status=\"active\"><server name=\"127.0.0.1:1\"/></cache>" +
                "</bridge-config></configuration>");
            BridgeConfigurationManager.ScanConfiguration();
            SocketServer.SocketServer management = new SocketServer.SocketServer(0, 32768, 32768);
            management.Start(IPAddress.Loopback, LoggerNames.ManagementLogs, "NManagement Bridge Service", CommandManagerType.NCacheManagement, ConnectionManagerType.Management, SocketServerInitializer.None);
            int toolsPort = BridgeConfigurationManager.NCacheTcpPort;
            BridgeConfigurationManager.NCacheTcpPort = management.Port;
            try
            {
                using var client = _factory.CreateClient();
                string html = await client.GetStringAsync("/Bridges");

                Assert.Contains("pageBridge</a>", html);
                Assert.Contains(ManagementServiceFixture.CacheName + ".west (passive)", html);
                Assert.Contains("sourceCache.east (active)", html);
                Assert.Contains("<h1>Bridge pageBridge</h1>", await client.GetStringAsync("/Bridges/details?bridgeConfigId=pageBridge"));
            }
            finally
            {
                BridgeNodeManager.Instance.Delete(Node);
                BridgeConfigurationManager.NCacheTcpPort = toolsPort;
                management.Stop();
                File.Delete(BridgeConfigurationManager.ConfigFile);
                BridgeConfigurationManager.ScanConfiguration();
            }
        }
    }
}
