/*
 * Checks that a cache started with OpenTelemetry metrics enabled exports its item count to an OTLP
 * endpoint. A local receiver serves as that endpoint, and the test waits for exports showing 3
 * after three inserts and 2 after one removal. The config is saved before Start, so the cache is
 * started with it.
 */
using System;
using System.Linq;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Tests.Management;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.Cache
{
    /// <summary>
    /// Sharing this xUnit collection keeps the test from running in parallel with the other tests
    /// in the collection.
    /// </summary>
    [Collection("Management install")]
    public class CacheOpenTelemetryTests
    {
        /// <summary>
        /// Whether an export holds the cache's item count gauge with this value: the OTLP data point
        /// between the gauge's name and the next gauge's carries the cache's name and the value as a
        /// fixed64 as_int (field 6).
        /// </summary>
        private static bool HoldsCount(string body, string cacheName, long count)
        {
            // The tag char 0x31 is (6 << 3) | 1, meaning field 6 with the 64-bit wire type. It is
            // followed by the eight bytes of count, one char per byte, so the value can be
            // searched for in the body string.
            string value = "\u0031" + new string(BitConverter.GetBytes(count).Select(b => (char)b).ToArray());
            foreach (string gauge in body.Split("ncache.cache.items.count").Skip(1))
            {
                // Cutting at the next gauge's name keeps any match inside this gauge's data point.
                string point = gauge.Split("ncache.cache.size.bytes")[0];
                if (point.Contains(cacheName) && point.Contains(value)) return true;
            }
            return false;
        }

        [Fact]
        public void CacheWithOpenTelemetryEnabled_SendsItsCountToTheMetricsEndpoint()
        {
            using var install = new ManagementInstall(server: true);
            using var receiver = new OpenTelemetryClientStatsCollectorTests.OtlpReceiver();
            OpenTelemetryConfigManager.Save(new OpenTelemetryConfig
            {
                Enabled = true,
                Metrics = new OpenTelemetryEndpointConfig { Endpoint = "127.0.0.1:" + new Uri(receiver.Url).Port, Protocol = "HttpProtobuf" },
            });

            Caching.Cache cache = Start("otelCache");
            try
            {
                Set(cache, "a", "1");
                Set(cache, "b", "2");
                Set(cache, "c", "3");
                receiver.WaitFor(body => HoldsCount(body, "otelCache", 3), "the count 3");

                cache.Remove("a", Flag(), null, null, 0, LockAccessType.IGNORE_LOCK, null, Context());
                receiver.WaitFor(body => HoldsCount(body, "otelCache", 2), "the count 2");
            }
            finally
            {
                cache.Dispose();
            }
        }
    }
}
