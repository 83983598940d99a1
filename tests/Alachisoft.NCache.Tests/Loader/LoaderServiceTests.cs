/*
 * Checks that the socket server's loader service finds a user cache loader in a temporary install
 * folder and runs its startup load for a dataset. The constructor copies this test assembly into
 * deploy/<cache> for the caches "loaded" and "failing" and points NCACHE_INSTALL_DIR at the
 * temporary root. Dispose restores the variable and deletes the folder. Each test starts a
 * LoaderServer and polls its completion status. It then checks what RecordingLoader wrote to its
 * static dictionary, and whether the service is still alive after a loader threw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.SocketServer.CacheLoader;
using Xunit;

namespace Alachisoft.NCache.Tests.Loader
{
    /// <summary>The loader service finds a cache's loader under the install folder's deploy/&lt;cache&gt;, a process-wide setting.</summary>
    [CollectionDefinition("Loader install", DisableParallelization = true)]
    public class LoaderInstallCollection
    {
    }

    /// <summary>A user loader that records what it loaded.</summary>
    public class RecordingLoader : ICacheLoader
    {
        /// <summary>
        /// Static so the test can read what the loader instance created inside the server recorded.
        /// It is keyed by cache name, so the two tests' entries stay apart.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string> Loaded = new ConcurrentDictionary<string, string>();
        private string _cache;

        public void Init(IDictionary<string, string> parameters, string cacheName) => _cache = cacheName;
        /// <summary>
        /// Returns "ctx-" plus the dataset: "products" gives "ctx-products", which the first test
        /// expects back as the status's UserContext.
        /// </summary>
        public object LoadDatasetOnStartup(string dataset) { Loaded[_cache] = dataset; return "ctx-" + dataset; }
        public object RefreshDataset(string dataset, object userContext) => userContext;
        public IDictionary<string, RefreshPreference> GetDatasetsToRefresh(IDictionary<string, object> userContexts) => new Dictionary<string, RefreshPreference>();
        public void Dispose() { }
    }

    /// <summary>A user loader whose load fails.</summary>
    public class FailingLoader : RecordingLoader, ICacheLoader
    {
        /// <summary>
        /// The explicit re-implementation means a call through ICacheLoader throws before anything
        /// is written to Loaded, which is why the second test expects no "failing" key.
        /// </summary>
        object ICacheLoader.LoadDatasetOnStartup(string dataset) => throw new InvalidOperationException("source down");
    }

    [Collection("Loader install")]
    public class LoaderServiceTests : IDisposable
    {
        /// <summary>
        /// Read before the constructor overwrites the variable, so Dispose can put the earlier
        /// value back.
        /// </summary>
        private readonly string _previousDir = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-loader-" + Guid.NewGuid().ToString("N"));

        public LoaderServiceTests()
        {
            foreach (string cache in new[] { "loaded", "failing" })
            {
                Directory.CreateDirectory(Path.Combine(_root, "deploy", cache));
                // The loader assembly is this test assembly itself, copied under the file name
                // that Config gives as FullName.
                File.Copy(typeof(RecordingLoader).Assembly.Location, Path.Combine(_root, "deploy", cache, "Alachisoft.NCache.Tests.dll"));
            }
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _previousDir);
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Tag is the dataset name; the first test expects "products" to reach
        /// LoadDatasetOnStartup.
        /// </summary>
        private static LoaderConfig Config(string className) => new LoaderConfig
        {
            Enabled = true, ToLoad = true, Tag = "products", Assembly = "Alachisoft.NCache.Tests",
            ClassName = className, FullName = "Alachisoft.NCache.Tests.dll"
        };

        private static LoaderStatusInfo WaitCompleted(LoaderServer server, string cache)
        {
            // Polls every 50 ms for at most 20 seconds; on timeout it returns the last, incomplete
            // status, and the caller's asserts fail on it.
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            LoaderStatusInfo status;
            while (!(status = server.TaskCompletedStatus(cache)).IsCompleted && DateTime.UtcNow < end) Thread.Sleep(50);
            return status;
        }

        [Fact]
        public void LoaderServiceRunsTheCacheLoaderForItsDataset()
        {
            var server = new LoaderServer(null);
            server.StartLoader("loaded", Config(typeof(RecordingLoader).FullName));

            LoaderStatusInfo status = WaitCompleted(server, "loaded");
            Assert.Equal(LoaderStatus.Completed, status.LoaderStatus);
            Assert.Equal("ctx-products", status.UserContext);
            Assert.Equal("products", RecordingLoader.Loaded["loaded"]);
        }

        [Fact]
        public void LoaderThatThrowsLeavesTheServiceRunning()
        {
            var server = new LoaderServer(null);
            server.StartLoader("failing", Config(typeof(FailingLoader).FullName));

            Assert.True(WaitCompleted(server, "failing").IsCompleted);
            Assert.False(RecordingLoader.Loaded.ContainsKey("failing"));
            // The loader's exception must not stop the service: the load still reports completed
            // and the server answers as alive.
            Assert.True(server.IsServiceAlive());
        }
    }
}
