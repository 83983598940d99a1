using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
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

        /// <summary>
        /// Runs the test against a bridge written as the README shows (no config-id, the caches'
        /// servers with their client ports) and the bridge service's management calls.
        /// </summary>
        private async Task AgainstBridge(Func<HttpClient, Task> test)
        {
            File.WriteAllText(BridgeConfigurationManager.ConfigFile,
                "<configuration><bridge-config id=\"pageBridge\" bridge-nodes=\"" + Node + "\" num-bridge-nodes=\"1\" bridge-active=\"" + Node + "\" bridge-port=\"9900\">" +
                "<queue optimized=\"False\" size=\"10\"/><perf-counter enabled=\"False\"/>" +
                "<cache cache-id=\"" + ManagementServiceFixture.CacheName + ".west\" status=\"active\"><server name=\"127.0.0.1:" + ServiceConfiguration.Port + "\"/></cache>" +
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
                await test(client);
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

        /// <summary>A bridge without a config-id is known by its name.</summary>
        [Fact]
        public Task TheBridgeListShowsTheBridgeOfTheNodeWithItsCaches() => AgainstBridge(async client =>
        {
            string html = await client.GetStringAsync("/Bridges");

            Assert.Contains("pageBridge</a>", html);
            Assert.Contains(ManagementServiceFixture.CacheName + ".west (active)", html);
            Assert.Contains("sourceCache.east (active)", html);
            Assert.Contains("<h1>Bridge pageBridge</h1>", await client.GetStringAsync("/Bridges/details?bridgeConfigId=pageBridge"));
        });

        /// <summary>
        /// The role change of a local cache with a cache-bridge reaches the cache's node on its
        /// management port, though the bridge names the cache's client port, and then the bridge.
        /// </summary>
        [Fact]
        public Task ACachesRoleChangeFromTheDetailsPageReachesItsNodeAndTheBridge() => AgainstBridge(async client =>
        {
            string config = File.ReadAllText(CacheConfigManager.ConfigFile);
            File.WriteAllText(CacheConfigManager.ConfigFile, config.Replace("</cache-settings>", "<cache-bridge id=\"pageBridge\" environment=\"west\" port=\"1\"><server name=\"127.0.0.1\"/></cache-bridge></cache-settings>"));
            try
            {
                await client.GetStringAsync("/Bridges");
                string html = await client.GetStringAsync("/Bridges/details?bridgeConfigId=pageBridge");
                var response = await client.PostAsync("/Bridges/details?handler=ChangeBridgeCacheRole", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["__RequestVerificationToken"] = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
                    ["configID"] = "pageBridge",
                    ["cacheCompleteName"] = ManagementServiceFixture.CacheName + ".west",
                    ["cacheRole"] = "passive"
                }));

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                DateTime end = DateTime.UtcNow.AddSeconds(10);
                // The bridge's file may be read while the bridge writes it: such a read counts as not yet.
                while (DateTime.UtcNow < end) { try { if (Status() == "passive passive") break; } catch (System.Xml.XmlException) { } await Task.Delay(100); }
                Assert.Equal("passive passive", Status());
            }
            finally
            {
                File.WriteAllText(CacheConfigManager.ConfigFile, config);
            }
        });

        /// <summary>Stopping the bridge on a node that no longer holds it answers with the node's message, not a server error.</summary>
        [Fact]
        public Task StoppingANodeThatNoLongerHoldsTheBridgeReportsIt() => AgainstBridge(async client =>
        {
            await client.GetStringAsync("/Bridges");
            string html = await client.GetStringAsync("/Bridges/details?bridgeConfigId=pageBridge");
            File.WriteAllText(BridgeConfigurationManager.ConfigFile, "<configuration></configuration>");
            BridgeConfigurationManager.ScanConfiguration();

            var response = await client.PostAsync("/Bridges/details?handler=StopNode", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["__RequestVerificationToken"] = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
                ["configId"] = "pageBridge",
                ["bridgeName"] = "pageBridge",
                ["nodesToStop"] = Node
            }));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("pageBridge", await response.Content.ReadAsStringAsync());
        });

        /// <summary>A cache's environment that no cache of the bridge has is free, though a cache id of the bridge holds its name.</summary>
        [Fact]
        public Task AnEnvironmentThatOnlyACacheIdOfTheBridgeHoldsIsFree() => AgainstBridge(async client =>
        {
            await client.GetStringAsync("/Bridges");
            string html = await client.GetStringAsync("/Bridges/addclusteredcache?configId=pageBridge&bridgename=pageBridge");

            var response = await client.PostAsync("/Bridges/addclusteredcache?handler=CheckCacheFullName", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["__RequestVerificationToken"] = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
                ["configId"] = "pageBridge",
                ["cacheFullName"] = "orders.source"
            }));

            Assert.Equal("true", await response.Content.ReadAsStringAsync());
        });

        /// <summary>The cache's role in the node's config.ncconf and in the bridge's bridge.ncconf.</summary>
        private static string Status()
        {
            BridgeConfigurationManager.ScanConfiguration();
            return CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Bridge.Status + " " +
                BridgeConfigurationManager.GetBridgeConfiguration("pageBridge").TargetCacheConfigList.Find(c => c.CacheID == ManagementServiceFixture.CacheName + ".west").Status;
        }
    }
}
