/*
 * Starts caches whose configuration enables a cache loader and checks what the loader puts into
 * them. DatasetLoader reads values from the static Source, keyed "cache/dataset", and writes them
 * into the cache that Caches holds under its cache name. StartWithProvider seeds Source with "v1"
 * per dataset, copies the test assembly into deploy/<cache>, then creates, registers and starts
 * the cache from generated XML. WaitFor polls until a value shows. The constructor points
 * NCACHE_INSTALL_DIR at a temporary root whose service config names a free loader-service port,
 * and Dispose undoes this.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Alachisoft.NCache.Caching.CacheLoader;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Cache;
using Alachisoft.NCache.Tests.Resp;
using Xunit;

namespace Alachisoft.NCache.Tests.Loader
{
    /// <summary>
    /// A user loader over a data source kept in <see cref="Source"/> (cache/dataset → value): each
    /// dataset is one item, keyed by the dataset's name. The dataset "broken" can't be read.
    /// </summary>
    public class DatasetLoader : ICacheLoader
    {
        /// <summary>
        /// Static so that the loader instance the cache creates, whether in-process or through the
        /// NLoaderHost started in this test process, reaches the cache objects and source values
        /// the test sets up.
        /// </summary>
        public static readonly ConcurrentDictionary<string, Caching.Cache> Caches = new ConcurrentDictionary<string, Caching.Cache>();
        public static readonly ConcurrentDictionary<string, string> Source = new ConcurrentDictionary<string, string>();
        private string _cacheName;

        /// <summary>
        /// The cache name from Init is what Put uses to pick both the source entry and the target
        /// cache.
        /// </summary>
        public void Init(IDictionary<string, string> parameters, string cacheName) => _cacheName = cacheName;
        public object LoadDatasetOnStartup(string dataset) => Put(dataset);
        /// <summary>
        /// A refresh sleeps 300 ms before writing, so two refreshes registered together overlap in
        /// time.
        /// </summary>
        public object RefreshDataset(string dataset, object userContext)
        {
            Thread.Sleep(300); // a source takes a while to read
            return Put(dataset);
        }
        /// <summary>
        /// Returns an empty map, so the loader itself never asks for a refresh; the tests schedule
        /// refreshes by registering jobs.
        /// </summary>
        public IDictionary<string, RefreshPreference> GetDatasetsToRefresh(IDictionary<string, object> userContexts) => new Dictionary<string, RefreshPreference>();
        public void Dispose() { }

        private object Put(string dataset)
        {
            // Throws before touching Source or the cache, so "broken" leaves no item, and its
            // message is the text the log test looks for. Any other dataset needs a Source entry,
            // or the indexer throws KeyNotFoundException.
            if (dataset == "broken") throw new InvalidOperationException("the source of 'broken' is down");
            string value = Source[_cacheName + "/" + dataset];
            LocalCacheFixture.Set(Caches[_cacheName], dataset, value);
            return value;
        }
    }

    /// <summary>A user loader whose load lasts until the test ends it.</summary>
    public class SlowLoader : RecordingLoader, ICacheLoader
    {
        /// <summary>
        /// Loading tells the test that the startup load has begun; Release holds that load for up
        /// to 60 seconds until the test sets it.
        /// </summary>
        public static readonly ManualResetEventSlim Loading = new ManualResetEventSlim(), Release = new ManualResetEventSlim();
        /// <summary>
        /// Explicit interface implementation, so a call through ICacheLoader lands here; it blocks,
        /// then returns null without writing anything.
        /// </summary>
        object ICacheLoader.LoadDatasetOnStartup(string dataset) { Loading.Set(); Release.Wait(60000); return null; }
    }

    /// <summary>A cache whose configuration names a loader, started the way the service starts it.</summary>
    [Collection("Loader install")]
    public class CacheLoaderTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-cacheloader-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A free port for the loader service, written into the service config so that runs on the
        /// same machine don't collide.
        /// </summary>
        private readonly int _loaderPort = RespServerFixture.FreePort();
        private readonly List<Caching.Cache> _caches = new List<Caching.Cache>();

        public CacheLoaderTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "bin", "service"));
            // The service config in bin/service carries the loader-service port, and
            // ServiceConfiguration.Load must run after NCACHE_INSTALL_DIR is set so it reads this
            // file.
            File.WriteAllText(Path.Combine(_root, "bin", "service", "Alachisoft.NCache.Daemon.dll.config"),
                "<configuration><appSettings><add key=\"NCacheServer.LoaderServicePort\" value=\"" + _loaderPort + "\"/>" +
                "</appSettings></configuration>");
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _root);
            ServiceConfiguration.Load();
        }

        public void Dispose()
        {
            foreach (Caching.Cache cache in _caches) cache.Dispose();
            // Clearing the variable and reloading leaves later tests with the default
            // configuration rather than this deleted root.
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", null);
            ServiceConfiguration.Load();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// The test assembly's file name is the default provider file; StartWithProvider lets a
        /// test name a file that doesn't exist.
        /// </summary>
        private Caching.Cache Start(string name, bool inProc, params string[] datasets) => StartWithProvider(name, inProc, "Alachisoft.NCache.Tests.dll", datasets);

        private Caching.Cache StartWithProvider(string name, bool inProc, string fullName, params string[] datasets)
        {
            Directory.CreateDirectory(Path.Combine(_root, "deploy", name));
            // File.Copy throws when the target exists, so each cache name can be started only once
            // per test root.
            File.Copy(typeof(DatasetLoader).Assembly.Location, Path.Combine(_root, "deploy", name, "Alachisoft.NCache.Tests.dll"));
            foreach (string dataset in datasets) DatasetLoader.Source[name + "/" + dataset] = "v1";

            // retries and retry-interval 0 mean one load attempt per dataset, and every dataset is
            // load-at-startup so Start triggers the loads. The inProc bool is written into the XML
            // as "True" or "False".
            string xml =
                "<configuration><cache-config cache-name=\"" + name + "\"><cache-settings inproc=\"" + inProc + "\">" +
                "<logging enabled=\"True\" trace-errors=\"True\" log-path=\"" + Path.Combine(_root, "log-files") + "\"/>" +
                "<storage type=\"heap\" cache-size=\"64\"/><cache-topology topology=\"local-cache\"/>" +
                "<cache-loader enabled=\"True\" retries=\"0\" retry-interval=\"0\">" +
                "<provider assembly-name=\"Alachisoft.NCache.Tests\" class-name=\"" + typeof(DatasetLoader).FullName + "\" full-name=\"" + fullName + "\"/>" +
                string.Concat(datasets.Select(d => "<dataset name=\"" + d + "\" load-at-startup=\"True\"/>")) +
                "</cache-loader></cache-settings></cache-config></configuration>";
            Caching.Cache cache = Caching.Cache.CreateFromConfigString(xml, name);
            // The cache must be in Caches before Start, because startup loads call Put, which
            // looks it up by name.
            DatasetLoader.Caches[name] = cache;
            _caches.Add(cache);
            cache.Start();
            return cache;
        }

        private static string WaitFor(Caching.Cache cache, string key, string value)
        {
            // Polls every 200 ms for up to 60 seconds and returns the last value read, so a failed
            // assertion shows what the cache held.
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            string current;
            while ((current = LocalCacheFixture.Get(cache, key)) != value && DateTime.UtcNow < end) Thread.Sleep(200);
            return current;
        }

        [Fact]
        public void InProcCacheIsFilledAtStartAndRefreshReplacesAChangedDataset()
        {
            Caching.Cache cache = Start("loaderInproc", true, "products", "customers");

            Assert.Equal("v1", WaitFor(cache, "products", "v1"));
            Assert.Equal("v1", WaitFor(cache, "customers", "v1"));

            DatasetLoader.Source["loaderInproc/products"] = "v2";
            // In day:week:hour:minute form, "0:0:0:1" sets a one-minute EveryMinutes schedule; the
            // new value must appear within WaitFor's 60 seconds.
            var refresh = new LoaderRefresherDatasetJob { Name = "products", ScheduleOption = DatasetScheduleOption.EveryMinutes, ScheduleExpression = "0:0:0:1" };
            cache.Context.CRMgr.RegisterJob(refresh, null).Wait();

            Assert.Equal("v2", WaitFor(cache, "products", "v2"));
            // customers had no source change and must keep v1, showing that the refresh touched
            // only the named dataset.
            Assert.Equal("v1", LocalCacheFixture.Get(cache, "customers"));
        }

        [Fact]
        public void InProcRefreshOfTwoDatasetsAtOnceRefreshesEachFromItsOwnSource()
        {
            Caching.Cache cache = Start("loaderInprocTwo", true, "orders", "products");
            Assert.Equal("v1", WaitFor(cache, "orders", "v1"));
            Assert.Equal("v1", WaitFor(cache, "products", "v1"));

            DatasetLoader.Source["loaderInprocTwo/orders"] = "v2";
            DatasetLoader.Source["loaderInprocTwo/products"] = "v2";
            // Two schedules falling due together, as the refresher's jobs of one interval do.
            Barrier together = new Barrier(2);
            // Each thread waits at the barrier so both RegisterJob calls start together. With the
            // loader's 300 ms sleep the two refreshes overlap, and each must still read its own
            // Source entry.
            Thread[] jobs = new[] { "orders", "products" }.Select(name => new Thread(() =>
            {
                together.SignalAndWait();
                cache.Context.CRMgr.RegisterJob(new LoaderRefresherDatasetJob { Name = name, ScheduleOption = DatasetScheduleOption.EveryMinutes, ScheduleExpression = "0:0:0:1" }, null).Wait();
            })).ToArray();
            foreach (Thread job in jobs) job.Start();
            foreach (Thread job in jobs) job.Join();

            Assert.Equal("v2", WaitFor(cache, "orders", "v2"));
            Assert.Equal("v2", WaitFor(cache, "products", "v2"));
        }

        [Fact]
        public void OutProcCacheIsFilledAtStartThroughTheLoaderService()
        {
            // The loader service is hosted in this test process, so the out-of-process cache
            // reaches DatasetLoader's statics through it. OnStop runs in finally even when Start
            // throws and cache stays null.
            var host = new NLoaderHost();
            host.OnStart();
            Caching.Cache cache = null;
            try
            {
                cache = Start("loaderOutproc", false, "products", "customers");

                Assert.Equal("v1", WaitFor(cache, "products", "v1"));
                Assert.Equal("v1", WaitFor(cache, "customers", "v1"));
            }
            finally
            {
                cache?.Dispose();
                host.OnStop();
            }
        }

        /// <summary>A cache stopped while it loads through the loader service leaves its service running, and SIGTERM then stops it with exit 0.</summary>
        [Fact]
        public void CacheStoppedWhileItLoadsLeavesTheServiceToStopCleanly()
        {
            int management = RespServerFixture.FreePort();
            // Overwrites the constructor's config with free ports for the service, the management
            // port kept for the stop call, the same loader port and a loader startup delay of 1.
            File.WriteAllText(Path.Combine(_root, "bin", "service", "Alachisoft.NCache.Daemon.dll.config"), "<configuration><appSettings><add key=\"NCacheServer.BindToClusterIP\" value=\"127.0.0.1\"/>" +
                string.Concat(new[] { "Port", "ServiceHttpPort", "MonitorServerPort" }.Select(k => "<add key=\"NCacheServer." + k + "\" value=\"" + RespServerFixture.FreePort() + "\"/>")) +
                "<add key=\"NCacheServer.ManagementPort\" value=\"" + management + "\"/><add key=\"NCacheServer.LoaderServicePort\" value=\"" + _loaderPort + "\"/>" +
                "<add key=\"NCacheServer.CacheLoaderStartupDelay\" value=\"1\"/></appSettings></configuration>");
            Directory.CreateDirectory(Path.Combine(_root, "config"));
            Directory.CreateDirectory(Path.Combine(_root, "deploy", "loaderStop"));
            File.Copy(typeof(SlowLoader).Assembly.Location, Path.Combine(_root, "deploy", "loaderStop", "Alachisoft.NCache.Tests.dll"));
            // A config.ncconf with auto-start makes the service process start loaderStop itself,
            // out of process, with SlowLoader as its provider.
            File.WriteAllText(Path.Combine(_root, "config", "config.ncconf"),
                "<configuration><cache-config cache-name=\"loaderStop\"><cache-settings inproc=\"False\" auto-start=\"True\"><logging enabled=\"False\"/>" +
                "<storage type=\"heap\" cache-size=\"64\"/><cache-topology topology=\"local-cache\"/><cache-loader enabled=\"True\" retries=\"0\" retry-interval=\"0\">" +
                "<provider assembly-name=\"Alachisoft.NCache.Tests\" class-name=\"" + typeof(SlowLoader).FullName + "\" full-name=\"Alachisoft.NCache.Tests.dll\"/>" +
                "<dataset name=\"products\" load-at-startup=\"True\"/></cache-loader></cache-settings></cache-config></configuration>");
            var host = new NLoaderHost();
            host.OnStart();
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardError = true };
            // The service assembly runs under dotnet as a child process with NCACHE_INSTALL_DIR
            // set to the root; its stderr is read asynchronously so the pipe can't fill while the
            // test waits.
            start.ArgumentList.Add(typeof(Alachisoft.NCache.Hosting.Service.NCacheService).Assembly.Location);
            start.Environment["NCACHE_INSTALL_DIR"] = _root;
            using (Process service = Process.Start(start))
            {
                try
                {
                    var stderr = service.StandardError.ReadToEndAsync();
                    // Waits until SlowLoader's startup load is running and held on Release.
                    Assert.True(SlowLoader.Loading.Wait(60000), "the load did not start");
                    Thread.Sleep(1000); // the heartbeat has asked the loader service and sleeps
                    using (ICacheServer server = new NCacheRPCService("127.0.0.1", management).GetCacheServer(TimeSpan.FromSeconds(30), true))
                        server.StopCache("loaderStop", null, null, false, false);
                    Thread.Sleep(1000);
                    // SIGTERM is sent with the kill command, which needs a Unix host. The service
                    // must then exit within 30 seconds with code 0, and its stderr goes into the
                    // failure message.
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(30000), "the service did not stop");
                    Assert.True(service.ExitCode == 0, "exit " + service.ExitCode + ": " + stderr.Result);
                }
                finally
                {
                    // Cleanup order: kill the service if it is still alive, release the held
                    // loader so its thread can end, then stop the loader host.
                    if (!service.HasExited) service.Kill(true);
                    SlowLoader.Release.Set();
                    host.OnStop();
                }
            }
        }

        [Fact]
        public void LoaderThatThrowsLeavesTheCacheRunningAndIsLogged()
        {
            // Datasets load independently: "broken" throws, yet products still arrives and the
            // cache keeps running.
            Caching.Cache cache = Start("loaderBroken", true, "broken", "products");

            Assert.Equal("v1", WaitFor(cache, "products", "v1"));
            Assert.True(cache.IsRunning);
            // Flushing first puts the error into the file. The file is opened with
            // FileShare.ReadWrite because the logger may still have it open, and Single requires
            // exactly one log file with the cache's prefix.
            cache.Context.NCacheLog.Flush();
            string log = Directory.GetFiles(Path.Combine(_root, "log-files"), "loaderBroken_*")
                .Select(f => { using var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); return r.ReadToEnd(); })
                .Single();
            Assert.Contains("the source of 'broken' is down", log);
        }

        [Fact]
        public void InProcLoaderWhoseAssemblyIsMissingIsLoggedAndTheProcessGoesOn()
        {
            // Missing.dll is never copied into deploy, so loading the provider fails.
            Caching.Cache cache = StartWithProvider("loaderMissing", true, "Missing.dll", "products");

            string log = "";
            // Flushes and rereads the cache's logs every 200 ms for up to 60 seconds until the
            // file name appears, then waits half a second before checking the load error and that
            // the cache still runs.
            for (DateTime end = DateTime.UtcNow.AddSeconds(60); !log.Contains("Missing.dll") && DateTime.UtcNow < end; Thread.Sleep(200))
            {
                cache.Context.NCacheLog.Flush();
                log = string.Concat(Directory.GetFiles(Path.Combine(_root, "log-files"), "loaderMissing_*")
                    .Select(f => { using var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); return r.ReadToEnd(); }));
            }
            Thread.Sleep(500);
            Assert.Contains("Could not load file or assembly", log);
            Assert.True(cache.IsRunning);
        }
    }
}

namespace Alachisoft.NCache.Tests.Loader
{
    /// <summary>The refresher's "day:week:hour:minute" schedule expressions.</summary>
    public class RefresherScheduleTests
    {
        [Fact]
        public void MonthlyExpressionsExpandAndABadOneNamesItsDataset()
        {
            // Only ParseExpression is used here, so the factory is built with null.
            var factory = new RefresherJobsFactory(null);

            // Two values in each of the first two fields give 2 × 2 = 4 expressions.
            Assert.Equal(4, factory.ParseExpression("1,3:2,5:10:30", "products", DatasetScheduleOption.MonthlyAtSpecificTime).Count);
            // Days 1 and 15 become one expression each, and both keep week "0".
            IList<ScheduleExpression> days = factory.ParseExpression("0:1,15:2:0", "products", DatasetScheduleOption.MonthlyAtSpecificTime);
            Assert.Equal(new[] { "1", "15" }, days.Select(d => d.Days));
            Assert.All(days, d => Assert.Equal("0", d.Week));

            // An expression with two fields instead of four is rejected, and the message names the
            // dataset.
            Exception e = Assert.Throws<Exception>(() => factory.ParseExpression("0:0", "products", DatasetScheduleOption.EveryMinutes));
            Assert.Contains("products", e.Message);
        }
    }
}
