using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.WebManager.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Alachisoft.NCache.Tests.WebManager
{
    /// <summary>The pages read the process-wide install folder, which other tests set, so they run alone.</summary>
    [CollectionDefinition("Web manager", DisableParallelization = true)]
    public class WebManagerCollection
    {
    }

    [Collection("Web manager")]
    public class WebManagerPagesTests : IClassFixture<WebApplicationFactory<CloudAuthController>>
    {
        private readonly WebApplicationFactory<CloudAuthController> _factory;

        public WebManagerPagesTests(WebApplicationFactory<CloudAuthController> factory)
        {
            _factory = factory;
        }

        /// <summary>Outside a cloud install (no NC_INSTALL_TYPE) the cloud sign-in routes do not exist.</summary>
        [Fact]
        public async Task CloudSignInIsOffOutsideACloudInstall()
        {
            Assert.True(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NC_INSTALL_TYPE")));
            using var client = _factory.CreateClient();

            var response = await client.GetAsync("/cloud/auth/login");

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        /// <summary>The error page rebuilds the exception a page reported from its details and shows its message.</summary>
        [Fact]
        public async Task ErrorPageShowsTheMessageOfTheReportedException()
        {
            string details = "{\"Args\":[\"c1\"],\"ErrorFullName\":\"" + typeof(Alachisoft.NCache.WebManager.Exceptions.CacheNotFoundException).AssemblyQualifiedName + "\"}";
            using var client = _factory.CreateClient();

            string html = await client.GetStringAsync("/ErrorModel?errorMessage=failed&errorDetails=" + Uri.EscapeDataString(details));

            Assert.Contains("Could not find the cache named &#x27;c1&#x27;", html);
        }

        /// <summary>An error no page catches (a cache the session does not know) shows on the error page with its message, not as an empty 500.</summary>
        [Fact]
        public async Task UncaughtErrorShowsTheErrorPageWithItsMessage()
        {
            using var client = _factory.CreateClient();

            string html = await client.GetStringAsync("/Monitor?configId=noSuchCache");

            Assert.Contains("Requested cache &#x27;noSuchCache&#x27; could not be found in this session.", html);
        }

        /// <summary>The log viewer lists the log the web manager writes and serves it: one of the listed logs holds the viewer's own request.</summary>
        [Fact]
        public async Task LogViewerListsAndServesTheWebManagersOwnLog()
        {
            string probe = Guid.NewGuid().ToString("N");
            using var client = _factory.CreateClient();

            string list = await client.GetStringAsync("/LogFileVeiwer?probe=" + probe);
            var logs = new List<string>();
            foreach (Match name in Regex.Matches(list, "<td>(ManagementLogs_[^<]+)</td>"))
                logs.Add(await client.GetStringAsync("/LogFileVeiwer?handler=DownloadFile&fileName=" + name.Groups[1].Value + "&filePath=" + name.Groups[1].Value));

            Assert.Contains(logs, log => log.Contains(probe));
        }

        /// <summary>The log viewer lists the web manager's log files and serves one by its name only, whatever folder the request names.</summary>
        [Fact]
        public async Task LogViewerListsAndServesLogFilesOfItsFolderOnly()
        {
            string folder = Path.Combine(AppUtil.InstallDir, "log-files", "WebManager");
            Directory.CreateDirectory(folder);
            string name = "web-" + Guid.NewGuid().ToString("N") + ".log";
            File.WriteAllText(Path.Combine(folder, name), "started");
            try
            {
                using var client = _factory.CreateClient();

                string list = await client.GetStringAsync("/LogFileVeiwer");
                string content = await client.GetStringAsync("/LogFileVeiwer?handler=DownloadFile&fileName=" + name + "&filePath=%2Fetc%2F" + name);

                Assert.Contains(name, list);
                Assert.Equal("started", content);
            }
            finally
            {
                File.Delete(Path.Combine(folder, name));
            }
        }
    }
}
