/*
 * Runs one metric server whose Prometheus and SNMP agents listen on ports found free at start-up.
 * The server's switches and ports live in static ServiceConfiguration properties. The constructor
 * saves those four properties by reflection, overwrites them with test values and only then
 * creates the server. Dispose disposes the server and writes the saved values back. Tests publish
 * through PublishCache or PublishValues, then read the results from Exported text or over SNMP via
 * Snmp, Get and FindRow, polling with Eventually while the server catches up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.MetricServer.MetricsAgents;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace Alachisoft.NCache.Tests.Metrics
{
    /// <summary>
    /// One metric server with both agents on free ports, and a cache server publisher feeding it as
    /// the service's caches do: cache metadata, then counter metadata, then counter data.
    /// The service reads the agent switches and ports from its configuration file; here they are
    /// set on ServiceConfiguration directly and put back afterwards.
    /// </summary>
    public sealed class MetricServerFixture : IDisposable
    {
        /// <summary>
        /// Each name is looked up as a static property of ServiceConfiguration; a name matching no
        /// property makes GetProperty return null, and the constructor then throws.
        /// </summary>
        private static readonly string[] Settings = { "EnablePrometheusMonitoring", "EnableSnmpMonitoring", "MetricServerPort", "SnmpListenersInfoPort" };
        private readonly Dictionary<string, object> _saved = new Dictionary<string, object>();

        public const string CacheEntry = "1.3.6.1.4.1.12.1.1.1";
        /// <summary>
        /// Column numbers under CacheEntry, which FindRow and Cell append to build cell OIDs.
        /// </summary>
        public const int CacheIdColumn = 2, CountColumn = 6, RequestsColumn = 8;

        public Alachisoft.NCache.MetricServer.MetricServer Server { get; }
        public int PrometheusPort { get; }
        public int SnmpPort { get; }

        public MetricServerFixture()
        {
            // Ports are picked before any setting changes, and all four originals are saved before
            // the first Set, so Dispose restores the values that were there before the fixture.
            PrometheusPort = FreePort(SocketType.Stream, ProtocolType.Tcp);
            SnmpPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
            foreach (string name in Settings)
                _saved[name] = typeof(ServiceConfiguration).GetProperty(name).GetValue(null);
            Set("EnablePrometheusMonitoring", true);
            Set("EnableSnmpMonitoring", true);
            Set("MetricServerPort", PrometheusPort);
            Set("SnmpListenersInfoPort", SnmpPort);
            Server = new Alachisoft.NCache.MetricServer.MetricServer();
        }

        public void Dispose()
        {
            // The server is disposed first, then each saved value is written back through the same
            // reflection setter.
            Server.Dispose();
            foreach (var setting in _saved)
                Set(setting.Key, setting.Value);
        }

        private static void Set(string name, object value)
        {
            typeof(ServiceConfiguration).GetProperty(name).SetValue(null, value);
        }

        private static int FreePort(SocketType type, ProtocolType protocol)
        {
            // Binding to port 0 on loopback lets the OS choose a free port, which is read back and
            // released when the socket is disposed. A TCP socket serves the Prometheus port and a
            // UDP socket the SNMP port.
            using (var socket = new Socket(AddressFamily.InterNetwork, type, protocol))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Publishes a cache's metadata and its two counters, then one snapshot of values, sending
        /// the metadata again while the server asks for it, as publishers do (a session with no
        /// write yet may expire before its counters arrive).
        /// </summary>
        public void PublishCache(string session, string cacheId, double count, double requests)
        {
            CounterMetadataCollection meta = CounterMetadata();
            // Each attempt resends the cache metadata and the counter metadata before the values.
            // Any result other than Success triggers another attempt, and five failures end in
            // InvalidOperationException.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                Server.PublishMetadata(session, "5.3.1", CacheMeta(cacheId));
                Server.PublishMetadata(session, meta);
                if (PublishValues(session, meta, count, requests) == Alachisoft.NCache.Common.Monitoring.MetricsServer.PublishingData.PublishCountersDataResult.Success)
                    return;
            }
            throw new InvalidOperationException("The metric server kept asking for metadata.");
        }

        public static CacheMetaData CacheMeta(string cacheId)
        {
            // ConfigId is "cfg-" plus the cache id, the same value Series writes into the
            // config_id label.
            return new CacheMetaData
            {
                Identifier = new CacheIdentifier { CacheId = cacheId, ConfigId = "cfg-" + cacheId },
                ClusterIP = "127.0.0.1",
                ClientServerIP = "127.0.0.1",
                ConfiguredServers = "127.0.0.1",
                ConfiguredServersCount = 1,
                CacheSize = 1024,
                InstallationType = "server"
            };
        }

        /// <summary>The counters as the cache server's installer names them.</summary>
        public static CounterMetadataCollection CounterMetadata()
        {
            var meta = new CounterMetadataCollection { Category = Publisher.Cache };
            // Count is an item count and Requests/sec a per-second rate, both in the cache
            // publisher category.
            meta.Counters.Add(new CounterMetadata { Name = "Count", Description = "Items", Type = CounterType.NumberOfItems64, Category = Publisher.Cache });
            meta.Counters.Add(new CounterMetadata { Name = "Requests/sec", Description = "Requests", Type = CounterType.RateOfCountsPerSecond64, Category = Publisher.Cache });
            return meta;
        }

        public Alachisoft.NCache.Common.Monitoring.MetricsServer.PublishingData.PublishCountersDataResult PublishValues(string session, CounterMetadataCollection meta, double count, double requests)
        {
            // Counter ids come from a fresh map filled from the same counter list that was sent as
            // metadata, and each value is keyed by the id found for its counter name.
            var ids = new CounterIDMap();
            ids.AssignAndAddCounters(meta.Counters);
            var data = new CounterDataCollection { Category = Publisher.Cache };
            // A single interval, stamped with the current UTC time, carries both values.
            data.Values.Add(new IntervalCounterDataCollection
            {
                Timestamp = DateTime.UtcNow,
                Values = new Dictionary<short, double> { [ids.GetCounerID("Count")] = count, [ids.GetCounerID("Requests/sec")] = requests }
            });
            return Server.PublishData(session, data);
        }

        public static string Series(string metric, string cacheId)
        {
            return metric + "{cache_id=\"" + cacheId + "\",config_id=\"cfg-" + cacheId + "\",server=\"127.0.0.1\",is_mirror=\"False\"}";
        }

        public static string Exported()
        {
            // The exporter's bytes are decoded as UTF-8 into the text that tests search.
            return Encoding.UTF8.GetString(PrometheusExporter.Export());
        }

        /// <summary>Waits up to five seconds for the condition.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            // Fifty checks 100 ms apart, then one final check after the last sleep, so the
            // condition is tried 51 times over about five seconds.
            for (int i = 0; i < 50; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>Sends one request to the SNMP agent; null when it does not answer within a second.</summary>
        public ISnmpPdu Snmp(VersionCode version, SnmpType command, string community, int field1, int field2, params string[] oids)
        {
            // field1 and field2 are passed into the PDU unchanged, and every given OID becomes one
            // variable of the request.
            var request = new SnmpMessage(version, new OctetString(community),
                new SnmpPdu(command, 4242, field1, field2, oids.Select(o => new Variable(new ObjectIdentifier(o))).ToList()));
            // Each request uses its own UDP socket on a fresh loopback port, so an answer to one
            // call cannot be read by another.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // With no answer after 1000 ms, Receive throws SocketException, which the catch
                // turns into null.
                udp.Client.ReceiveTimeout = 1000;
                byte[] bytes = request.ToBytes();
                udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, SnmpPort));
                IPEndPoint from = null;
                try
                {
                    byte[] answer = udp.Receive(ref from);
                    return MessageFactory.ParseMessage(answer, answer.Length).Pdu;
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        public ISnmpPdu Get(params string[] oids) => Snmp(VersionCode.V2, SnmpType.GetRequestPdu, "public", 0, 0, oids);

        /// <summary>The caches-table row whose cache_id column holds this cache, or 0.</summary>
        public int FindRow(string cacheId)
        {
            string column = CacheEntry + "." + CacheIdColumn;
            string oid = column;
            while (true)
            {
                // A GetNext from the column OID returns the next cell in OID order, and each
                // answer's OID becomes the start of the following step.
                Variable next = Snmp(VersionCode.V2, SnmpType.GetNextRequestPdu, "public", 0, 0, oid)?.Variables[0];
                // No answer, or an OID that falls outside the cache-id column, ends the walk with
                // 0.
                if (next == null || !next.Id.ToString().StartsWith(column + "."))
                    return 0;
                // The row is the last sub-identifier of the matching OID: a match at
                // CacheEntry.2.3 returns 3.
                if (next.Data.ToString() == cacheId)
                    return (int)next.Id.ToNumerical().Last();
                oid = next.Id.ToString();
            }
        }

        /// <summary>
        /// Example: Cell(CountColumn, 3) is CacheEntry followed by .6.3.
        /// </summary>
        public static string Cell(int column, int row) => CacheEntry + "." + column + "." + row;
    }
}
