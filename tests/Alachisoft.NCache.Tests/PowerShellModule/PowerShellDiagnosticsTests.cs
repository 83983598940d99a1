/*
 * Runs NCache PowerShell cmdlets in process against local listeners. Measure-CachePerformance
 * targets the client fixture's cache, and Get-PoolStats, Add-TestData, Export-CacheData and
 * Test-Stress target the management fixture's server. Tests that need a client port start a
 * ConnectionManager on the address and port the cmdlet will resolve, point CacheProvider.Provider
 * at the fixture's server and restore both in finally. A server given without a port is reached on
 * ServiceConfiguration.Port. Run returns the cmdlet's output and error text, which the tests match
 * against expected messages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Text;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.RPC;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Client;
using Alachisoft.NCache.Tests.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>Measure-CachePerformance against the client fixture's cache, which the cmdlet reaches on the client port its server entry names.</summary>
    [Collection("Client API")]
    public class PowerShellPerformanceTests
    {
        private readonly ClientServerFixture _fixture;

        public PowerShellPerformanceTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void MeasureCachePerformanceLoadsTheCacheAndReportsItsCounts()
        {
            ConnectionManager clientPort = new ConnectionManager();
            clientPort.Start(IPAddress.Parse("127.0.0.9"), 0);
            try
            {
                using (ICache cache = _fixture.Open())
                using (PowerShell ps = PowerShellModuleTests.Shell())
                {
                    // Clearing first lets the item count afterwards be compared with the reported
                    // writes.
                    cache.Clear();
                    // Runs for 1 second at two reads per write, and the output objects are joined
                    // into lines.
                    string output = string.Join("\n", ps.AddCommand("Measure-CachePerformance").AddParameter("CacheName", ClientServerFixture.CacheName)
                        .AddParameter("Server", "127.0.0.9:" + clientPort.Port).AddParameter("Duration", 1).AddParameter("ReadWriteRatio", 2).Invoke());

                    Assert.False(ps.HadErrors);
                    // Takes the number after the colon on the "Total Writes:" line.
                    long writes = long.Parse(output.Split('\n').Single(l => l.Contains("Total Writes:")).Split(':')[1].Trim());
                    Assert.True(writes > 0);
                    Assert.Equal(writes, cache.Count);
                    // With a ratio of 2, reads must be exactly twice the writes. For example, 500
                    // writes require "Total Reads:" followed by three tabs and 1000.
                    Assert.Contains("Total Reads:\t\t\t" + writes * 2, output);
                }
            }
            finally
            {
                clientPort.Stop();
            }
        }
    }

    public partial class PowerShellManagementTests
    {
        [Fact]
        public void PoolStatsSayTheCacheKeepsNoPools()
        {
            // A null value passes NoLogo as a bare switch. The expected text arrives on the error
            // stream.
            var (_, errors) = Run("Get-PoolStats", ("CacheName", ManagementServiceFixture.CacheName), ("Server", "127.0.0.1"), ("NoLogo", null));

            Assert.Contains("keeps no object, array or string pools", errors);
        }

        /// <summary>Add-TestData given a server without a port reaches the install's client port (NCacheServer.Port).</summary>
        [Fact]
        public void TestDataIsAddedOnTheInstallsClientPort()
        {
            // The cmdlet's cache is served from the fixture's server while the provider is
            // swapped; the previous provider is restored in finally.
            CacheServer previous = CacheProvider.Provider;
            CacheProvider.Provider = _fixture.Server;
            ConnectionManager clients = new ConnectionManager();
            clients.Start(IPAddress.Loopback, ServiceConfiguration.Port);
            try
            {
                var (_, errors) = Run("Add-TestData", ("CacheName", ManagementServiceFixture.CacheName), ("Server", "127.0.0.1"), ("ItemCount", 3));

                Assert.Equal("", errors);
                // A separate client on the same port confirms the added items are really in the
                // cache.
                using (ICache cache = CacheManager.GetCache(ManagementServiceFixture.CacheName, new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", ServiceConfiguration.Port) } }))
                    Assert.True(cache.Contains("2"));
            }
            finally
            {
                clients.Stop();
                CacheProvider.Provider = previous;
            }
        }

        /// <summary>The node's client port (the install's NCacheServer.Port) and management calls, both on 127.0.0.9, which Export-CacheData reaches by the one server name.</summary>
        [Fact]
        public void CacheDataIsExportedToTheDumpFilesItsCodeNames()
        {
            CacheServer previous = CacheProvider.Provider;
            CacheProvider.Provider = _fixture.Server;
            IPAddress address = IPAddress.Parse("127.0.0.9");
            RpcListener management = new RpcListener(address, ServiceConfiguration.ManagementPort);
            management.Register(NCacheRPCService.ObjectName, typeof(ICacheServer), _fixture.Server);
            management.Start();
            ConnectionManager clients = new ConnectionManager();
            clients.Start(address, ServiceConfiguration.Port);
            string path = Path.Combine(_fixture.Dir, "dump");
            try
            {
                using (ICache cache = CacheManager.GetCache(ManagementServiceFixture.CacheName, new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.9", ServiceConfiguration.Port) } }))
                {
                    // One plain item and one list make sure both the CacheItems and DataStructures
                    // dumps have content.
                    cache.Insert("dumped", "value");
                    cache.DataTypeManager.CreateList<string>("dumpedList").Add("element");
                }

                var (output, errors) = Run("Export-CacheData", ("Name", ManagementServiceFixture.CacheName), ("Server", "127.0.0.9"), ("Path", path));

                // The dump folder is named by the lower-cased cache name.
                string dump = Path.Combine(path, ManagementServiceFixture.CacheName.ToLower());
                Assert.Equal("", errors);
                Assert.Contains("Backup created successfully", output);
                Assert.Contains("storeType=distributed-cache", File.ReadAllText(Path.Combine(dump, "dump.config")));
                string items = File.ReadAllText(Path.Combine(dump, "CacheItems", "00001", "CacheItems00001"));
                // The dump stores values as Base64 of their UTF-8 bytes, so "value" is encoded the
                // same way before matching.
                Assert.Contains("\"key\":\"dumped\",\"onevalue\":\"" + System.Convert.ToBase64String(Encoding.UTF8.GetBytes("value")) + "\"", items);
                string structures = File.ReadAllText(Path.Combine(dump, "DataStructures", "00001", "DataStructures00001"));
                Assert.Contains("\"key\":\"dumpedList\"", structures);
            }
            finally
            {
                // Listeners are stopped and the provider restored in reverse order of setup.
                clients.Stop();
                management.Stop();
                CacheProvider.Provider = previous;
            }
        }

        /// <summary>Test-Stress reaches a server named without a port on the install's NCacheServer.Port.</summary>
        [Fact]
        public void StressTestReachesAServerWithoutAPortOnTheInstallsClientPort()
        {
            CacheServer previous = CacheProvider.Provider;
            CacheProvider.Provider = _fixture.Server;
            ConnectionManager clients = new ConnectionManager();
            clients.Start(IPAddress.Parse("127.0.0.9"), ServiceConfiguration.Port);
            try
            {
                var (output, errors) = Run("Test-Stress", ("CacheName", ManagementServiceFixture.CacheName), ("Server", "127.0.0.9"),
                    ("ItemsCount", 2), ("TestCaseIterations", 1), ("NoLogo", null));

                Assert.Equal("", errors);
                Assert.Contains("Stress test on cache '" + ManagementServiceFixture.CacheName + "' ended.", output);
            }
            finally
            {
                clients.Stop();
                CacheProvider.Provider = previous;
            }
        }
    }
}
