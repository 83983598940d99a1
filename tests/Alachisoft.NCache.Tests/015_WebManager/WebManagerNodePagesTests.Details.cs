using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.WebManager
{
    /// <summary>The clustered cache's details page against the node of the management fixture.</summary>
    public partial class WebManagerNodePagesTests
    {
        /// <summary>The details page shows the listed clustered cache with its topology and its server.</summary>
        [Fact]
        public async Task DetailsPageShowsTheClusteredCacheAndItsServer()
        {
            string name = AddClusteredCacheWithPolicies();
            using var client = _factory.CreateClient();
            try
            {
                await client.GetStringAsync("/ClusteredCaches");
                string html = await client.GetStringAsync("/ClusteredCaches/Details?configId=" + name);

                Assert.Contains("<h1>" + name + "</h1>", html);
                Assert.Contains("Topology: partitioned-replica", html);
                Assert.Contains("name=\"nodesToStart\" value=\"127.0.0.1\"", html);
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
                var response = await PostFormAsync(client, "/ClusteredCaches/Details?handler=ApplyBasicConfiguration", new()
                {
                    ["configId"] = name, ["cachesize"] = "48", ["compressionEnabled"] = "true", ["thresholdsize"] = "100", ["errorlogging"] = "true",
                    ["autostart"] = "false", ["evictionEnabled"] = "true", ["policy"] = "lru", ["percentage"] = "10", ["priority"] = "normal", ["isHotApply"] = "false"
                }, page);

                Assert.Equal("true", await response.Content.ReadAsStringAsync());
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(name).CacheSettings.Storage.Size == 48, 10000));
                Assert.Equal(10, CacheConfigManager.GetConfiguredCache(name).CacheSettings.EvictionPolicy.EvictionRatio);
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
            int storage = xml.IndexOf("<storage ", xml.IndexOf("cache-name=\"" + name + "\"", StringComparison.Ordinal), StringComparison.Ordinal);
            File.WriteAllText(CacheConfigManager.ConfigFile, xml.Insert(storage, "<eviction-policy enabled=\"True\" policy=\"lru\" default-priority=\"normal\" eviction-ratio=\"5%\"/><compression enabled=\"False\" threshold=\"100kb\"/>"));
            return name;
        }
    }
}
