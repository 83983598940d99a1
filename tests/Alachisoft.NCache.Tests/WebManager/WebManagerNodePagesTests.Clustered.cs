/*
 * Drives the web manager's clustered-cache pages through the in-memory test client against the
 * local node the management fixture runs. The results are checked in the node's config.ncconf
 * through CacheConfigManager and through the fixture's server. Most tests add a
 * partitioned-replica cache straight into config.ncconf with AddClusteredCache, fetch
 * /ClusteredCaches before the page under test so the cache is listed, and post to a page handler.
 * They then unregister the cache in a finally block so its name does not stay registered. The
 * create test builds its form from the served wizard HTML and seeds the wizard's session server
 * list through ServersSeed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ClientConfiguration.Dom;
using Alachisoft.NCache.Management.ServiceControl;
using CacheServer = Alachisoft.NCache.Management.ClientConfiguration.Dom.CacheServer;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Tests.Management;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Alachisoft.NCache.Tests.WebManager
{
    /// <summary>The clustered caches' pages against the node of the management fixture.</summary>
    public partial class WebManagerNodePagesTests
    {
        /// <summary>The wizard's node check keeps a node whose installation names no server edition out of the cluster.</summary>
        [Fact]
        public async Task NewClusteredCacheWizardRefusesANodeWithoutAServerEdition()
        {
            using var client = _factory.CreateClient();

            // The check answers with a JSON value; an accepted node would not get this message.
            var response = await PostFormAsync(client, "/ClusteredCaches/New?handler=CheckNode",
                new() { ["ip"] = "127.0.0.1", ["cacheName"] = "webpor", ["topology"] = "partitioned-replica" }, "/ClusteredCaches/New");

            // The expected body is a JSON-encoded string, hence the escaped quotes; this local
            // installation is not a server edition, so the check refuses it.
            Assert.Equal("\"Cannot register cluster cache on client or developer installation.\"", await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Past the node check (its server list seeded into the session as the check leaves it, after the wizard's own GET, which clears it), the create form
        /// as the page serves it registers a partitioned-replica cache with its cluster port on the node, which the node starts.
        /// </summary>
        [Fact]
        public async Task NewClusteredCacheIsCreatedOnTheNodeAndStarts()
        {
            // A random six-hex-digit suffix keeps each test's cache name unique, so an entry left
            // by an earlier run cannot clash.
            string name = "webpor" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // This fresh port for the cache's cluster channel is later read back from the saved
            // configuration to prove the form's value was kept.
            int port = ManagementServiceFixture.FreePort();
            // WithWebHostBuilder derives a factory whose services add ServersSeed, so only this
            // client's app has the /seed-servers endpoint; the shared factory stays as it was.
            using var seeded = _factory.WithWebHostBuilder(builder => builder.ConfigureServices(services =>
                services.AddTransient<IStartupFilter>(_ => new ServersSeed())));
            using var client = seeded.CreateClient();
            try
            {
                // The wizard's GET must come first because it clears the session's server list;
                // seeding after it leaves the list as the node check would.
                string html = await client.GetStringAsync("/ClusteredCaches/New");
                // The same client carries the session cookie, so the seeded list lands in the
                // session the later POST reads.
                await client.GetAsync("/seed-servers");
                // The form is built from the HTML starting at the Cache heading, so only the
                // create section's fields are posted.
                var form = BrowserForm(html.Substring(html.IndexOf("<h2>Cache</h2>", StringComparison.Ordinal)));
                form["NewCache.Name"] = name;
                form["NewCache.CacheSettings.CacheTopology.ClusterSettings.Channel.TcpPort"] = port.ToString();
                // Group 1 of the match is the antiforgery token from the wizard page's hidden
                // field; without it the POST would be refused.
                form["__RequestVerificationToken"] = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
                // The response itself is not checked; the outcome is read from the node's
                // configuration instead.
                await client.PostAsync("/ClusteredCaches/New", new FormUrlEncodedContent(form));

                // The cache may appear in config.ncconf after the response, so the test polls for
                // up to 10 seconds.
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(name) != null, 10000));
                var config = CacheConfigManager.GetConfiguredCache(name);
                Assert.Equal("partitioned-replica", config.CacheSettings.CacheTopology.Topology);
                Assert.Equal(port, config.CacheSettings.CacheTopology.ClusterSettings.Channel.TcpPort);
                // The test starts the cache on the node and checks it runs, which proves the
                // written configuration is usable.
                _fixture.Server.StartCache(CacheConfigManager.ConfigFile, name);
                Assert.True(_fixture.Server.IsRunning(name));
            }
            finally
            {
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>The add-existing page lists the node's clustered caches with their topology.</summary>
        [Fact]
        public async Task AddExistingCachesListsTheClusteredCacheOfTheNode()
        {
            string name = AddClusteredCache();
            using var client = _factory.CreateClient();
            try
            {
                // The handler answers with JSON mapping each of the node's clustered caches to its
                // topology.
                var listed = await PostFormAsync(client, "/ClusteredCaches/addExistingCaches?handler=AddExistingCaches", new() { ["ip"] = "127.0.0.1" }, "/ClusteredCaches/addExistingCaches");

                // The assertion looks for the exact "name":"topology" pair, so it fails if the
                // cache is listed under another topology.
                Assert.Contains("\"" + name + "\":\"partitioned-replica\"", await listed.Content.ReadAsStringAsync());
            }
            finally
            {
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>The client node settings page shows the client settings of the cache on the node (as its client install writes them) and writes the changed ones back.</summary>
        [Fact]
        public async Task ClientNodeSettingsAreShownAndApplied()
        {
            string name = AddClusteredCache();
            // This is a separate connection to the local service with a 30-second timeout, used to
            // seed and read back the client configuration the page works on.
            using var server = new NCacheRPCService("").GetCacheServer(new TimeSpan(0, 0, 30), true);
            server.UpdateClientConfiguration(name, new ClientConfiguration
            {
                NodeConfiguration = new NodeConfiguration { ServerPort = 9800, ConnectionTimeout = 5, ConnectionRetries = 3, RetryInterval = 1, RequestTimeout = 90 },
                CacheConfigurationsMap = new Dictionary<string, CacheConfiguration>
                {
                    [name.ToLower()] = new CacheConfiguration { CacheId = name, ServersPriorityList = new Dictionary<int, CacheServer> { [0] = new CacheServer { ServerName = "127.0.0.1" } } }
                }
            });
            using var client = _factory.CreateClient();
            try
            {
                // The list page is loaded first so the settings page knows the cache.
                await client.GetStringAsync("/ClusteredCaches");
                string page = "/ClusteredCaches/clientnodesettings?configId=" + name + "&ip=127.0.0.1";
                // The seeded server address must appear as a field value on the page.
                Assert.Contains("value=\"127.0.0.1\"", await client.GetStringAsync(page));

                // Only ServerPort (9800 to 9810) and ConnectionTimeout (5 to 9) change; every
                // other field repeats its seeded value, so just those two are asserted.
                await PostFormAsync(client, "/ClusteredCaches/clientnodesettings", new()
                {
                    ["ClientNodeIp"] = "127.0.0.1", ["ConfigId"] = name, ["ServerPort"] = "9810", ["ConnectionTimeout"] = "9", ["ConnectionRetries"] = "3", ["RetryInterval"] = "1",
                    ["ClientRequestTimeout"] = "90", ["servers"] = "127.0.0.1"
                }, page);

                Assert.Equal(9, server.GetClientConfiguration(name).NodeConfiguration.ConnectionTimeout);
                Assert.Equal(9810, server.GetClientConfiguration(name).NodeConfiguration.ServerPort);
            }
            finally
            {
                // The cache is removed from the client configuration before it is unregistered, so
                // neither entry outlives the test.
                server.RemoveCacheFromClientConfig(name);
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>A client node whose cache has no security section takes the security posted from the details page with no user and GMSA off.</summary>
        [Fact]
        public async Task ClientNodeSecurityWithNoUserAndGmsaOffIsApplied()
        {
            string name = AddClusteredCache();
            using var server = new NCacheRPCService("").GetCacheServer(new TimeSpan(0, 0, 30), true);
            server.UpdateClientConfiguration(name, new ClientConfiguration
            {
                NodeConfiguration = new NodeConfiguration { ServerPort = 9800, ConnectionTimeout = 5, ConnectionRetries = 3, RetryInterval = 1, RequestTimeout = 90 },
                CacheConfigurationsMap = new Dictionary<string, CacheConfiguration>
                {
                    [name.ToLower()] = new CacheConfiguration { CacheId = name, ServersPriorityList = new Dictionary<int, CacheServer> { [0] = new CacheServer { ServerName = "127.0.0.1" } } }
                }
            });
            using var client = _factory.CreateClient();
            try
            {
                await client.GetStringAsync("/ClusteredCaches");
                // The security is posted as JSON holding only GmsaSettings with EnableGmsa false
                // and no user, for a cache whose client configuration has no security section.
                var response = await PostFormAsync(client, "/ClusteredCaches/Details?handler=ConfigureClientNodeSecurity", new()
                {
                    ["securityconfiguration"] = "{\"GmsaSettings\":{\"EnableGmsa\":false}}", ["clientNodeIp"] = "127.0.0.1", ["configId"] = name
                }, "/ClusteredCaches/Details?configId=" + name);

                // The handler's success answer here is an empty JSON string.
                Assert.Equal("\"\"", await response.Content.ReadAsStringAsync());
            }
            finally
            {
                server.RemoveCacheFromClientConfig(name);
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>The new client cache page gives the listed clustered cache its client cache on the node.</summary>
        [Fact]
        public async Task NewClientCacheIsAddedToTheClusteredCache()
        {
            string name = AddClusteredCache();
            using var client = _factory.CreateClient();
            try
            {
                await client.GetStringAsync("/ClusteredCaches");
                string page = "/ClusteredCaches/NewClientCache?configId=" + name;
                // The client cache is named after the clustered cache plus "_clientcache", runs
                // out of process and has a size of 64.
                await PostFormAsync(client, page, new()
                {
                    ["ClusterConfigId"] = name, ["ClientCache.Name"] = name + "_clientcache", ["clientcachetype"] = "regular", ["IsolationCC"] = "outproc",
                    ["ClientCache.CacheSettings.Storage.Size"] = "64"
                });

                // ClientCache stays null until the write lands, so the ?. keeps the 10-second poll
                // from throwing while it waits.
                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(name).CacheSettings.ClientCache?.Name == name + "_clientcache", 10000));
            }
            finally
            {
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>Adds a partitioned-replica cache of this node to its <c>config.ncconf</c>, known by its name; returns the name.</summary>
        private static string AddClusteredCache()
        {
            string name = "webpor" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string file = CacheConfigManager.ConfigFile;
            string xml = File.ReadAllText(file);
            // LastIndexOf finds the closing root tag, so the new cache-config is spliced in as the
            // root's last child.
            int end = xml.LastIndexOf("</configuration>", StringComparison.Ordinal);
            // The entry has the fixed cluster port 7913 and the exact text the Details tests match
            // and replace, such as tcp-port="7913" and the cache-settings opening tag. Changing
            // this string changes what those replacements find.
            File.WriteAllText(file, xml.Substring(0, end) + "<cache-config cache-name=\"" + name + "\"><cache-settings inproc=\"False\" auto-start=\"False\">" +
                "<storage type=\"heap\" cache-size=\"32\"/><cache-topology topology=\"partitioned-replica\"><cluster-settings operation-timeout=\"60\"><channel tcp-port=\"7913\"/></cluster-settings></cache-topology>" +
                "</cache-settings><cache-deployment><servers><server-node ip=\"127.0.0.1\"/></servers></cache-deployment></cache-config>" + xml.Substring(end));
            return name;
        }

        /// <summary>Puts this node in the wizard's session server list, where its node check would.</summary>
        private sealed class ServersSeed : IStartupFilter
        {
            /// <summary>
            /// This wraps the app's pipeline: the /seed-servers branch is mapped ahead of the app's
            /// own middleware, which next(app) then adds.
            /// </summary>
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            {
                return app =>
                {
                    // Map answers only this path; every other request goes on to the app's
                    // pipeline.
                    app.Map("/seed-servers", branch =>
                    {
                        // Session middleware is added inside the branch so this endpoint can write
                        // the session the wizard pages read.
                        branch.UseSession();
                        branch.Run(context =>
                        {
                            context.Session.Set("Servers", Helper.Serialize(new ArrayList { new ServerNode("127.0.0.1") }));
                            return Task.CompletedTask;
                        });
                    });
                    next(app);
                };
            }
        }
    }
}
