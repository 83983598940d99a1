/*
 * A shared part of the test class. xUnit supplies the management-service collection fixture (the
 * node, its cache and its directory), a web application factory that hosts the web manager in
 * process, and an LDAP server fixture. Each test creates its own HttpClient from the factory. The
 * Collection attribute puts these tests in one xUnit collection with the other users of that
 * fixture, so they run one after another rather than in parallel on the shared node. This part
 * holds the login, start/stop, new-cache, licensing and statistics tests, plus the BrowserForm and
 * PostFormAsync helpers that every part uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tests.Licensing;
using Alachisoft.NCache.Tests.Management;
using Alachisoft.NCache.Tests.Security;
using Alachisoft.NCache.WebManager.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Alachisoft.NCache.Tests.WebManager
{
    /// <summary>The pages against the node of the management fixture, through the web manager's own pipeline.</summary>
    [Collection("Management service")]
    public partial class WebManagerNodePagesTests : IClassFixture<WebApplicationFactory<CloudAuthController>>, IClassFixture<SlapdServer>
    {
        private readonly ManagementServiceFixture _fixture;
        private readonly WebApplicationFactory<CloudAuthController> _factory;
        private readonly SlapdServer _ldap;

        public WebManagerNodePagesTests(ManagementServiceFixture fixture, WebApplicationFactory<CloudAuthController> factory, SlapdServer ldap)
        {
            _fixture = fixture;
            _factory = factory;
            _ldap = ldap;
        }

        /// <summary>With the node's security on, pages send to the login, which refuses a wrong password and lets the administrator in.</summary>
        [SlapdFact]
        public async Task LoginRefusesAWrongPasswordAndLetsTheAdministratorIn()
        {
            // Writes a security file that turns cache security on, with LDAP at the local slapd
            // port and the fixture's user as administrator. The file is deleted in the finally
            // block, so the other tests run without security.
            string security = Path.Combine(_fixture.Dir, "config", "security.ncconf");
            File.WriteAllText(security, "<configuration><cache-security enabled=\"True\"><ldap host=\"127.0.0.1\" port=\"" + _ldap.Port + "\"/>" +
                "<administrators><admin id=\"" + SlapdServer.UserId + "\" dn=\"" + SlapdServer.UserDn + "\"/></administrators></cache-security></configuration>");
            try
            {
                // With redirects off, the Location header can be read. The factory's client keeps
                // cookies, so the sign-in below carries over to later requests.
                using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
                // An unauthenticated request to the root redirects to the login page.
                Assert.Equal("/Auth/UserLogin", (await client.GetAsync("/")).Headers.Location?.OriginalString);

                var refused = await PostFormAsync(client, "/Auth/UserLogin", new() { ["UserName"] = SlapdServer.UserId, ["Password"] = "wrong" });
                Assert.Contains("Invalid username or password", await refused.Content.ReadAsStringAsync());

                var signedIn = await PostFormAsync(client, "/Auth/UserLogin", new() { ["UserName"] = SlapdServer.UserId, ["Password"] = SlapdServer.Password });
                // A sign-in that succeeds answers with a redirect. After it, the root loads and
                // the login page redirects the signed-in user back to the root.
                Assert.Equal(HttpStatusCode.Redirect, signedIn.StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/")).StatusCode);
                Assert.Equal("/", (await client.GetAsync("/Auth/UserLogin")).Headers.Location?.OriginalString);
            }
            finally
            {
                File.Delete(security);
            }
        }

        /// <summary>The list shows the node's running cache; stopping it from the list stops it on the node, starting it starts it again.</summary>
        [Fact]
        public async Task CacheListShowsTheRunningCacheThatIsStoppedAndStarted()
        {
            using var client = _factory.CreateClient();
            string html = await client.GetStringAsync("/LocalCaches");
            string configId = Regex.Match(html, "configId=([^\"]+)\">" + ManagementServiceFixture.CacheName + "<").Groups[1].Value;
            // This guards the posts below, which target the cache through this config id.
            Assert.NotEmpty(configId);
            try
            {
                // The key selectedcaches[configId] binds as a dictionary entry keyed by the config
                // id.
                await PostFormAsync(client, "/LocalCaches?handler=StopCache", new() { ["selectedcaches[" + configId + "]"] = "false" }, "/LocalCaches");
                Assert.False(_fixture.Server.IsRunning(ManagementServiceFixture.CacheName));
            }
            finally
            {
                await PostFormAsync(client, "/LocalCaches?handler=StartCache", new() { ["selectedcaches[" + configId + "]"] = "false" }, "/LocalCaches");
                // Starting is polled, while the stop above is checked right after its post.
                Assert.True(SpinWait.SpinUntil(() => _fixture.Server.IsRunning(ManagementServiceFixture.CacheName), 10000));
            }
        }

        /// <summary>The new-cache page registers the cache it is given on the node.</summary>
        [Fact]
        public async Task NewLocalCacheIsCreatedOnTheNode()
        {
            // A random suffix of eight hex characters keeps the name distinct from other caches on
            // the node.
            string name = "web" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using var client = _factory.CreateClient();
            try
            {
                // Registers a distributed-cache store with a size of 32 and lru eviction at 5
                // percent.
                await PostFormAsync(client, "/LocalCaches/new", new()
                {
                    ["Server"] = "127.0.0.1", ["NewCache.Name"] = name, ["NewCache.Store"] = "distributed-cache",
                    ["NewCache.CacheSettings.Storage.Size"] = "32", ["NewCache.CacheSettings.EvictionPolicy.Policy"] = "lru", ["evictionPercentage"] = "5"
                });

                Assert.True(SpinWait.SpinUntil(() => CacheConfigManager.GetConfiguredCache(name) != null, 10000));
                Assert.Equal(32, CacheConfigManager.GetConfiguredCache(name).CacheSettings.Storage.Size);
            }
            finally
            {
                // The new cache is unregistered even when an assertion fails, so the node keeps
                // only the fixture's cache.
                _fixture.Server.UnregisterCache(name, null, null, null, false, false, false);
            }
        }

        /// <summary>Activation from the licensing page runs the node's activation program, whose licence server refuses the key, and the page reports the refusal; the registration record written after the node first read it is kept.</summary>
        [Fact]
        public async Task LicensingPageReportsTheRefusalOfTheActivation()
        {
            string registration = Path.Combine(_fixture.Dir, "config", "registration.xml");
            // The node has read the record before it is written, as a service started before it.
            _fixture.Server.GetCachedServerLicenseInfo();
            Alachisoft.NCache.Licensing.RegistryUtil.RegUtil.LoadRegistry();
            // The record is written only after the two reads above, so the node's first read did
            // not see it.
            File.WriteAllText(registration, "<?xml version=\"1.0\"?><LicenseProperties><UserInfo><Email>ops@example.com</Email></UserInfo><Product><ProductName>Cache Server</ProductName>" +
                "<Edition>NC-ENT-53</Edition><Version>5.3.0</Version><VersionId>1</VersionId><InstallType>Enterprise</InstallType></Product></LicenseProperties>");
            // The local licence server answers the activation, and the environment variable points
            // the node's activation at it. The variable is cleared in the finally block, and the
            // using statement disposes the server when the method ends.
            using var licensing = new LicenseServerFixture();
            Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", licensing.Url);
            try
            {
                using var client = _factory.CreateClient();
                var response = await PostFormAsync(client, "/Licensing/activate?handler=Activation", new()
                {
                    ["key"] = "ABCDEFGHIJKLMNOPQRSTUVWX", ["environment"] = "production", ["clients"] = "1", ["ipAddress"] = "127.0.0.1",
                    ["registerAs"] = "cacheserver", ["licenseDuration"] = "standard"
                }, "/Licensing/activate?ip=127.0.0.1");

                // The page must report the licence server's refusal.
                Assert.Contains("Activation refused", await response.Content.ReadAsStringAsync());
            }
            finally
            {
                Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", null);
                File.Delete(registration);
            }
        }

        /// <summary>The statistics page of a listed cache shows the default counters of its store, each for the cache's instance.</summary>
        [Fact]
        public async Task StatisticsPageShowsTheDefaultCountersOfTheCache()
        {
            using var client = _factory.CreateClient();
            string list = await client.GetStringAsync("/LocalCaches");
            string configId = Regex.Match(list, "configId=([^\"]+)\">" + ManagementServiceFixture.CacheName + "<").Groups[1].Value;

            string html = await client.GetStringAsync("/Statistics?configId=" + configId);

            // The expected counter row is made of the category, the counter name, and the cache
            // name in lower case as the instance.
            Assert.Contains("<td>NCache</td><td>Hits/sec</td><td>" + ManagementServiceFixture.CacheName.ToLower() + "</td>", html);
        }

        /// <summary>The fields of the page's first form as a browser posts them: unticked boxes left out, a select's chosen (else first) option.</summary>
        private static Dictionary<string, string> BrowserForm(string html)
        {
            // The form runs from the first "<form" to the next "</form>". If the page has no form,
            // start is -1 and Substring throws.
            int start = html.IndexOf("<form", StringComparison.Ordinal);
            string form = html.Substring(start, html.IndexOf("</form>", start, StringComparison.Ordinal) - start);
            // Attr returns the decoded attribute value, or an empty string when the attribute is
            // absent. The leading \s stops "name" from matching inside "data-name". Only a checked
            // attribute with a non-empty quoted value counts as ticked.
            string Attr(string tag, string name) => WebUtility.HtmlDecode(Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"").Groups[1].Value);
            var fields = new Dictionary<string, string>();
            // TryAdd keeps the first field of a repeated name. For example, a ticked checkbox with
            // value "true" wins over a later hidden "false"; an unticked checkbox is dropped, so
            // the hidden "false" is kept.
            foreach (Match input in Regex.Matches(form, "<input [^>]*>"))
                if (Attr(input.Value, "name") != "" && (Attr(input.Value, "type") != "checkbox" || Attr(input.Value, "checked") != ""))
                    fields.TryAdd(Attr(input.Value, "name"), Attr(input.Value, "value"));
            // A select is matched only when name is its sole attribute, and .*? does not cross
            // line breaks.
            foreach (Match select in Regex.Matches(form, "<select name=\"([^\"]+)\">(.*?)</select>"))
            {
                Match chosen = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\">([^<]*)<");
                // Only options written as a bare <option> or as <option selected="selected"> are
                // read, and an option's text stands as its value. With no selected option the
                // first one is taken, and with none at all the field is an empty string.
                fields[select.Groups[1].Value] = (chosen.Success ? chosen : Regex.Match(select.Groups[2].Value, "<option>([^<]*)<")).Groups[1].Value;
            }
            return fields;
        }

        /// <summary>Posts a page's form with the antiforgery token its GET hands out.</summary>
        private static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string page, Dictionary<string, string> fields, string formPage = null)
        {
            // The GET also sets the antiforgery cookie on the client, and the hidden token in the
            // page must pair with that cookie on the post.
            string html = await client.GetStringAsync(formPage ?? page);
            // Any token already in fields is overwritten, so a field set can be reused across
            // posts.
            fields["__RequestVerificationToken"] = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            return await client.PostAsync(page, new FormUrlEncodedContent(fields));
        }
    }
}
