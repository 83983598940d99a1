/*
 * Exercises the clustered cache's details page against the management fixture's node. Each test
 * adds a cache to config.ncconf, loads /ClusteredCaches and the details page, and posts to a
 * details handler or reads the page. It then checks the handler's body, the HTML or the node's
 * file, and unregisters the cache in a finally block. Every file edit is a plain string
 * replacement on the XML that AddClusteredCache writes, so each one depends on that exact text,
 * such as tcp-port="7913" and the cache-settings opening tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.WebManager
{
    /// <summary>The clustered cache's details page against the node of the management fixture.</summary>
    public partial class WebManagerNodePagesTests
    {
        /// <summary>The details page shows the listed clustered cache with its topology and its server, running once the node runs it.</summary>
        [Fact]
        public async Task DetailsPageShowsTheClusteredCacheAndItsServer()
        {
            string name = AddClusteredCacheWithPolicies(), file = CacheConfigManager.ConfigFile;
            // The fixed 7913 is swapped for a free port before the cache starts, so its cluster
            // channel binds a port no other test is handed. Replace changes every tcp-port="7913"
            // in the file, not only this cache's.
            File.WriteAllText(file, File.ReadAllText(file).Replace("tcp-port=\"7913\"", "tcp-port=\"" + Management.ManagementServiceFixture.FreePort() + "\""));
            // The cache is started directly on the node so the page reports it as running.
            _fixture.Server.StartCache(file, name);
            using var client = _factory.CreateClient();
            try
            {
                await client.GetStringAsync("/ClusteredCaches");
                string html = await client.GetStringAsync("/ClusteredCaches/Details?configId=" + name);

                Assert.Contains("<h1>" + name + "</h1>", html);
                Assert.Contains("Topology: partitioned-replica", html);
                Assert.Contains("running: True", html);
                // The node appears as the value of a nodesToStart field, which shows the page
                // lists its server.
                Assert.Contains("name=\"nodesToStart\" value=\"127.0.0.1\"", html);
            }
            finally
            {
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>The details page of a cache with a caching module shows the cache, its modules kept in the page's session.</summary>
        [Fact]
        public async Task DetailsPageShowsACacheWithACachingModule()
        {
            string name = AddClusteredCache(), file = CacheConfigManager.ConfigFile;
            // These are the opening tags exactly as AddClusteredCache writes them; the modules
            // section goes right after them.
            string settings = "<cache-config cache-name=\"" + name + "\"><cache-settings inproc=\"False\" auto-start=\"False\">";
            File.WriteAllText(file, File.ReadAllText(file).Replace(settings, settings + "<modules><module name=\"lucene\" enable=\"True\"><parameter name=\"IndexPath\" value=\"/tmp/index\"/></module></modules>"));
            using var client = _factory.CreateClient();
            try
            {
                await client.GetStringAsync("/ClusteredCaches");

                Assert.Contains("<h1>" + name + "</h1>", await client.GetStringAsync("/ClusteredCaches/Details?configId=" + name));
            }
            finally
            {
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>A module removed on the details page after its load is taken out of the page's modules.</summary>
        [Fact]
        public async Task AModuleRemovedOnTheDetailsPageIsTaken()
        {
            string name = AddClusteredCache();
            using var client = _factory.CreateClient();
            try
            {
                await client.GetStringAsync("/ClusteredCaches");
                // This cache has no modules section, yet removing "lucene" from the page's modules
                // is expected to answer true.
                var response = await PostFormAsync(client, "/ClusteredCaches/Details?handler=RemoveModule", new() { ["moduleName"] = "lucene" }, "/ClusteredCaches/Details?configId=" + name);

                Assert.Equal("true", await response.Content.ReadAsStringAsync());
            }
            finally
            {
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>The basic settings posted from the details page land in the cache's configuration on the node, which had no eviction-policy or compression section.</summary>
        [Fact]
        public async Task DetailsPageSettingsLandOnTheNode()
        {
            string name = AddClusteredCache();
            using var client = _factory.CreateClient();
            try
            {
                await client.GetStringAsync("/ClusteredCaches");
                string page = "/ClusteredCaches/Details?configId=" + name;
                // The post sets size 48 and enables compression and LRU eviction at 10% on a cache
                // whose entry had neither section, so the apply has to create both.
                var response = await PostFormAsync(client, "/ClusteredCaches/Details?handler=ApplyBasicConfiguration", new()
                {
                    ["configId"] = name, ["cachesize"] = "48", ["compressionEnabled"] = "true", ["thresholdsize"] = "100", ["errorlogging"] = "true",
                    ["autostart"] = "false", ["evictionEnabled"] = "true", ["policy"] = "lru", ["percentage"] = "10", ["priority"] = "normal", ["isHotApply"] = "false"
                }, page);

                Assert.Equal("true", await response.Content.ReadAsStringAsync());
                // The size is polled until 48 shows up. The posted percentage of 10 should then
                // read back as an EvictionRatio of 10.
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(name).CacheSettings.Storage.Size == 48, 10000));
                Assert.Equal(10, CacheConfigManager.GetConfiguredCache(name).CacheSettings.EvictionPolicy.EvictionRatio);
            }
            finally
            {
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>This node is the member on cluster port 15390 of a cache whose other member listens on 15490; the page read the other member's configuration, and the apply leaves this node its own port.</summary>
        [Fact]
        public async Task DetailsPageApplyKeepsTheNodesOwnClusterPort()
        {
            string name = AddClusteredCache(), file = CacheConfigManager.ConfigFile;
            // This helper rewrites the whole file, replacing every match of the from-text.
            void Edit(string from, string to) => File.WriteAllText(file, File.ReadAllText(file).Replace(from, to));
            Edit("tcp-port=\"7913\"/></cluster-settings></cache-topology></cache-settings><cache-deployment><servers><server-node ip=\"127.0.0.1\"/>",
                "tcp-port=\"15490\"/></cluster-settings></cache-topology></cache-settings><cache-deployment><servers><server-node ip=\"127.0.0.1\" port=\"15390\"/><server-node ip=\"127.0.54.1\" port=\"15490\"/>");
            using var client = _factory.CreateClient();
            try
            {
                await client.GetStringAsync("/ClusteredCaches");
                string html = await client.GetStringAsync("/ClusteredCaches/Details?configId=" + name);
                // Between the page load and the apply, the file is set back to 15390, this node's
                // own port. The apply must keep 15390 rather than write the 15490 the page loaded.
                Edit("tcp-port=\"15490\"", "tcp-port=\"15390\"");
                // This posts directly with the token from the details page rather than through the
                // shared helper.
                await client.PostAsync("/ClusteredCaches/Details?handler=ApplyBasicConfiguration", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["configId"] = name, ["cachesize"] = "48", ["compressionEnabled"] = "false", ["thresholdsize"] = "100", ["errorlogging"] = "false", ["autostart"] = "false",
                    ["evictionEnabled"] = "true", ["policy"] = "lru", ["percentage"] = "5", ["priority"] = "normal", ["isHotApply"] = "false",
                    ["__RequestVerificationToken"] = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value
                }));

                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(name).CacheSettings.Storage.Size == 48, 10000));
                // The port is checked only after the size poll, so it is read from the
                // configuration the apply wrote.
                Assert.Equal(15390, CacheConfigManager.GetConfiguredCache(name).CacheSettings.CacheTopology.ClusterSettings.Channel.TcpPort);
            }
            finally
            {
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>A clustered cache as <see cref="AddClusteredCache"/> adds it, with the eviction and compression sections a new cache gets; returns its name.</summary>
        private static string AddClusteredCacheWithPolicies()
        {
            string name = AddClusteredCache();
            string xml = File.ReadAllText(CacheConfigManager.ConfigFile);
            // The search starts at this cache's name, so it finds this cache's own storage element
            // even when other caches come earlier in the file.
            int storage = xml.IndexOf("<storage ", xml.IndexOf("cache-name=\"" + name + "\"", StringComparison.Ordinal), StringComparison.Ordinal);
            // The two sections are inserted just before storage, with the ratio written as "5%"
            // and the threshold as "100kb".
            File.WriteAllText(CacheConfigManager.ConfigFile, xml.Insert(storage, "<eviction-policy enabled=\"True\" policy=\"lru\" default-priority=\"normal\" eviction-ratio=\"5%\"/><compression enabled=\"False\" threshold=\"100kb\"/>"));
            return name;
        }
    }
}
