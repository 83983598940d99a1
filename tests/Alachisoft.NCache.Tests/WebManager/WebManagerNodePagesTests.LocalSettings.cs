/*
 * Tests of the local cache settings pages, driven through an in-process HTTP client from the web
 * application factory. Each test checks that a post took effect by reading the node's stored
 * configuration or the running server's statistics. The tests share the fixture's one cache and
 * configuration file, so every test that changes settings puts a baseline back in a finally block:
 * size 64, clean-up interval 1, eviction ratio 5. Posts go through PostFormAsync, which first GETs
 * the form page for its antiforgery token, and BrowserForm turns a rendered form into the fields a
 * browser would submit. Checks that wait on a save poll with SpinWait.SpinUntil for up to ten
 * seconds.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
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
            // This URL is used two ways: the GET that yields the config id, and the formPage whose
            // GET supplies the token, while the posts themselves go to the bare path.
            string page = "/LocalCaches/Settings?cacheName=" + ManagementServiceFixture.CacheName;
            using var client = _factory.CreateClient();
            // The config id comes from the hidden input the page renders, and the posted form
            // carries it back.
            string configId = Regex.Match(await client.GetStringAsync(page), "name=\"CacheConfig.ConfigID\" value=\"([^\"]*)\"").Groups[1].Value;
            // Form is a hand-written field set in which only size and interval vary between the
            // two saves. The other fields pin the policies to known values: lru eviction, logging,
            // read-through, write-through, default absolute expiration and email alerts all off.
            Dictionary<string, string> Form(string size, string interval) => new()
            {
                ["CacheConfig.ConfigID"] = configId, ["CacheConfig.Name"] = ManagementServiceFixture.CacheName,
                ["CacheConfig.CacheSettings.Storage.Size"] = size, ["CacheConfig.CacheSettings.Cleanup.Interval"] = interval,
                ["CacheConfig.CacheSettings.AutoStartCacheOnServiceStartup"] = "true", ["CacheConfig.CacheSettings.Log.Enabled"] = "false",
                ["CacheConfig.CacheSettings.EvictionPolicy.Policy"] = "lru", ["CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled"] = "false",
                ["CacheConfig.CacheSettings.CacheLoader.Provider.AssemblyName"] = "", ["CacheConfig.CacheSettings.BackingSource.Readthru.Enabled"] = "false",
                ["CacheConfig.CacheSettings.BackingSource.Writethru.Enabled"] = "false", ["CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.EmailNotificationEnabled"] = "false"
            };
            // Each save is made under its own assertions, so both the first save and the restore
            // must succeed for the test to pass.
            try
            {
                // Saves a size of 100 and a clean-up interval of 7, with the token fetched from
                // the settings page that carries the query string.
                await PostFormAsync(client, "/LocalCaches/Settings", Form("100", "7"), page);
                // The interval is polled first and the size is then read once, because both values
                // come from the same save.
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Cleanup.Interval == 7, 10000));
                Assert.Equal(100, CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Storage.Size);
            }
            finally
            {
                // A second save reads back the sections the first one wrote (an empty modules list among them).
                await PostFormAsync(client, "/LocalCaches/Settings", Form("64", "1"), page);
                // The restore is asserted too, so a failing second save fails the test and does
                // not pass silently.
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Cleanup.Interval == 1, 10000));
            }
        }

        /// <summary>A module added on the settings page after its load is taken into the page's modules.</summary>
        [Fact]
        public async Task AModuleAddedOnTheSettingsPageIsTaken()
        {
            // The token comes from a GET of this page, although the post goes to the AddModule
            // handler.
            string page = "/LocalCaches/Settings?cacheName=" + ManagementServiceFixture.CacheName;
            using var client = _factory.CreateClient();

            // The key parameters[IndexPath] uses the bracketed form that model binding reads as a
            // dictionary entry keyed IndexPath, with /tmp/index as its value.
            var response = await PostFormAsync(client, "/LocalCaches/Settings?handler=AddModule", new()
            {
                ["moduleName"] = "lucene", ["parameters[IndexPath]"] = "/tmp/index", ["editProvider"] = "false"
            }, page);

            // The body must be exactly an empty JSON object; any other reply from the handler
            // fails the comparison.
            Assert.Equal("{}", await response.Content.ReadAsStringAsync());
        }

        /// <summary>The settings form posted as the browser sends it, no expiration ticked, saves the new size and leaves expiration off.</summary>
        [Fact]
        public async Task SettingsFormWithNoExpirationTickedSavesTheSize()
        {
            string page = "/LocalCaches/Settings?cacheName=" + ManagementServiceFixture.CacheName;
            using var client = _factory.CreateClient();
            // Starting from the rendered form keeps every other field as the page shows it.
            // Because BrowserForm leaves out unticked checkboxes, the expiration boxes are absent,
            // just as a browser sends them.
            var form = BrowserForm(await client.GetStringAsync(page));
            form["CacheConfig.CacheSettings.Storage.Size"] = "80";
            try
            {
                // Here the page with its query string is both the post target and the token
                // source.
                var response = await PostFormAsync(client, page, form);

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Storage.Size == 80, 10000));
                // This checks that expiration fields left out of the post are read as off.
                Assert.False(CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.ExpirationPolicy.IsExpirationEnabled);
            }
            finally
            {
                // The same form is reused with the size back at 64; PostFormAsync overwrites its
                // stale token with a fresh one.
                form["CacheConfig.CacheSettings.Storage.Size"] = "64";
                await PostFormAsync(client, page, form);
            }
        }

        /// <summary>A hot apply below the data the running cache holds is refused; one the data fits in is applied to the running cache.</summary>
        [Fact]
        public async Task HotApplyRefusesASizeBelowTheDataAndAppliesOneItFits()
        {
            string page = "/LocalCaches/Settings?cacheName=" + ManagementServiceFixture.CacheName;
            using var client = _factory.CreateClient();
            // Save re-reads the rendered form on every call, so each post starts from the
            // configuration the previous save left. Setting IsHotApply turns the save into a hot
            // apply on the running cache.
            async Task<HttpResponseMessage> Save(string size, bool hot)
            {
                var form = BrowserForm(await client.GetStringAsync(page));
                form["CacheConfig.CacheSettings.Storage.Size"] = size;
                if (hot) form["IsHotApply"] = "true";
                return await PostFormAsync(client, page, form);
            }
            // The cache's settings lack the eviction-policy and compression sections a hot apply edits, as the service's example config does.
            File.WriteAllText(CacheConfigManager.ConfigFile, Regex.Replace(File.ReadAllText(CacheConfigManager.ConfigFile), "<(eviction-policy|compression) [^>]*/>", ""));
            // Puts a 2 MB byte array into the running cache directly through the server, so the
            // cache holds more data than a 1 MB size allows.
            _fixture.Server.GetCacheInstanceIgnoreReplica(ManagementServiceFixture.CacheName, null, null, false, false, false, null, false)
                .Insert("big", new byte[2 * 1024 * 1024], null, null, null, null, null, null, Cache.LocalCacheFixture.Flag(), null, 0, Alachisoft.NCache.Common.Locking.LockAccessType.IGNORE_LOCK, null, null, Cache.LocalCacheFixture.Context(), null, null);
            try
            {
                // The sizes are in megabytes, as the MaxSize check below shows, so a hot apply of
                // 1 MB is below the 2 MB held and the page must show the refusal.
                Assert.Contains("You need to remove some data from cache before applying the new size.", await (await Save("1", true)).Content.ReadAsStringAsync());

                // A hot apply of 100 MB holds the 2 MB item, so it is accepted.
                Assert.Equal(HttpStatusCode.OK, (await Save("100", true)).StatusCode);
                // MaxSize is reported in bytes: 100 × 1024 × 1024 = 104,857,600. IsRunning comes
                // first, so the && skips GetStatistics while the cache is not running.
                Assert.True(SpinWait.SpinUntil(() => _fixture.Server.IsRunning(ManagementServiceFixture.CacheName) && _fixture.Server.GetStatistics(ManagementServiceFixture.CacheName).MaxSize == 100L * 1024 * 1024, 10000));
            }
            finally
            {
                // The 64 MB restore also holds the 2 MB item, so this hot apply is not refused.
                await Save("64", true);
                Assert.True(SpinWait.SpinUntil(() => _fixture.Server.IsRunning(ManagementServiceFixture.CacheName) && _fixture.Server.GetStatistics(ManagementServiceFixture.CacheName).MaxSize == 64L * 1024 * 1024, 10000));
            }
        }

        /// <summary>A hot apply keeps the eviction percentage the form posts.</summary>
        [Fact]
        public async Task HotApplyKeepsTheEvictionPercentageOfTheForm()
        {
            string page = "/LocalCaches/Settings?cacheName=" + ManagementServiceFixture.CacheName;
            using var client = _factory.CreateClient();
            var form = BrowserForm(await client.GetStringAsync(page));
            form["IsHotApply"] = "true";
            // EvictionRatio is set only after BrowserForm has run, so the post carries 7 whatever
            // the page rendered for that field.
            form["EvictionRatio"] = "7";
            try
            {
                await PostFormAsync(client, page, form);
                // The ?. allows for a configuration with no eviction-policy section, which the
                // hot-apply test above strips out. The ratio is compared as the decimal 7m.
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.EvictionPolicy?.EvictionRatio == 7m, 10000));
            }
            finally
            {
                // The ratio goes back to 5 on the same hot-apply form.
                form["EvictionRatio"] = "5";
                await PostFormAsync(client, page, form);
            }
        }

        /// <summary>The smaller settings page tells a save by its success message and a failed one by the error, each in its own alert.</summary>
        [Fact]
        public async Task SmallSettingsPageShowsTheSuccessOfASaveAndTheErrorOfAFailure()
        {
            // The smaller page takes the cache name as a path segment rather than a query string.
            string page = "/LocalCaches/settings/" + ManagementServiceFixture.CacheName;
            using var client = _factory.CreateClient();

            // InvalidCleanupInterval is the field name this handler reads the clean-up interval
            // from.
            string saved = await (await PostFormAsync(client, page + "?handler=SaveSettings", new() { ["cacheSize"] = "64", ["InvalidCleanupInterval"] = "1" }, page)).Content.ReadAsStringAsync();
            // The post names a cache the node lacks, while the token still comes from the real
            // cache's page.
            string failed = await (await PostFormAsync(client, "/LocalCaches/settings/noSuchCache?handler=SaveSettings", new() { ["cacheSize"] = "64" }, page)).Content.ReadAsStringAsync();

            // The page HTML-encodes the quotes around the name as &#x27;, so the patterns match
            // the encoded text, and \s* allows whitespace before the message.
            Assert.Matches("class=\"alert alert-success\"[^>]*>\\s*Settings of cache &#x27;" + ManagementServiceFixture.CacheName + "&#x27; are saved.", saved);
            Assert.Matches("class=\"alert alert-danger\"[^>]*>\\s*Could not find the cache named &#x27;noSuchCache&#x27;", failed);
        }

        /// <summary>The smaller settings page at /LocalCaches/settings/{cache}, served beside the full one, saves the size and clean-up interval it posts.</summary>
        [Fact]
        public async Task SmallLocalCacheSettingsPageSavesToTheNode()
        {
            string page = "/LocalCaches/settings/" + ManagementServiceFixture.CacheName;
            using var client = _factory.CreateClient();
            // This confirms that the page resolved the cache from the route segment before
            // anything is posted to it.
            Assert.Contains("name=\"cacheName\" id=\"cacheName\" value=\"" + ManagementServiceFixture.CacheName + "\"", await client.GetStringAsync(page));
            try
            {
                // The post carries no cache name field, so the route segment alone selects the
                // cache.
                await PostFormAsync(client, page + "?handler=SaveSettings", new() { ["cacheSize"] = "100", ["InvalidCleanupInterval"] = "7" }, page);
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Cleanup.Interval == 7, 10000));
                Assert.Equal(100, CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Storage.Size);
            }
            finally
            {
                // Puts size 64 and interval 1 back through the same handler.
                await PostFormAsync(client, page + "?handler=SaveSettings", new() { ["cacheSize"] = "64", ["InvalidCleanupInterval"] = "1" }, page);
            }
        }
    }
}
