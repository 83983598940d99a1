using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.RPCFramework.DotNetRPC;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Tests.Resp;
using Alachisoft.NCMonitor.Components.Controller;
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
        private readonly RespServerFixture _fixture;
        private readonly RPCService<MonitorServer> _service;
        private ClusterManager _manager;

        public MonitorTests(RespServerFixture fixture)
        {
            _fixture = fixture;
            _service = MonitorServer.Start(fixture.Server, IPAddress.Loopback, MonitorServer.DefaultPort);
        }

        /// <summary>Points a controller draws, as a graph widget receives them.</summary>
        private sealed class GraphWidget : IGraphWidget, IWidget
        {
            public readonly BlockingCollection<GraphEventArgs> Points = new BlockingCollection<GraphEventArgs>();
            public DateTime GraphStartTime { get; set; }
            public WidgetNodeLeft OnNodeLeft => null;
            public WidgetNodeRemoved OnNodeRemoved => null;
            public bool Default { get; set; }
            public void OnDrawPoint(object sender, GraphEventArgs e) => Points.Add(e);
            public void InitializeWidget(ItemConfig itemConfig) { }
            public void DisposeWidget() { }

            public GraphEventArgs WaitFor(Func<GraphEventArgs, bool> match)
            {
                DateTime end = DateTime.UtcNow.AddSeconds(20);
                while (Points.TryTake(out GraphEventArgs point, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
                    if (match(point)) return point;
                throw new TimeoutException("no such point");
            }
        }

        private IController ConnectController(string controllerName)
        {
            _manager = new ClusterManager(RespServerFixture.CacheName);
            ClusterManager.Instance = _manager;
            _manager.Initialize(new[] { "127.0.0.1" });
            for (int i = 0; i < 100 && _manager.GetRunningServerNodes().Count == 0; i++) Thread.Sleep(100);
            return ProviderFactory.Instance.GetProvider("ncache-provider", true).GetController(controllerName, true);
        }

        [Fact]
        public void LineGraphControllerDrawsTheCountOfTheCacheAsItIsWritten()
        {
            using (RespClient client = _fixture.Connect())
            {
                client.Call("SET", "monitor-a", "1");
                IController controller = ConnectController("ncache-count");
                GraphWidget widget = new GraphWidget();
                controller.RegisterView(widget);
                long count = _fixture.Server.GetCacheInstanceIgnoreReplica(RespServerFixture.CacheName, null, null, false, false, false, "", false).Count;

                GraphEventArgs first = widget.WaitFor(p => p.Value == count);
                Assert.Equal("Count", first.Counter);
                Assert.Equal("127.0.0.1", first.Node);

                client.Call("SET", "monitor-b", "2");
                client.Call("SET", "monitor-c", "3");
                widget.WaitFor(p => p.Value == count + 2);
                controller.UnRegisterView(widget);
            }
        }

        /// <summary>A counter the server does not keep fails there; the collector still draws 0 so the graph goes on.</summary>
        [Fact]
        public void CounterTheServerDoesNotKeepIsDrawnAsZero()
        {
            IController controller = ConnectController("ncache-count");
            var arguments = new[] { new Alachisoft.NCMonitor.Components.DOM.Controller.ArgumentConfig { Category = "NCache", Counter = "No such counter", CacheContext = "NCache" } };
            ((Alachisoft.NCMonitor.Components.Controller.NCache.INCacheController)controller).Initialize(arguments);
            GraphWidget widget = new GraphWidget();
            controller.RegisterView(widget);
            Assert.Equal(0, widget.WaitFor(p => p.Counter == "No such counter").Value);
            controller.UnRegisterView(widget);
            Assert.Throws<Alachisoft.NCache.Runtime.Exceptions.ManagementException>(() =>
                _manager.GetCacheServer("127.0.0.1").GetCounterValue("No such counter", "NCache"));
        }

        [Fact]
        public void ClusterManagerFailsWhenNoNodeServesTheCache()
        {
            ClusterManager manager = new ClusterManager(RespServerFixture.CacheName);
            Assert.ThrowsAny<Exception>(() => manager.Initialize(new[] { "127.0.0.2" }));
            manager.Dispose();
        }

        /// <summary>After the service restarts, the next call connects again and the owner is told to bind its cache again.</summary>
        [Fact]
        public void RemoteMonitorServerReconnectsAfterTheServiceRestarts()
        {
            int port = RespServerFixture.FreePort();
            RPCService<MonitorServer> service = MonitorServer.Start(_fixture.Server, IPAddress.Loopback, port);
            RemoteMonitorServer remote = new RemoteMonitorServer("127.0.0.1", port);
            int reinitialized = 0;
            remote.MonitorServerReinitialization += () => { reinitialized++; remote.Initialize(RespServerFixture.CacheName); };
            remote.InitializeService(null);
            remote.Initialize(RespServerFixture.CacheName);
            Assert.Equal(CacheNodeStatus.Running, remote.GetCacheStatistics()[0].Status);

            service.Stop();
            service = MonitorServer.Start(_fixture.Server, IPAddress.Loopback, port);
            Assert.Equal(CacheNodeStatus.Running, remote.GetCacheStatistics()[0].Status);
            Assert.Equal(1, reinitialized);
            remote.Dispose();
            service.Stop();
        }

        /// <summary>A type recorded under another assembly's name is read back once it is registered.</summary>
        [Fact]
        public void RegisteredCompactTypeIsReadWhateverAssemblyRecordedIt()
        {
            byte[] buffer = CompactBinaryFormatter.ToByteBuffer(new[] { new TopicStats { TopicName = "orders", CurrentMessageCount = 4 } }, null);
            string assembly = typeof(TopicStats).Assembly.FullName;
            byte[] renamed = Replace(buffer, assembly, assembly.Replace("Alachisoft.NCache.Common", "Alachisoft.NCache.Commox"));
            Assert.ThrowsAny<System.Runtime.Serialization.SerializationException>(() => CompactBinaryFormatter.FromByteBuffer(renamed, null));

            CompactFormatterServices.RegisterCompactType(typeof(TopicStats[]), 240, null);
            TopicStats[] read = (TopicStats[])CompactBinaryFormatter.FromByteBuffer(renamed, null);
            Assert.Equal("orders", read[0].TopicName);
            Assert.Equal(4, read[0].CurrentMessageCount);
        }

        private static byte[] Replace(byte[] data, string from, string to)
        {
            byte[] a = System.Text.Encoding.UTF8.GetBytes(from), b = System.Text.Encoding.UTF8.GetBytes(to);
            string hex = Convert.ToHexString(data).Replace(Convert.ToHexString(a), Convert.ToHexString(b));
            return Convert.FromHexString(hex);
        }

        public void Dispose()
        {
            _manager?.UnInitialize();
            _manager?.Dispose();
            ClusterManager.Instance = null;
            _service.Stop();
        }
    }
}
