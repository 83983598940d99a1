/*
 * Tests a metrics server that takes cache counters published by client sessions and serves them
 * two ways: as Prometheus text, both exported in-process and scraped over HTTP, and as rows of an
 * SNMP table. xUnit builds one MetricServerFixture for the whole class, so sessions published by
 * one test stay on the server while the others run. That is why each test publishes under its own
 * node and cache names. Publishing reaches both outputs asynchronously, so every test first polls
 * with Eventually until its values appear, and only then asserts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.MetricsServer.PublishingData;
using Lextm.SharpSnmpLib;
using Xunit;
using static Alachisoft.NCache.Tests.Metrics.MetricServerFixture;

namespace Alachisoft.NCache.Tests.Metrics
{
    public class MetricServerTests : IClassFixture<MetricServerFixture>
    {
        /// <summary>
        /// The shared fixture that xUnit passes to the constructor; every test goes through it.
        /// </summary>
        private readonly MetricServerFixture _f;

        public MetricServerTests(MetricServerFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void PublishedCacheCounters_AppearInPrometheusText_WithTheirLabels()
        {
            // Publishes a count of 42 and a rate of 7 for promCache under the node
            // "prom-node:NCache". The assertions below find those two numbers on ncache_count and
            // ncache_requests_per_sec.
            _f.PublishCache("prom-node:NCache", "promCache", 42, 7);

            // Polls because the export lags the publish. The second argument puts the whole
            // exported text into the failure message, which shows which series did appear.
            Assert.True(Eventually(() => Exported().Contains(Series("ncache_count", "promCache") + " 42")), Exported());
            string text = Exported();
            Assert.Contains(Series("ncache_requests_per_sec", "promCache") + " 7", text);
            // Derived from the cache metadata, the server list as an extra label.
            Assert.Contains(Series("ncache_total_cache_size", "promCache") + " 1024", text);
            // The series carries every label in full because the configured server list appears
            // only as a label. Its value is 1, matching the single address in that list.
            Assert.Contains("ncache_configured_servers_count{cache_id=\"promCache\",config_id=\"cfg-promCache\",server=\"127.0.0.1\",is_mirror=\"False\",configured_servers_list=\"127.0.0.1\"} 1", text);

            using (var http = new HttpClient())
            {
                // Blocks on the async call because the test method is synchronous. The scrape must
                // match the in-process export for the same series.
                string scraped = http.GetStringAsync("http://127.0.0.1:" + _f.PrometheusPort + "/metrics").GetAwaiter().GetResult();
                Assert.Contains(Series("ncache_count", "promCache") + " 42", scraped);
            }
        }

        [Fact]
        public void SnmpGetAndGetNext_ReturnTheCounterValues()
        {
            _f.PublishCache("snmp-node:NCache", "snmpCache", 5, 3);
            // Assigned inside the lambda so the row found by the last successful poll stays
            // available after Eventually returns.
            int row = 0;
            // Waiting for the row alone is not enough: the poll also requires the count cell to
            // hold a Counter64, so the values below are read only once they are in place.
            Assert.True(Eventually(() => (row = _f.FindRow("snmpCache")) > 0
                && _f.Get(Cell(CountColumn, row)).Variables[0].Data is Counter64));

            var get = _f.Get(Cell(CountColumn, row), Cell(RequestsColumn, row));
            Assert.Equal(0, get.ErrorStatus);
            // The values come back in the order the cells were requested: the count 5 first, then
            // the requests value 3.
            Assert.Equal(new ulong[] { 5, 3 }, get.Variables.Select(v => ((Counter64)v.Data).ToUInt64));

            // Any name between the row above and this row is followed by this row's cell.
            var next = _f.Snmp(VersionCode.V2, SnmpType.GetNextRequestPdu, "public", 0, 0, Cell(CountColumn, row - 1) + ".7").Variables[0];
            // For example, when the row is 3, a GETNEXT for the count cell of row 2 plus ".7"
            // returns the count cell of row 3, carrying the value 5.
            Assert.Equal(Cell(CountColumn, row), next.Id.ToString());
            Assert.Equal(5UL, ((Counter64)next.Data).ToUInt64);
        }

        [Fact]
        public void SessionThatStopsPublishing_ExpiresFromBothAgents()
        {
            _f.PublishCache("gone-node:NCache", "goneCache", 9, 1);
            int row = 0;
            Assert.True(Eventually(() => Exported().Contains(Series("ncache_count", "goneCache") + " 9")
                && (row = _f.FindRow("goneCache")) > 0));

            // A session with no write for 30 seconds (and never read) expires on the next pass.
            Thread.Sleep(31000);
            // The expiry runs on a later pass, so the test polls until the series leaves the
            // Prometheus text.
            Assert.True(Eventually(() => !Exported().Contains(Series("ncache_count", "goneCache"))), Exported());
            // FindRow returns 0 when no row has the cache name, the same value the other polls
            // test against with "> 0".
            Assert.Equal(0, _f.FindRow("goneCache"));
            // After expiry the server no longer knows the node's session, so it asks the node to
            // send its client id again.
            Assert.Equal(PublishCountersDataResult.ResendClientId,
                _f.PublishValues("gone-node:NCache", MetricServerFixture.CounterMetadata(), 1, 1));
        }

        [Fact]
        public void CounterData_IsRefusedUntilItsMetadataArrives()
        {
            CounterMetadataCollection meta = MetricServerFixture.CounterMetadata();
            // A node that has sent nothing yet is asked for its client id before any counter data
            // is accepted.
            Assert.Equal(PublishCountersDataResult.ResendClientId, _f.PublishValues("early-node:NCache", meta, 1, 1));

            // Until counter metadata arrives the session has no write and may expire at once, so
            // the server asks for the client id again instead.
            _f.Server.PublishMetadata("early-node:NCache", "5.3.1", CacheMeta("earlyCache"));
            // Either answer is accepted, because the session may already have expired between the
            // metadata call and this one.
            Assert.Contains(_f.PublishValues("early-node:NCache", meta, 1, 1),
                new[] { PublishCountersDataResult.ResendClientMetadata, PublishCountersDataResult.ResendClientId });

            // With both kinds of metadata sent again, the data is taken (PublishCache throws if not).
            _f.PublishCache("early-node:NCache", "earlyCache", 1, 1);
        }

        [Fact]
        public void SnmpNamesPastTheTables_AreReportedPerVersion()
        {
            // A name inside the tree that holds no object. GET should report it, not return a
            // value.
            const string missing = "1.3.6.1.4.1.12.1.9.1.1.1";
            // A name that sorts after every object the agent serves, so GETNEXT has no successor
            // for it.
            const string pastEnd = "1.3.6.1.4.1.99";
            _f.PublishCache("v1-node:NCache", "v1Cache", 1, 1);
            int row = 0;
            Assert.True(Eventually(() => (row = _f.FindRow("v1Cache")) > 0));

            var v1Get = _f.Snmp(VersionCode.V1, SnmpType.GetRequestPdu, "public", 0, 0, Cell(CountColumn, row), missing);
            // In version 1, one bad name fails the whole request with noSuchName.
            Assert.Equal((int)ErrorCode.NoSuchName, v1Get.ErrorStatus);
            // The error index is 1-based, so 2 points at the second name, the missing one, and not
            // at the valid count cell.
            Assert.Equal(2, v1Get.ErrorIndex);

            var v1Next = _f.Snmp(VersionCode.V1, SnmpType.GetNextRequestPdu, "public", 0, 0, pastEnd);
            Assert.Equal((int)ErrorCode.NoSuchName, v1Next.ErrorStatus);

            Assert.IsType<NoSuchObject>(_f.Get(missing).Variables[0].Data);
            // Version 2 does not fail the request. It answers per name instead: noSuchObject for a
            // GET of a missing name, endOfMibView for a GETNEXT past the end.
            Assert.IsType<EndOfMibView>(_f.Snmp(VersionCode.V2, SnmpType.GetNextRequestPdu, "public", 0, 0, pastEnd).Variables[0].Data);

            // Another community gets no answer at all.
            Assert.Null(_f.Snmp(VersionCode.V2, SnmpType.GetRequestPdu, "private", 0, 0, Cell(CountColumn, row)));
        }

        [Fact]
        public void SnmpGetBulk_RepeatsOnlyTheNamesAfterTheNonRepeaters()
        {
            _f.PublishCache("bulk-node:NCache", "bulkCache", 11, 2);
            int row = 0;
            Assert.True(Eventually(() => (row = _f.FindRow("bulkCache")) > 0));

            // One non-repeater, then three successors of the index column's start.
            var bulk = _f.Snmp(VersionCode.V2, SnmpType.GetBulkRequestPdu, "public", 1, 3, "1.3.6.1.4.1.12.1.1", CacheEntry + ".1");
            // One non-repeater contributes one binding and three repetitions of the one remaining
            // name contribute three, so 1 + 3 = 4.
            Assert.Equal(4, bulk.Variables.Count);
            // The non-repeater gets a single successor, the first cell of the index column.
            Assert.Equal(CacheEntry + ".1.1", bulk.Variables[0].Id.ToString());
            List<ObjectIdentifier> repeated = bulk.Variables.Skip(1).Select(v => v.Id).ToList();
            // Each repetition continues from the name returned by the one before it, so the
            // repeated names must already be in ascending order.
            Assert.Equal(repeated.OrderBy(id => id).ToList(), repeated);
            // The successor of CacheEntry + ".1" is its first cell, CacheEntry + ".1.1".
            Assert.Equal(CacheEntry + ".1.1", repeated[0].ToString());

            // Past the last object every repetition ends the view, and the answer stops there.
            var end = _f.Snmp(VersionCode.V2, SnmpType.GetBulkRequestPdu, "public", 0, 5, "1.3.6.1.4.1.99");
            // Although up to five repetitions were asked for, the first endOfMibView ends the
            // answer, leaving exactly one binding.
            Assert.IsType<EndOfMibView>(Assert.Single(end.Variables).Data);
        }

        [Fact]
        public void SlidingIndex_DropsEntriesOlderThanItsWindow()
        {
            // Built with a window of 1, the argument the test's name calls the index's window.
            var index = new SlidingIndex<int>(1);
            index.AddToIndex(1);
            // The 1200 ms gap separates the two entries, and the test expects only the later one
            // to be kept.
            Thread.Sleep(1200);
            index.AddToIndex(2);

            var seen = new List<int>();
            var data = index.GetCurrentData(true);
            while (data.MoveNext())
                seen.Add(data.Current);
            // The enumerator yields only 2; entry 1 was dropped as older than the window.
            Assert.Equal(new[] { 2 }, seen);
        }
    }
}
