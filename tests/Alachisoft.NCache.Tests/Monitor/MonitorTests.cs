/*
 * Runs the monitor's controllers, widgets and host against the server of the shared RESP fixture,
 * with a MonitorServer RPC service on the default port for each test instance. Each controller
 * test calls ConnectController, which builds a ClusterManager, makes it the static
 * ClusterManager.Instance and then asks the provider for a controller. The test registers a stub
 * widget whose callback pushes into a BlockingCollection, makes cache traffic, and waits on that
 * collection with a timeout. Other tests launch the built host or a Mono csharp script under
 * xvfb-run, or exercise reconnection and compact-type registration directly. Dispose tears down
 * the manager, the static instance and the service after every test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCache.Common.RPCFramework.DotNetRPC;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Resp;
using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.Controller.NCache.Server;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.Management.RPC;
using Alachisoft.NCMonitor.Components.Provider;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Xunit;

namespace Alachisoft.NCache.Tests.Monitor
{
    /// <summary>
    /// The monitor's controllers against the service's monitoring side (MonitorServer on its
    /// default port) over the RESP fixture's running cache.
    /// </summary>
    [Collection("RESP server")]
    public sealed class MonitorTests : IDisposable
    {
        /// <summary>
        /// The shared running server and its cache: tests write through its RESP clients and read
        /// counts and start caches through its Server.
        /// </summary>
        private readonly RespServerFixture _fixture;
        /// <summary>
        /// xUnit builds a new instance for each test, so this service starts on the fixed default
        /// port once per test, and Dispose must stop it before the next test can bind that port
        /// again.
        /// </summary>
        private readonly RPCService<MonitorServer> _service;
        /// <summary>
        /// Set only by ConnectController and left null by tests that never call it, which is why
        /// Dispose reaches it through null-conditional calls.
        /// </summary>
        private ClusterManager _manager;

        public MonitorTests(RespServerFixture fixture)
        {
            _fixture = fixture;
            _service = MonitorServer.Start(fixture.Server, IPAddress.Loopback, MonitorServer.DefaultPort);
        }

        /// <summary>Points a controller draws, as a graph widget receives them.</summary>
        private sealed class GraphWidget : IGraphWidget, IWidget
        {
            /// <summary>
            /// OnDrawPoint fills this on whatever thread the controller draws from, and WaitFor
            /// drains it on the test thread, blocking until a point arrives.
            /// </summary>
            public readonly BlockingCollection<GraphEventArgs> Points = new BlockingCollection<GraphEventArgs>();
            public DateTime GraphStartTime { get; set; }
            /// <summary>
            /// Settable so a test can catch node-left notifications; only the JvCache test assigns
            /// it.
            /// </summary>
            public WidgetNodeLeft OnNodeLeft { get; set; }
            /// <summary>
            /// Always null: this stub takes no node-removed callback.
            /// </summary>
            public WidgetNodeRemoved OnNodeRemoved => null;
            public bool Default { get; set; }
            public void OnDrawPoint(object sender, GraphEventArgs e) => Points.Add(e);
            public void InitializeWidget(ItemConfig itemConfig) { }
            public void DisposeWidget() { }

            /// <summary>
            /// Takes queued points one at a time and discards each one that does not match, until
            /// one matches or the total wait reaches twenty seconds.
            /// </summary>
            public GraphEventArgs WaitFor(Func<GraphEventArgs, bool> match)
            {
                // The deadline is fixed once, so the whole wait stays within 20 s however many
                // non-matching points arrive.
                DateTime end = DateTime.UtcNow.AddSeconds(20);
                // The remaining time is recomputed before each take and clamped at zero, because
                // TryTake rejects a negative timeout; at zero it only takes a point already
                // queued. For example, after 19.5 s of non-matching points the next take waits at
                // most 0.5 s.
                while (Points.TryTake(out GraphEventArgs point, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
                    if (match(point)) return point;
                // Reached when a take times out; the non-matching points taken on the way are gone
                // from the queue.
                throw new TimeoutException("no such point");
            }
        }

        /// <summary>
        /// Connects a manager for the named cache to the loopback server and returns the named
        /// controller from the provider, so callers get a controller whose manager is in _manager
        /// for Dispose.
        /// </summary>
        private IController ConnectController(string controllerName, string cacheName = RespServerFixture.CacheName)
        {
            _manager = new ClusterManager(cacheName);
            // Made the static instance before the controller is created; Dispose sets it back to
            // null.
            ClusterManager.Instance = _manager;
            _manager.Initialize(new[] { "127.0.0.1" });
            // Polls at most 100 times, 100 ms apart, so about 10 s, for a running server node; if
            // none appears the loop simply ends and the controller is still requested.
            for (int i = 0; i < 100 && _manager.GetRunningServerNodes().Count == 0; i++) Thread.Sleep(100);
            return ProviderFactory.Instance.GetProvider("ncache-provider", true).GetController(controllerName, true);
        }

        /// <summary>
        /// The expected value is read from the server rather than fixed, because the shared cache
        /// may already hold keys from earlier tests.
        /// </summary>
        [Fact]
        public void LineGraphControllerDrawsTheCountOfTheCacheAsItIsWritten()
        {
            using (RespClient client = _fixture.Connect())
            {
                client.Call("SET", "monitor-a", "1");
                IController controller = ConnectController("ncache-count");
                GraphWidget widget = new GraphWidget();
                controller.RegisterView(widget);
                // Count straight from the server's cache instance after the first SET; WaitFor
                // skips any earlier point that does not equal it.
                long count = _fixture.Server.GetCacheInstanceIgnoreReplica(RespServerFixture.CacheName, null, null, false, false, false, "", false).Count;

                GraphEventArgs first = widget.WaitFor(p => p.Value == count);
                Assert.Equal("Count", first.Counter);
                Assert.Equal("127.0.0.1", first.Node);

                // Two new keys raise the count by exactly two, e.g. from 5 to 7, as long as
                // nothing else writes the shared cache meanwhile.
                client.Call("SET", "monitor-b", "2");
                client.Call("SET", "monitor-c", "3");
                widget.WaitFor(p => p.Value == count + 2);
                // Detached inside the using block, before the RESP client is closed.
                controller.UnRegisterView(widget);
            }
        }

        /// <summary>Sizes a controller draws, as the cache-size widget receives them.</summary>
        private sealed class CacheSizeWidget : ICacheSizeWidget, IWidget
        {
            public readonly BlockingCollection<CacheSizeEventArgs> Sizes = new BlockingCollection<CacheSizeEventArgs>();
            /// <summary>
            /// This stub exposes neither node-left nor node-removed callbacks.
            /// </summary>
            public WidgetNodeLeft OnNodeLeft => null;
            public WidgetNodeRemoved OnNodeRemoved => null;
            public bool Default { get; set; }
            public void OnDrawCacheSize(object sender, CacheSizeEventArgs e) => Sizes.Add(e);
            public void InitializeWidget(ItemConfig itemConfig) { }
            public void DisposeWidget() { }
        }

        /// <summary>The cache-size widget gets the size and the total size of a member of a partitioned-replica cache.</summary>
        [Fact]
        public void CacheSizeControllerDrawsTheSizeOfAClusteredCache()
        {
            // Ports for the two members of the clustered cache started below.
            var (portA, portB) = Cluster.PartitionOfReplicasTests.TwoPortPairs();
            string config = Path.Combine(_fixture.Dir, "monPor.ncconf");
            // Written into the fixture's folder so StartCache can load the config by path.
            File.WriteAllText(config, Cluster.PartitionOfReplicasTests.Config("monPor", portA, portA, portB));
            // Member a runs inside the fixture's server, which the MonitorServer on loopback
            // serves; member b is started by the helper on portB.
            Caching.Cache a = _fixture.Server.StartCache(config, "monPor");
            Caching.Cache b = Cluster.PartitionOfReplicasTests.StartMember("monPor", portB, portA, portB);
            try
            {
                // Twenty values of 1000 characters each, so the member has a size above zero when
                // the monitor reads it.
                for (int i = 0; i < 20; i++) Cache.LocalCacheFixture.Set(a, "key" + i, new string('x', 1000));
                IController controller = ConnectController("ncache-cache-size", "monPor");
                CacheSizeWidget widget = new CacheSizeWidget();
                controller.RegisterView(widget);
                // Only the first drawn sizes are checked, waiting up to 20 s for them.
                Assert.True(widget.Sizes.TryTake(out CacheSizeEventArgs sizes, TimeSpan.FromSeconds(20)), "no size was drawn");
                // Index 0 of each drawn array is taken to be the local member, at 127.0.0.1.
                Assert.Equal("127.0.0.1", sizes.Node[0].Address.IpAddress.ToString());
                Assert.True(sizes.CacheSize[0] > 0, "size " + sizes.CacheSize[0]);
                // The total is only required to reach 64; it is not compared with the bytes
                // written.
                Assert.True(sizes.TotalCacheSize[0] >= 64, "total " + sizes.TotalCacheSize[0]);
                controller.UnRegisterView(widget);
            }
            finally
            {
                // Runs even when an assertion fails, so neither member outlives the test; b is
                // stopped before the fixture's member.
                b.Stop();
                _fixture.Server.StopCache("monPor");
            }
        }

        /// <summary>Client rows a controller shows, as the client-processes widget receives them.</summary>
        private sealed class ClientProcessesWidget : IClientProcessStatsWidget, IWidget
        {
            public readonly BlockingCollection<ClientProcessStatsEventArgs> Rows = new BlockingCollection<ClientProcessStatsEventArgs>();
            public WidgetNodeLeft OnNodeLeft => null;
            public WidgetNodeRemoved OnNodeRemoved => null;
            public bool Default { get; set; }
            public void OnClientProcessStats(object sender, ClientProcessStatsEventArgs e) => Rows.Add(e);
            public void InitializeWidget(ItemConfig itemConfig) { }
            public void DisposeWidget() { }
        }

        /// <summary>A RESP client and a RESP subscriber show in the client processes with their own port and the bytes of their connection.</summary>
        [Fact]
        public void ClientProcessesShowThePortAndBytesOfRespClients()
        {
            using (RespClient client = _fixture.Connect())
            using (RespClient subscriber = _fixture.Connect())
            {
                client.Call("SET", "monitor-resp", "1");
                // After SUBSCRIBE this connection stays a subscriber, giving the server a second
                // RESP client with its own local port.
                subscriber.Call("SUBSCRIBE", "monitor-channel");
                IController controller = ConnectController("ncache-client-processes");
                ClientProcessesWidget widget = new ClientProcessesWidget();
                controller.RegisterView(widget);
                // Deadline for the whole search, separate from the 20 s wait allowed for each
                // batch.
                DateTime end = DateTime.UtcNow.AddSeconds(20);
                bool shown = false;
                // Each batch is checked for both local ports with bytes sent and received above
                // zero; the loop ends on success, when no batch arrives within 20 s, or when a
                // batch is taken after the deadline, which is then not checked.
                while (!shown && widget.Rows.TryTake(out ClientProcessStatsEventArgs rows, TimeSpan.FromSeconds(20)) && DateTime.UtcNow < end)
                    shown = new[] { client.LocalPort, subscriber.LocalPort }.All(port =>
                        rows.ClientProcessStatsList.Any(r => r.Address.Port == port && r.BytesSent > 0 && r.BytesReceived > 0));
                // Detached before the assertion, so a failed check still leaves the widget
                // unregistered.
                controller.UnRegisterView(widget);
                Assert.True(shown, "the RESP clients' ports and bytes were not shown");
            }
        }

        /// <summary>A counter the server does not keep fails there; the collector still draws 0 so the graph goes on.</summary>
        [Fact]
        public void CounterTheServerDoesNotKeepIsDrawnAsZero()
        {
            IController controller = ConnectController("ncache-count");
            // A single argument naming a counter the server does not keep, under the same category
            // and cache context the monitor uses.
            var arguments = new[] { new Alachisoft.NCMonitor.Components.DOM.Controller.ArgumentConfig { Category = "NCache", Counter = "No such counter", CacheContext = "NCache" } };
            ((Alachisoft.NCMonitor.Components.Controller.NCache.INCacheController)controller).Initialize(arguments);
            GraphWidget widget = new GraphWidget();
            controller.RegisterView(widget);
            // The point is found by its counter name, and its value must be exactly 0.
            Assert.Equal(0, widget.WaitFor(p => p.Counter == "No such counter").Value);
            controller.UnRegisterView(widget);
            // Asked directly, the server throws for the same counter, so the 0 drawn above comes
            // from the controller's side rather than from an answer.
            Assert.Throws<Alachisoft.NCache.Runtime.Exceptions.ManagementException>(() =>
                _manager.GetCacheServer("127.0.0.1").GetCounterValue("No such counter", "NCache"));
        }

        /// <summary>API calls as the console receives them.</summary>
        private sealed class APILogsWidget : IAPILogsViewWidget, IWidget
        {
            public readonly BlockingCollection<APIRuntimeLogItem> Items = new BlockingCollection<APIRuntimeLogItem>();
            public bool Default { get; set; }
            /// <summary>
            /// Each callback hands over a batch; items are queued one by one in batch order, so the
            /// test reads all batches as a single sequence.
            /// </summary>
            public void OnAPILogsViewDetials(object sender, List<APIRuntimeLogItem> e) => e.ForEach(Items.Add);
            public void InitializeWidget(ItemConfig itemConfig) { }
            public void DisposeWidget() { }
        }

        /// <summary>A client's data-type calls (creating, and adding to, a list and a dictionary) made while the console logs reach it with the client and their arguments.</summary>
        [Fact]
        public void ClientCallsMadeWhileAPILoggingIsOnReachTheConsole()
        {
            // A client-protocol listener for the cache client below, on a port the system chooses
            // (port 0); stopped in finally.
            ConnectionManager connections = new ConnectionManager();
            connections.Start(IPAddress.Loopback, 0);
            try
            {
                APILoggingNCacheController controller = (APILoggingNCacheController)ConnectController("ncache-api-logging");
                // Each API-logging test gives the manager its own monitor ID before logging
                // starts.
                _manager.MonitorID = "api-logging-test";
                APILogsWidget widget = new APILogsWidget();
                controller.RegisterView(widget);
                controller.StartLogging();
                using (ICache cache = CacheManager.GetCache(RespServerFixture.CacheName, new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", connections.Port) } }))
                {
                    cache.DataTypeManager.CreateList<string>("logged:list").Add("a");
                    // Creating the same list again fails, and the failed call is still expected in
                    // the log as the second createlist of the sequence below.
                    Assert.ThrowsAny<Exception>(() => cache.DataTypeManager.CreateList<string>("logged:list"));
                    var dictionary = cache.DataTypeManager.CreateDictionary<string, int>("logged:dict");
                    dictionary.Add("a", 1);
                    // The indexer set is logged as DictionaryAdd as well, which is why that name
                    // appears twice in the expected sequence.
                    dictionary["b"] = 2;
                    // A plain key-value call, logged with a key parameter instead of a name.
                    cache.Insert("logged:key", "v");
                }

                Assert.True(widget.Items.TryTake(out APIRuntimeLogItem item, TimeSpan.FromSeconds(20)), "no call reached the console");
                Assert.Equal("createlist", item.MethodName);
                Assert.Equal("logged:list", item.RuntimeParameters["name"]);
                Assert.Equal("127.0.0.1", item.InstanceID);
                Assert.False(string.IsNullOrEmpty(item.ClientID));
                // Collects the parameters of every create call, starting with the first
                // createlist, for the initial-value check after logging stops.
                var creates = new System.Collections.ArrayList { item.RuntimeParameters };
                // Expected order after the first createlist: the ListAdd, the failed second
                // createlist, the dictionary create, then one DictionaryAdd for Add and one for
                // the indexer.
                foreach (string call in new[] { "ListAdd logged:list", "createlist logged:list", "createdictionary logged:dict", "DictionaryAdd logged:dict", "DictionaryAdd logged:dict" })
                {
                    Assert.True(widget.Items.TryTake(out item, TimeSpan.FromSeconds(20)), call + " did not reach the console");
                    Assert.Equal(call, item.MethodName + " " + item.RuntimeParameters["name"]);
                    if (call.StartsWith("create")) creates.Add(item.RuntimeParameters);
                }
                // The insert comes after the data-type calls and is checked only by its key.
                Assert.True(widget.Items.TryTake(out item, TimeSpan.FromSeconds(20)), "the key-value call did not reach the console");
                Assert.Equal("logged:key", item.RuntimeParameters["key"]);
                // Logging is stopped and the widget detached before the initial-value check, so a
                // failing type check still leaves both done.
                controller.StopLogging();
                controller.UnRegisterView(widget);
                // The console reads a create's initial value as a boxed long; a string made it drop the row's parameters.
                foreach (System.Collections.IDictionary parameters in creates)
                    Assert.IsType<long>(parameters["initialvalue"]);
            }
            finally
            {
                // Stopped even when a check fails, so the listener's port is released.
                connections.Stop();
            }
        }

        /// <summary>A second console that starts and stops logging, then starts it again, still gets the client's calls.</summary>
        [Fact]
        public void ConsoleStartedAgainAfterASecondConsoleStoppedGetsTheCalls()
        {
            ConnectionManager connections = new ConnectionManager();
            connections.Start(IPAddress.Loopback, 0);
            try
            {
                APILoggingNCacheController controller = (APILoggingNCacheController)ConnectController("ncache-api-logging");
                _manager.MonitorID = "api-logging-restart-test";
                APILogsWidget widget = new APILogsWidget();
                controller.RegisterView(widget);
                // Two starts, one stop and another start must leave logging on, so the client call
                // below still reaches the console.
                controller.StartLogging();
                controller.StartLogging();
                controller.StopLogging();
                controller.StartLogging();
                using (ICache cache = CacheManager.GetCache(RespServerFixture.CacheName, new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", connections.Port) } }))
                    cache.DataTypeManager.CreateList<string>("restarted:list");

                // The single createlist must arrive within 20 s with its list name.
                Assert.True(widget.Items.TryTake(out APIRuntimeLogItem item, TimeSpan.FromSeconds(20)), "no call reached the console");
                Assert.Equal("restarted:list", item.RuntimeParameters["name"]);
                // Stopped twice as well; the second stop must not throw.
                controller.StopLogging();
                controller.StopLogging();
                controller.UnRegisterView(widget);
            }
            finally
            {
                connections.Stop();
            }
        }

        /// <summary>
        /// A client connected before the monitor opens is one of the monitor's client nodes, and
        /// the client counters the server answers for it (what the service sees of its requests)
        /// reach the client controller's widget.
        /// </summary>
        [Fact]
        public void ClientControllerDrawsTheRequestsTheServerSeesOfAConnectedClient()
        {
            ConnectionManager connections = new ConnectionManager();
            connections.Start(IPAddress.Loopback, 0);
            try
            {
                // The client connects before the controller exists, so the manager has to find it
                // among its client nodes when it connects.
                using (ICache cache = CacheManager.GetCache(RespServerFixture.CacheName, new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", connections.Port) } }))
                {
                    IController controller = ConnectController("ncache-client-requests");
                    // Polls up to 50 times, 100 ms apart, for the manager to list a client node.
                    for (int i = 0; i < 50 && _manager.GetClientNodes().Count == 0; i++) Thread.Sleep(100);
                    Assert.Contains(_manager.GetClientNodes(), n => n.Address.IpAddress.ToString() == "127.0.0.1");
                    GraphWidget widget = new GraphWidget();
                    controller.RegisterView(widget);
                    // Creates a list with a new GUID name every 50 ms, starting at once, so no
                    // create clashes with an earlier one; errors are swallowed, because an
                    // unhandled exception on a timer thread ends the process.
                    using (Timer calls = new Timer(_ => { try { cache.DataTypeManager.CreateList<string>("client-counted:" + Guid.NewGuid()); } catch (Exception) { } }, null, 0, 50))
                    {
                        // Waits up to 20 s for a Client Requests/sec point above zero; disposing
                        // the timer afterwards stops the calls.
                        GraphEventArgs point = widget.WaitFor(p => p.Counter == "Client Requests/sec" && p.Value > 0);
                        Assert.Equal("127.0.0.1", point.Node);
                    }
                    controller.UnRegisterView(widget);
                }
            }
            finally
            {
                connections.Stop();
            }
        }

        /// <summary>A client machine stays in the monitor's client views while one of its clients remains connected.</summary>
        [Fact]
        public void ClientControllerKeepsDrawingAMachineWhenOneOfItsClientsLeaves()
        {
            ConnectionManager connections = new ConnectionManager();
            connections.Start(IPAddress.Loopback, 0);
            // One set of options, so both clients connect to the same listener from the same
            // machine.
            var options = new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", connections.Port) } };
            try
            {
                using (ICache staying = CacheManager.GetCache(RespServerFixture.CacheName, options))
                {
                    // Not in a using block: it is disposed by hand below so it leaves while
                    // staying is still connected.
                    ICache leaving = CacheManager.GetCache(RespServerFixture.CacheName, options);
                    IController controller = ConnectController("ncache-client-requests");
                    // Waits about 5 s at most for both clients to be listed.
                    for (int i = 0; i < 50 && _manager.GetClientNodes().Count < 2; i++) Thread.Sleep(100);
                    GraphWidget widget = new GraphWidget();
                    controller.RegisterView(widget);
                    leaving.Dispose();
                    // Then waits, again about 5 s at most, for the list to fall back to one
                    // client.
                    for (int i = 0; i < 50 && _manager.GetClientNodes().Count > 1; i++) Thread.Sleep(100);
                    // A further 1.5 s lets points drawn before the departure arrive; the queue is
                    // then emptied so WaitFor sees only later points.
                    Thread.Sleep(1500);
                    while (widget.Points.TryTake(out _)) { }
                    using (Timer calls = new Timer(_ => { try { staying.DataTypeManager.CreateList<string>("client-staying:" + Guid.NewGuid()); } catch (Exception) { } }, null, 0, 50))
                        Assert.Equal("127.0.0.1", widget.WaitFor(p => p.Value > 0).Node);
                    controller.UnRegisterView(widget);
                }
            }
            finally
            {
                connections.Stop();
            }
        }

        /// <summary>A JVCACHE client machine that leaves every server is unregistered from the client graph and its line dropped.</summary>
        [Fact]
        public void ClientControllerDropsTheLineOfAJvCacheMachineThatLeaves()
        {
            IController controller = ConnectController("ncache-client-requests");
            var left = new BlockingCollection<NodeEventArgs>();
            // The node-left callback queues each NodeEventArgs in left for the assertion.
            GraphWidget widget = new GraphWidget { OnNodeLeft = (sender, e) => left.Add(e) };
            controller.RegisterView(widget);
            // A client node with an invented id and address, marked with the JVCACHE context.
            var client = new ClientNode("jvhost:10.1.2.3:4", new Alachisoft.NCache.Common.Net.Address("10.1.2.3", 9800)) { ClientContext = Alachisoft.NCache.Common.RtContextValue.JVCACHE };
            // The private handler is called by reflection, so the test can feed client lists as if
            // a server had reported them.
            var seen = typeof(ClusterManager).GetMethod("OnClientStatsCollectedHandler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            try
            {
                // First the first running server reports the client, then the same server reports
                // no clients, so the machine is no longer seen on any server.
                seen.Invoke(_manager, new object[] { _manager.GetRunningServerNodes()[0], new List<ClientNode> { client } });
                seen.Invoke(_manager, new object[] { _manager.GetRunningServerNodes()[0], new List<ClientNode>() });
                Assert.True(left.TryTake(out NodeEventArgs gone, TimeSpan.FromSeconds(5)), "the line of the machine that left stayed");
                // The notification carries the JvCache context of the machine that left.
                Assert.Equal("JvCache", gone.ClientContext);
            }
            finally
            {
                controller.UnRegisterView(widget);
            }
        }

        /// <summary>The host (net48, under Mono and Xvfb) shows a widget for each item of its items file and keeps running.</summary>
        [Wizard.XvfbFact]
        public void HostShowsEveryItemOfTheItemsFile()
        {
            string host = FindHost();
            string output = Path.Combine(Path.GetTempPath(), "ncmonitor-host-" + Guid.NewGuid().ToString("N") + ".txt");
            string[] items = ViewItemProvider.Items.Select(i => i.Name).ToArray();
            // Starts the host in the background with its output in a file, checks every 0.5 s, up
            // to 120 times, until the file has as many lines starting with "Showing " as there are
            // items or the host is gone, waits 3 s more, prints "running" if it is still alive,
            // and kills it.
            const string script = "mono \"$0\" 127.0.0.1 \"$1\" > \"$2\" 2>&1 & pid=$!; for i in $(seq 120); do " +
                "[ $(grep -c '^Showing ' \"$2\") -ge \"$3\" ] && break; kill -0 $pid 2>/dev/null || break; sleep 0.5; done; " +
                "sleep 3; kill -0 $pid 2>/dev/null && echo running; kill $pid";
            var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // -a picks a free display; after the script, the host path, cache name, output file
            // and item count become $0 to $3 of sh -c.
            foreach (string arg in new[] { "-a", "-s", "-screen 0 1280x800x24", "sh", "-c", script, host, RespServerFixture.CacheName, output, items.Length.ToString() })
                start.ArgumentList.Add(arg);
            // A new registry folder for each run, so Mono keeps no registry state between runs.
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Path.GetTempPath(), "ncmonitor-registry-" + Guid.NewGuid().ToString("N"));
            using (Process process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to its end,
                // so neither pipe can fill up and block the child.
                var stderr = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "the host did not end");
                // The host's own output is in the file the script redirected it to, not in stdout.
                string shown = File.ReadAllText(output);
                File.Delete(output);
                // "running" shows the host was still alive 3 s after the widgets appeared; on
                // failure the host output and stderr are shown.
                Assert.True(stdout.Contains("running"), "the host stopped: " + shown + stderr.Result);
                foreach (string item in items)
                    Assert.Contains("Showing " + item + ": ", shown);
            }
        }

        /// <summary>The API logging console reads the client API from the client assembly beside the host, as the README starts it.</summary>
        [Fact]
        public void HostHasTheClientAssemblyTheAPIConsoleReads()
        {
            // Looks for the client assembly by the name the console reflects on, in the folder of
            // the built host.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(FindHost()), ReflectedWebAPI.ClientAssemblyName)), "the console would show no method or key");
        }

        /// <summary>The API log dialog's OK (under Mono, on Xvfb) gives the console its path and leaves the monitor enabled.</summary>
        [Wizard.XvfbFact]
        public void APILogDialogOkLeavesTheMonitorEnabled()
        {
            // The script embeds the console widget in a plain window, and once that window is
            // shown it starts a 500 ms timer and clicks the preferences button. When the path
            // dialog is visible, the timer types a path and clicks OK. After the click returns,
            // the script prints whether the window is enabled and the console's dump path. A 60 s
            // timer exits with code 2 if it hangs.
            const string script = @"
using System.Reflection;
using System.Windows.Forms;
new System.Threading.Timer(_ => System.Environment.Exit(2), null, 60000, -1);
var flags = BindingFlags.NonPublic | BindingFlags.Instance;
var widget = (Form)System.Activator.CreateInstance(Assembly.LoadFrom(System.Environment.GetEnvironmentVariable(""MONITOR_DLL"")).GetType(""Alachisoft.NCMonitor.Components.View.Widget.APILoggingConsoleWidget""));
var window = new Form();
widget.TopLevel = false;
window.Controls.Add(widget);
widget.Show();
var timer = new Timer { Interval = 500 };
timer.Tick += (s, e) => { var dialog = (Form)widget.GetType().GetField(""_path"", flags).GetValue(widget);
    if (dialog != null && dialog.Visible) { ((TextBox)dialog.GetType().GetField(""_txtFile"").GetValue(dialog)).Text = ""/tmp/api-logs""; ((Button)dialog.GetType().GetField(""_btnOk"", flags).GetValue(dialog)).PerformClick(); } };
window.Shown += (s, e) => { timer.Start(); ((ToolStripButton)widget.GetType().GetField(""_prefrence"", flags).GetValue(widget)).PerformClick();
    System.Console.WriteLine(""enabled "" + window.Enabled + "" path "" + widget.GetType().GetProperty(""DumpFilePath"").GetValue(widget)); window.Close(); };
Application.Run(window);
";
            string dir = Path.Combine(Path.GetTempPath(), "ncmonitor-dialog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "dialog.cs"), script);
            string host = Path.GetDirectoryName(FindHost());
            var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = dir };
            // -r:System.Windows.Forms lets csharp compile the script against Windows Forms.
            foreach (string arg in new[] { "-a", "csharp", "-r:System.Windows.Forms", "dialog.cs" })
                start.ArgumentList.Add(arg);
            // The host's folder resolves the monitor's dependencies; the registry and install are the test's own.
            start.Environment["MONO_PATH"] = host;
            // The components assembly is taken from the host's folder, the same folder MONO_PATH
            // adds.
            start.Environment["MONITOR_DLL"] = Path.Combine(host, "Alachisoft.NCMonitor.Components.dll");
            // HOME and the install folder both point at the test folder, so the run writes nothing
            // to the user's own home.
            start.Environment["HOME"] = start.Environment["NCACHE_INSTALL_DIR"] = dir;
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                // The 90 s limit is longer than the script's own 60 s exit timer.
                Assert.True(process.WaitForExit(90000), "the script did not end");
                // /tmp/api-logs is the path the script typed into the dialog.
                Assert.Contains("enabled True path /tmp/api-logs", output);
            }
            // Deleted only once the assertions have passed.
            Directory.Delete(dir, true);
        }

        /// <summary>The built host, NCMonitor.exe: in the part's bin folder or beside this build's output.</summary>
        private static string FindHost()
        {
            // Walks up from the test output folder to the root, trying the Host bin folder and
            // then an NCMonitor folder at each level; the newest NCMonitor.exe under the first
            // candidate that holds one is returned.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                foreach (string candidate in new[] { Path.Combine(dir.FullName, "Alachisoft.NCMonitor.Components", "Host", "bin"), Path.Combine(dir.FullName, "NCMonitor") })
                {
                    FileInfo exe = Directory.Exists(candidate)
                        ? new DirectoryInfo(candidate).GetFiles("NCMonitor.exe", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                        : null;
                    if (exe != null)
                        return exe.FullName;
                }
            // Thrown only when no level up to the root has a candidate with the executable.
            throw new FileNotFoundException("NCMonitor.exe is not built: build Alachisoft.NCMonitor.Components/Host/NCMonitor.csproj first.");
        }

        [Fact]
        public void ClusterManagerFailsWhenNoNodeServesTheCache()
        {
            // A manager of its own, not put in _manager or made the static instance.
            ClusterManager manager = new ClusterManager(RespServerFixture.CacheName);
            Assert.ThrowsAny<Exception>(() => manager.Initialize(new[] { "127.0.0.2" }));
            manager.Dispose();
        }

        /// <summary>After the service restarts, the next call connects again and the owner is told to bind its cache again.</summary>
        [Fact]
        public void RemoteMonitorServerReconnectsAfterTheServiceRestarts()
        {
            // A port of its own, so this service does not clash with the constructor's service on
            // the default port.
            int port = RespServerFixture.FreePort();
            RPCService<MonitorServer> service = MonitorServer.Start(_fixture.Server, IPAddress.Loopback, port);
            RemoteMonitorServer remote = new RemoteMonitorServer("127.0.0.1", port);
            int reinitialized = 0;
            // The handler counts each reinitialization and binds the cache again, so later calls
            // find the cache bound.
            remote.MonitorServerReinitialization += () => { reinitialized++; remote.Initialize(RespServerFixture.CacheName); };
            // Connects to the service first; the cache is bound only after that.
            remote.InitializeService(null);
            remote.Initialize(RespServerFixture.CacheName);
            Assert.Equal(CacheNodeStatus.Running, remote.GetCacheStatistics()[0].Status);

            // Stopping and restarting the service on the same port cuts the connection, so the
            // next statistics call must reconnect, raise reinitialization exactly once, and still
            // see the cache running.
            service.Stop();
            service = MonitorServer.Start(_fixture.Server, IPAddress.Loopback, port);
            Assert.Equal(CacheNodeStatus.Running, remote.GetCacheStatistics()[0].Status);
            Assert.Equal(1, reinitialized);
            remote.Dispose();
            // Both the remote and this second service are shut down here; Dispose stops only the
            // service on the default port.
            service.Stop();
        }

        /// <summary>A type recorded under another assembly's name is read back once it is registered.</summary>
        [Fact]
        public void RegisteredCompactTypeIsReadWhateverAssemblyRecordedIt()
        {
            // A one-element TopicStats array; the rename below only breaks reading if the assembly
            // name is in the buffer.
            byte[] buffer = CompactBinaryFormatter.ToByteBuffer(new[] { new TopicStats { TopicName = "orders", CurrentMessageCount = 4 } }, null);
            string assembly = typeof(TopicStats).Assembly.FullName;
            // "Common" becomes "Commox", a name of the same length, so the buffer keeps its byte
            // length.
            byte[] renamed = Replace(buffer, assembly, assembly.Replace("Alachisoft.NCache.Common", "Alachisoft.NCache.Commox"));
            // Under the renamed assembly the type cannot be resolved, so reading fails.
            Assert.ThrowsAny<System.Runtime.Serialization.SerializationException>(() => CompactBinaryFormatter.FromByteBuffer(renamed, null));

            // Once TopicStats[] is registered, the same renamed buffer reads back with both
            // values.
            CompactFormatterServices.RegisterCompactType(typeof(TopicStats[]), 240, null);
            TopicStats[] read = (TopicStats[])CompactBinaryFormatter.FromByteBuffer(renamed, null);
            Assert.Equal("orders", read[0].TopicName);
            Assert.Equal(4, read[0].CurrentMessageCount);
        }

        /// <summary>
        /// Replaces every occurrence of from's UTF-8 bytes with to's by working on uppercase hex
        /// strings, two characters per byte, so a string Replace does the byte replace; e.g. the
        /// bytes of "Common" become 436F6D6D6F6E.
        /// </summary>
        private static byte[] Replace(byte[] data, string from, string to)
        {
            byte[] a = System.Text.Encoding.UTF8.GetBytes(from), b = System.Text.Encoding.UTF8.GetBytes(to);
            string hex = Convert.ToHexString(data).Replace(Convert.ToHexString(a), Convert.ToHexString(b));
            return Convert.FromHexString(hex);
        }

        /// <summary>
        /// Runs after each test: ends the connected manager, if any, clears the static instance so
        /// the next test starts without one, and stops the service on the default port.
        /// </summary>
        public void Dispose()
        {
            _manager?.UnInitialize();
            _manager?.Dispose();
            ClusterManager.Instance = null;
            _service.Stop();
        }
    }
}
