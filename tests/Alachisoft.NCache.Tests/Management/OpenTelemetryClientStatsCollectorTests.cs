/*
 * Checks that the client statistics collector pushes its counters over OTLP/HTTP to the address
 * given as "metrics". The receiving end is a throwaway loopback HTTP listener. Each test starts a
 * receiver, initializes a collector with the receiver's URL and bumps counters. It then polls the
 * stored request bodies for a metric name and makes its assertions on the first body that holds
 * it. Bodies are never removed, so every export sent so far stays searchable.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Management.Statistics;
using Xunit;

namespace Alachisoft.NCache.Tests.Management
{
    public class OpenTelemetryClientStatsCollectorTests
    {
        /// <summary>An OTLP/HTTP endpoint on loopback that keeps every request body it receives.</summary>
        internal sealed class OtlpReceiver : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly ConcurrentQueue<string> _bodies = new ConcurrentQueue<string>();

            public string Url { get; }

            public OtlpReceiver()
            {
                // Binding to port 0 lets the OS pick a free loopback port; the probe is then
                // released so the HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/v1/metrics";
                // The prefix covers the whole port, so the listener accepts the /v1/metrics path
                // given out in Url as well as any other path.
                _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                _listener.Start();
                // A background thread lets the process exit even while GetContext is blocked
                // waiting for a request.
                new Thread(Receive) { IsBackground = true }.Start();
            }

            private void Receive()
            {
                // GetContext blocks until a request arrives; once Dispose closes the listener it
                // throws, the catch swallows that and the thread ends.
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        // Latin1 maps each byte to exactly one char, so ASCII metric and cache
                        // names inside a binary protobuf body stay findable with Contains.
                        using (var reader = new StreamReader(context.Request.InputStream, Encoding.Latin1))
                            _bodies.Enqueue(reader.ReadToEnd());
                        // Every request is answered with 200, so each export counts as accepted.
                        context.Response.StatusCode = 200;
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }

            /// <summary>The first body that holds the text, waiting up to ten seconds for it.</summary>
            public string WaitFor(string text)
            {
                return WaitFor(b => b.Contains(text), "'" + text + "'");
            }

            /// <summary>The first body that matches, waiting up to ten seconds for it.</summary>
            public string WaitFor(Func<string, bool> match, string what)
            {
                var watch = Stopwatch.StartNew();
                while (watch.Elapsed < TimeSpan.FromSeconds(10))
                {
                    // The queue is enumerated afresh on each 100 ms pass, in arrival order, so the
                    // earliest matching body wins.
                    string body = _bodies.FirstOrDefault(match);
                    if (body != null) return body;
                    Thread.Sleep(100);
                }
                throw new TimeoutException("No export held " + what + ".");
            }

            public void Dispose() => _listener.Close();
        }

        [Fact]
        public void ClientStats_AreExportedToTheMappingsMetricsEndpoint()
        {
            using var receiver = new OtlpReceiver();
            using var collector = new OpenTelemetryClientStatsCollector("collectorCache");

            // The http/protobuf protocol matches the HTTP receiver and the Latin1 text search on
            // its bodies.
            collector.Initialize(new Hashtable { ["metrics"] = receiver.Url, ["metrics_protocol"] = "http/protobuf" }, "server-1");
            collector.IncrementGetPerSecStats();

            // The test waits for the export holding the get counter, then checks that the same
            // body carries the cache name given to the constructor.
            string body = receiver.WaitFor("ncache.client.get.count");
            Assert.Contains("collectorCache", body);
        }

        [Fact]
        public void CategorySetBeforeInitialization_MutesTheCountersItDoesNotPublish()
        {
            using var receiver = new OtlpReceiver();
            using var collector = new OpenTelemetryClientStatsCollector("collectorCache");
            ((StatisticsCounter)collector).Category = new Category
            {
                Publish = true,
                Counters = { new Counter { Name = " Additions/sec ", Publish = true }, new Counter { Name = "Fetches/sec", Publish = false } },
            };

            // The category is set before Initialize. The padded " Additions/sec " name is expected
            // to still enable the add counter, while the unpublished Fetches/sec is expected to
            // keep the get counter out.
            collector.Initialize(new Hashtable { ["metrics"] = receiver.Url, ["metrics_protocol"] = "http/protobuf" });
            collector.IncrementGetPerSecStats();
            collector.IncrementAddPerSecStats();

            // Both absence checks run against the one body that carries the add counter, so they
            // test a single export.
            string body = receiver.WaitFor("ncache.client.add.count");
            Assert.DoesNotContain("ncache.client.get.count", body);
            Assert.DoesNotContain("ncache.client.write.operations.count", body);
        }
    }
}
