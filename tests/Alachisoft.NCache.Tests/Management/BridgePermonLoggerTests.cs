/*
 * Checks the performance-log collectors a bridge logger sets up on a server install. Starting a
 * collector for bridge Br1 with cache c1 is expected to record two running sets, both tagged as
 * bridge sets, with root folders under the install's log-files tree. Stopping the bridge should
 * stop both, and a fresh logger's GetRunningSets pass should leave none recorded. PLA_STORE points
 * the collector library's record of sets into the install folder, so RecordedSets sees only what
 * this test made; it is cleared in finally so later tests get no store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alachisoft.NCache.Management;
using PlaLibrary;
using Xunit;

namespace Alachisoft.NCache.Tests.Management
{
    [Collection("Management install")]
    public class BridgePermonLoggerTests
    {
        /// <summary>
        /// Re-reads the store on each call, so each assertion sees the sets as they stand after the
        /// step before it.
        /// </summary>
        private static List<DataCollectorSetClass> RecordedSets()
        {
            var sets = new DataCollectorSetCollectionClass();
            sets.GetDataCollectorSets(null, null);
            return sets.Cast<DataCollectorSetClass>().ToList();
        }

        [Fact]
        public void BridgeCollectors_AreCreatedUnderTheBridgeLogs_StoppedWithTheBridge_AndRemovedOnRestart()
        {
            using var install = new ManagementInstall(server: true);
            Environment.SetEnvironmentVariable("PLA_STORE", Path.Combine(install.Dir, "pla"));
            try
            {
                var logger = new BridgePermonLogger(null);

                Assert.True(logger.StartCollector(null, "Br1", new List<string> { "c1" }));

                var sets = RecordedSets();
                Assert.Equal(2, sets.Count);
                Assert.All(sets, s => Assert.Equal(DataCollectorSetStatus.plaRunning, s.Status));
                Assert.All(sets, s => Assert.Equal("true", s.GetValue("ncache-bridge")));
                // The bridge's own set is the one with no cache-name value. The name given as Br1
                // is expected back lowercased as br1, both in the bridge-name tag and in the
                // folder prefix.
                var bridgeSet = sets.Single(s => s.GetValue("cache-name") == null);
                Assert.Equal("br1", bridgeSet.GetValue("bridge-name"));
                Assert.StartsWith(Path.Combine(install.Dir, "log-files", "PerfmonLogs", "Bridge", "br1-"), bridgeSet.RootPath);
                Assert.True(Directory.Exists(bridgeSet.RootPath));
                Assert.StartsWith(Path.Combine(install.Dir, "log-files", "PerfmonLogs", "Bridge", "Caches", "br1-c1-"), sets.Single(s => s.GetValue("cache-name") == "c1").RootPath);

                logger.StopBridgeCollector("br1", new List<string> { "c1" });
                Assert.All(RecordedSets(), s => Assert.Equal(DataCollectorSetStatus.plaStopped, s.Status));

                new BridgePermonLogger(null).GetRunningSets();
                Assert.Empty(RecordedSets());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PLA_STORE", null);
            }
        }
    }
}
