using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tests.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.WebManager
{
    /// <summary>The local cache's settings page against the fixture's node.</summary>
    public partial class WebManagerNodePagesTests
    {
        /// <summary>A size and clean-up interval saved on the settings page land in the node's configuration of the cache, and so does a second save.</summary>
        [Fact]
        public async Task LocalCacheSettingsPageSavesToTheNode()
        {
            string page = "/LocalCaches/Settings?cacheName=" + ManagementServiceFixture.CacheName;
            using var client = _factory.CreateClient();
            string configId = Regex.Match(await client.GetStringAsync(page), "name=\"CacheConfig.ConfigID\" value=\"([^\"]*)\"").Groups[1].Value;
            Dictionary<string, string> Form(string size, string interval) => new()
            {
                ["CacheConfig.ConfigID"] = configId, ["CacheConfig.Name"] = ManagementServiceFixture.CacheName,
                ["CacheConfig.CacheSettings.Storage.Size"] = size, ["CacheConfig.CacheSettings.Cleanup.Interval"] = interval,
                ["CacheConfig.CacheSettings.AutoStartCacheOnServiceStartup"] = "true", ["CacheConfig.CacheSettings.Log.Enabled"] = "false",
                ["CacheConfig.CacheSettings.EvictionPolicy.Policy"] = "lru", ["CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled"] = "false",
                ["CacheConfig.CacheSettings.CacheLoader.Provider.AssemblyName"] = "", ["CacheConfig.CacheSettings.BackingSource.Readthru.Enabled"] = "false",
                ["CacheConfig.CacheSettings.BackingSource.Writethru.Enabled"] = "false", ["CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.EmailNotificationEnabled"] = "false"
            };
            try
            {
                await PostFormAsync(client, "/LocalCaches/Settings", Form("100", "7"), page);
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Cleanup.Interval == 7, 10000));
                Assert.Equal(100, CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Storage.Size);
            }
            finally
            {
                // A second save reads back the sections the first one wrote (an empty modules list among them).
                await PostFormAsync(client, "/LocalCaches/Settings", Form("64", "1"), page);
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Cleanup.Interval == 1, 10000));
            }
        }

        /// <summary>The smaller settings page at /LocalCaches/settings/{cache}, served beside the full one, saves the size and clean-up interval it posts.</summary>
        [Fact]
        public async Task SmallLocalCacheSettingsPageSavesToTheNode()
        {
            string page = "/LocalCaches/settings/" + ManagementServiceFixture.CacheName;
            using var client = _factory.CreateClient();
            Assert.Contains("name=\"cacheName\" id=\"cacheName\" value=\"" + ManagementServiceFixture.CacheName + "\"", await client.GetStringAsync(page));
            try
            {
                await PostFormAsync(client, page + "?handler=SaveSettings", new() { ["cacheSize"] = "100", ["InvalidCleanupInterval"] = "7" }, page);
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Cleanup.Interval == 7, 10000));
                Assert.Equal(100, CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Storage.Size);
            }
            finally
            {
                await PostFormAsync(client, page + "?handler=SaveSettings", new() { ["cacheSize"] = "64", ["InvalidCleanupInterval"] = "1" }, page);
            }
        }
    }
}
