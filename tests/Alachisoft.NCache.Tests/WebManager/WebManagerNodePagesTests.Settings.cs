/*
 * Tests of the cache list, the add-existing-cache flow, the monitor, statistics and environment
 * pages. Each test reads the HTML or JSON a page returns and compares it with the state of the
 * fixture's server. CacheRow pulls the status cell of the fixture's cache row. A test that stops
 * the cache or changes a manager setting restores it in a finally block. The hidden-cache test
 * puts the cache back in the list as its own last step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tests.Management;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Alachisoft.NCache.Tests.WebManager
{
    /// <summary>The cache list's status, the add-existing, monitor and environment pages against the fixture's node.</summary>
    public partial class WebManagerNodePagesTests
    {
        /// <summary>
        /// The pattern matches the link text of the fixture's cache, skips one cell of any text,
        /// and captures the word in the status cell. For example, the row
        /// "&gt;name&lt;/a&gt;&lt;/td&gt; &lt;td&gt;x&lt;/td&gt; &lt;td
        /// class="cache-status"&gt;Running&lt;" captures "Running".
        /// </summary>
        private static readonly string CacheRow = "\">" + ManagementServiceFixture.CacheName + "</a></td>\\s*<td>[^<]*</td>\\s*<td class=\"cache-status\">(\\w+)<";

        /// <summary>The list's status column says whether the cache runs on the node.</summary>
        [Fact]
        public async Task CacheListShowsWhetherTheCacheRunsOnTheNode()
        {
            using var client = _factory.CreateClient();
            Assert.Equal("Running", Regex.Match(await client.GetStringAsync("/LocalCaches"), CacheRow).Groups[1].Value);
            // The cache is stopped on the server directly, not through the page, so the list has
            // to reflect state it did not cause itself.
            _fixture.Server.StopCache(ManagementServiceFixture.CacheName);
            try
            {
                Assert.Equal("Stopped", Regex.Match(await client.GetStringAsync("/LocalCaches"), CacheRow).Groups[1].Value);
            }
            finally
            {
                // The cache is restarted from the configuration file, so later tests find it
                // running.
                _fixture.Server.StartCache(CacheConfigManager.ConfigFile, ManagementServiceFixture.CacheName);
            }
        }

        /// <summary>A cache hidden from the list comes back when it is added as an existing cache of the node.</summary>
        [Fact]
        public async Task HiddenCacheIsAddedBackFromTheNode()
        {
            using var client = _factory.CreateClient();
            // The config id is the query value of the link whose text is the cache name.
            string configId = Regex.Match(await client.GetStringAsync("/LocalCaches"), "configId=([^\"]+)\">" + ManagementServiceFixture.CacheName + "<").Groups[1].Value;
            // This hides the cache from the list only. The node still holds it, and the
            // add-existing posts below rely on that.
            await PostFormAsync(client, "/LocalCaches?handler=RemoveCachesFromView", new() { ["selectedcaches"] = configId }, "/LocalCaches");
            Assert.DoesNotContain(">" + ManagementServiceFixture.CacheName + "<", await client.GetStringAsync("/LocalCaches"));

            var found = await PostFormAsync(client, "/LocalCaches/addexistinglocalcache?handler=AddExistingCaches", new() { ["ip"] = "127.0.0.1" }, "/Environment");
            Assert.Contains("\"" + ManagementServiceFixture.CacheName + "\":\"local-cache\"", await found.Content.ReadAsStringAsync());
            // The second post names the node and the chosen cache, which adds the cache back to
            // the list.
            await PostFormAsync(client, "/LocalCaches/addexistinglocalcache", new() { ["ServerNode"] = "127.0.0.1", ["table_records"] = ManagementServiceFixture.CacheName }, "/Environment");

            Assert.Contains(">" + ManagementServiceFixture.CacheName + "<", await client.GetStringAsync("/LocalCaches"));
        }

        /// <summary>The monitor page shows the cache and its node, and its counters come in server and client sections.</summary>
        [Fact]
        public async Task MonitorPageShowsTheCacheAndItsCounters()
        {
            using var client = _factory.CreateClient();
            string configId = Regex.Match(await client.GetStringAsync("/LocalCaches"), "configId=([^\"]+)\">" + ManagementServiceFixture.CacheName + "<").Groups[1].Value;

            string html = await client.GetStringAsync("/Monitor?configId=" + configId);
            // The counters come from a separate handler, with isLocal telling it the cache is a
            // local one.
            string counters = await client.GetStringAsync("/Monitor?handler=Counter&isLocal=true&configId=" + configId);

            Assert.Contains("Monitor of " + ManagementServiceFixture.CacheName, html);
            Assert.Contains("Node: 127.0.0.1 · Store: Local Cache", html);
            // The body must open with a server object, then a client object, then an interval key,
            // in that order.
            Assert.Matches("^\\{\"server\":\\{.*\\},\"client\":\\{.*\\},\"interval\"", counters);
        }

        /// <summary>Every monitor and statistics link of the cache lists and the details page opens the page of its cache.</summary>
        [Fact]
        public async Task MonitorAndStatisticsLinksOpenTheirCachesPage()
        {
            // The returned name serves as the clustered cache's configId in the expected links,
            // and it is unregistered in the finally block.
            string name = AddClusteredCacheWithPolicies();
            using var client = _factory.CreateClient();
            try
            {
                var links = new List<string>();
                // Links are gathered from both lists and the details page, and HtmlDecode turns
                // the encoded &amp; in an href back into &.
                foreach (string page in new[] { "/LocalCaches", "/ClusteredCaches", "/ClusteredCaches/Details?configId=" + name })
                    foreach (Match link in Regex.Matches(await client.GetStringAsync(page), "href=\"(/(?:Monitor|Statistics)[^\"]*)\""))
                        links.Add(WebUtility.HtmlDecode(link.Groups[1].Value));

                Assert.Contains("/Monitor?configId=" + name, links);
                Assert.Contains("/Statistics?configId=" + name, links);
                // Every gathered link must answer with a success status; the link itself is the
                // failure message, so the failing one is named.
                foreach (string link in links)
                    Assert.True((await client.GetAsync(link)).IsSuccessStatusCode, link);
            }
            finally
            {
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>The monitor's server screens come as Resources/monitor.json holds them.</summary>
        [Fact]
        public async Task MonitorScreensDataIsTheMonitorFile()
        {
            using var client = _factory.CreateClient();
            var screens = JObject.Parse(await client.GetStringAsync("/Monitor?handler=ScreensData&screensType=server"));

            // Both sides are parsed, so the comparison is by JSON content rather than by text. On
            // failure, the served JSON is shown.
            Assert.True(JToken.DeepEquals(JObject.Parse(File.ReadAllText("Resources/monitor.json")), screens), screens.ToString());
        }

        /// <summary>A perfmon logs path naming a folder that already exists is saved by the monitor settings form.</summary>
        [Fact]
        public async Task MonitorSettingsSaveAPerfmonLogsPathThatExists()
        {
            // The current value is kept so the finally block can write it back.
            string saved = QuaroTix.DataSource.Models.DataContext.GetManagerSettings("PerfmonLogsPath");
            string folder = Path.Combine(_fixture.Dir, "perfmon-existing");
            Directory.CreateDirectory(folder);
            using var client = _factory.CreateClient();
            try
            {
                string html = await client.GetStringAsync("/Environment");
                // BrowserForm takes the first form it finds, so the HTML is cut at the Monitor
                // heading to reach the monitor settings form.
                var form = BrowserForm(html.Substring(html.IndexOf("<h2>Monitor</h2>", StringComparison.Ordinal)));
                form["ManagerSettings.PerfmonLogsPath"] = folder;
                // This post bypasses PostFormAsync, so the token is taken here from the same GET.
                form["__RequestVerificationToken"] = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
                await client.PostAsync("/Environment?handler=ApplyMonitorSettingsForm", new FormUrlEncodedContent(form));

                // The setting is read back from the data context rather than from the page.
                Assert.Equal(folder, QuaroTix.DataSource.Models.DataContext.GetManagerSettings("PerfmonLogsPath"));
            }
            finally
            {
                QuaroTix.DataSource.Models.DataContext.InsertManagerSettings("PerfmonLogsPath", saved);
            }
        }

        /// <summary>The environment page lists the node the web manager manages.</summary>
        [Fact]
        public async Task EnvironmentPageListsTheNode()
        {
            using var client = _factory.CreateClient();

            Assert.Contains("<td class=\"node\">127.0.0.1</td>", await client.GetStringAsync("/Environment"));
        }
    }
}
