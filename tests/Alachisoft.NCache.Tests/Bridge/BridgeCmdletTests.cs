/*
 * Drives the module's Start-Bridge cmdlet in a PowerShell runspace against a management socket
 * server started in the test process. It then checks the cmdlet's output and error streams and the
 * bridges that BridgeServer reports as running. Every test goes through RunAgainstBridgeService,
 * which writes and rescans bridge.ncconf, starts the management listener on loopback, and either
 * points the tools' port at it or passes it as -Port. Its finally restores the tools' port, stops
 * the listener and unhooks the cmdlet's assembly resolver. Tests that may start a bridge call
 * StopAllBridges in their own finally, because later tests in the collection read the same running
 * bridges.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Client;
using Alachisoft.NCache.Tests.PowerShellModule;
using Xunit;

namespace Alachisoft.NCache.Tests.Bridge
{
    /// <summary>The module's bridge cmdlets in a runspace, against a bridge service's management calls served in the process.</summary>
    [Collection("Client API")]
    public class BridgeCmdletTests
    {
        /// <summary>
        /// The shared client/server fixture; its Connections.Port is the client port the west cache
        /// entry points at, so a started bridge has a reachable target.
        /// </summary>
        private readonly ClientServerFixture _fixture;

        public BridgeCmdletTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>Runs the cmdlet against a bridge.ncconf holding the given caches, with the bridge service's management port where the tools look for it,
        /// or, with givePort, given as -Port while the tools' own port is a closed one.</summary>
        private (string Output, string Errors) RunAgainstBridgeService(string caches, bool givePort, string command, params (string Name, object Value)[] parameters)
        {
            // CreateDirectory does nothing if the directory already exists, so repeated runs are
            // fine.
            Directory.CreateDirectory(Path.GetDirectoryName(BridgeConfigurationManager.ConfigFile));
            File.WriteAllText(BridgeConfigurationManager.ConfigFile,
                "<configuration><bridge-config id=\"bridgeCmdlet\" bridge-nodes=\"127.0.0.1\" num-bridge-nodes=\"1\" bridge-active=\"127.0.0.1\" bridge-port=\"9900\">" +
                "<queue optimized=\"False\" size=\"10\"/><perf-counter enabled=\"False\"/>" + caches + "</bridge-config></configuration>");
            // Rescan so the manager reads the file just written instead of what an earlier test
            // left.
            BridgeConfigurationManager.ScanConfiguration();
            // Set through a throwaway instance; the tests later ask fresh BridgeServer instances
            // for running bridges, so they rely on this state being shared.
            new BridgeServer().BridgeCacheFactory = SocketServer.SocketServer.BridgeCacheFactory;

            // The port actually listened on is read back from management.Port after Start.
            SocketServer.SocketServer management = new SocketServer.SocketServer(0, 32768, 32768);
            management.Start(IPAddress.Loopback, LoggerNames.ManagementLogs, "NManagement Bridge Service", CommandManagerType.NCacheManagement, ConnectionManagerType.Management, SocketServerInitializer.None);
            // Saved so the finally can put the static back for the other tests that read it.
            int toolsPort = BridgeConfigurationManager.NCacheTcpPort;
            // Without givePort the tools find the listener through NCacheTcpPort; with it,
            // NCacheTcpPort names a free port nothing serves, so the cmdlet can only succeed by
            // using -Port.
            BridgeConfigurationManager.NCacheTcpPort = givePort ? Management.ManagementServiceFixture.FreePort() : management.Port;
            try
            {
                using (PowerShell ps = PowerShellModuleTests.Shell())
                {
                    ps.AddCommand(command);
                    foreach (var (name, value) in parameters)
                        ps.AddParameter(name, value);
                    if (givePort)
                        ps.AddParameter("Port", management.Port);
                    // Each object the cmdlet writes becomes one line; a null output becomes an
                    // empty line instead of throwing.
                    string output = string.Join("\n", ps.Invoke().Select(o => o?.ToString()));
                    // Only the exception messages of error records are kept, so an empty string
                    // means the cmdlet reported no error.
                    return (output, string.Join("\n", ps.Streams.Error.Select(e => e.Exception.Message)));
                }
            }
            finally
            {
                // Restored before Stop, so the port is back even if stopping the server throws.
                BridgeConfigurationManager.NCacheTcpPort = toolsPort;
                management.Stop();
                // The cmdlet adds a resolver that throws for any assembly missing from the install's lib; in its own
                // pwsh process that is harmless, in the test process it would fail other parts' optional loads.
                AppDomain.CurrentDomain.AssemblyResolve -= (ResolveEventHandler)Delegate.CreateDelegate(typeof(ResolveEventHandler),
                    typeof(Automation.ToolsBase.StartBridgeBase).GetMethod("GetAssembly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            }
        }

        /// <summary>
        /// One cache element for bridge.ncconf: the id, the status ("active" or "passive") and one
        /// server given as host:port.
        /// </summary>
        private string Cache(string id, string status, string server)
        {
            return "<cache cache-id=\"" + id + "\" status=\"" + status + "\"><server name=\"" + server + "\"/></cache>";
        }

        [Fact]
        public void StartBridgeStartsTheNamedBridgeOnTheBridgeService()
        {
            try
            {
                var (output, errors) = RunAgainstBridgeService(
                    Cache(ClientServerFixture.CacheName + ".west", "passive", "127.0.0.1:" + _fixture.Connections.Port) + Cache("sourceCache.east", "active", "127.0.0.1:1"), false,
                    "Start-Bridge", ("Name", "bridgeCmdlet"), ("Server", "127.0.0.1"));

                Assert.Equal("", errors);
                Assert.Contains("Bridge 'bridgeCmdlet' successfully started on 127.0.0.1", output);
                Assert.True(new BridgeServer().GetRunningBridges().ContainsKey("bridgeCmdlet"));
            }
            finally
            {
                // Stops every bridge, including after a failed assertion, so the next test starts
                // with none running.
                new BridgeServer().StopAllBridges();
            }
        }

        [Fact]
        public void StartBridgeRefusesABridgeOfOneCache()
        {
            // With one cache element the cmdlet must report the two-cache minimum as an error, and
            // no bridge of that name may be running afterwards.
            var (_, errors) = RunAgainstBridgeService(Cache("sourceCache.east", "active", "127.0.0.1:1"), false,
                "Start-Bridge", ("Name", "bridgeCmdlet"), ("Server", "127.0.0.1"));

            Assert.Contains("Minimum two caches are required to start the bridge.", errors);
            Assert.False(new BridgeServer().GetRunningBridges().ContainsKey("bridgeCmdlet"));
        }

        [Fact]
        public void StartBridgeIsRefusedAfterTheDaemonsLicenceCheckFoundNoLicence()
        {
            // The bridge daemon's licence check, as it runs at its start and daily, on this install that is not activated.
            typeof(NBridgeHost).GetMethod("BridgeLicenseVerifier", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(new NBridgeHost(), new object[] { null, null });
            try
            {
                // The same two caches as the successful start, so the expected refusal comes from
                // the licence check above and not from the configuration.
                var (_, errors) = RunAgainstBridgeService(
                    Cache(ClientServerFixture.CacheName + ".west", "passive", "127.0.0.1:" + _fixture.Connections.Port) + Cache("sourceCache.east", "active", "127.0.0.1:1"), false,
                    "Start-Bridge", ("Name", "bridgeCmdlet"), ("Server", "127.0.0.1"));

                // The cmdlet's "Failed to start" prefix wraps the refusal text the service
                // returned.
                Assert.Contains("Failed to start bridge 'bridgeCmdlet'. Error: Bridge 'bridgeCmdlet' is not started: the licence has expired", errors);
                Assert.False(new BridgeServer().GetRunningBridges().ContainsKey("bridgeCmdlet"));
            }
            finally
            {
                new BridgeServer().StopAllBridges();
                // This process's bridge service has no daemon of its own: the other tests' bridges start as before the check.
                typeof(BridgeServer).GetProperty("LicenceRefusal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            }
        }

        [Fact]
        public void StartBridgeReachesTheBridgeServiceOnThePortItIsGiven()
        {
            try
            {
                // givePort is true, so NCacheTcpPort points at a closed port and the service is
                // reachable only through -Port.
                var (_, errors) = RunAgainstBridgeService(
                    Cache(ClientServerFixture.CacheName + ".west", "passive", "127.0.0.1:" + _fixture.Connections.Port) + Cache("sourceCache.east", "active", "127.0.0.1:1"), true,
                    "Start-Bridge", ("Name", "bridgeCmdlet"), ("Server", "127.0.0.1"));

                // No error and a running bridge show that the cmdlet connected on the port it was
                // given.
                Assert.Equal("", errors);
                Assert.True(new BridgeServer().GetRunningBridges().ContainsKey("bridgeCmdlet"));
            }
            finally
            {
                new BridgeServer().StopAllBridges();
            }
        }
    }
}
