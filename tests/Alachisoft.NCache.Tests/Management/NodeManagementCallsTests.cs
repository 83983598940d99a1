/*
 * Exercises node-level management calls over a connection to the fixture's service. They cover
 * registering, starting, clearing and unregistering a cache with RESP settings, and deploying
 * provider assemblies. They also cover the TLS restart planner and its bridge-service checks, the
 * TLS and security files, log-file reads, the disconnection callback and port checks. All classes
 * in the collection share one fixture and its install folder, so several tests remove what they
 * add in finally blocks. Several tests compare a result fetched over the connection with the live
 * instance reached in-process through the fixture's CacheServer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Security;
using Alachisoft.NCache.Tests.Cache;
using Xunit;
using NewDom = Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Tests.Management
{
    [Collection("Management service")]
    public class NodeManagementCallsTests
    {
        private static readonly TimeSpan Timeout = new TimeSpan(0, 0, 0, 30);
        private readonly ManagementServiceFixture _fixture;

        public NodeManagementCallsTests(ManagementServiceFixture fixture)
        {
            _fixture = fixture;
        }

        private static ICacheServer Connect()
        {
            return new NCacheRPCService("").GetCacheServer(Timeout, true);
        }

        [Fact]
        public void ACacheIsListedClearedAndUnregistered()
        {
            const string cache = "unregCache";
            using (ICacheServer server = Connect())
            {
                NewDom.CacheServerConfig config = server.GetNewConfiguration(ManagementServiceFixture.CacheName);
                // The trailing true and 6390 enable a RESP listener for the new cache at port
                // 6390. The fixture cache was registered without one, so it is expected to return
                // null.
                Assert.True(server.RegisterCache(cache, config, "", false, null, null, false, null, "", null, true, 6390));
                System.Collections.Hashtable resp = server.GetRespServerConfig(cache);
                Assert.Equal("true", resp["enabled"]);
                Assert.Equal("6390", resp["port"]);
                Assert.Null(server.GetRespServerConfig(ManagementServiceFixture.CacheName));
                // The same hashtable, edited, is passed back as respServerConfig with overwrite
                // true, and the port change to 6391 is expected to be stored.
                resp["port"] = "6391";
                Assert.True(server.RegisterCache(cache, config, "", true, null, null, false, null, "", null, respServerConfig: resp));
                Assert.Equal("6391", server.GetRespServerConfig(cache)["port"]);
                // The cache starts inside this process, which is why GetCacheProcessID is later
                // expected to equal this process's ID.
                server.StartCache(cache, null, null, null, false, null, "", null);

                Assert.Equal(CacheStatusOnServer.localCache, server.IsClusteredCache(cache).cacheStatus);
                // The name ../Provider.dll tries to leave the cache's deploy folder. The file is
                // expected under deploy/unregCache with its bare name, and GetAssemblies should
                // return the same two bytes keyed by that name.
                server.CopyAssemblies(cache, new System.Collections.Generic.Dictionary<string, byte[]> { { "../Provider.dll", new byte[] { 1, 2 } } });
                Assert.True(File.Exists(Path.Combine(_fixture.Dir, "deploy", cache, "Provider.dll")));
                Assert.Equal(new byte[] { 1, 2 }, server.GetAssemblies(cache)["Provider.dll"]);

                ConfiguredCacheInfo info = server.GetAllConfiguredCaches().Single(c => c.CacheId == cache);
                Assert.Equal(CacheTopology.Local, info.Topology);
                Assert.True(server.GetConfigurationOfAllCaches(CacheTopology.Local).ContainsKey(cache));
                // Filtering by topology lists the local cache under Local and nothing under
                // Partitioned.
                Assert.Empty(server.GetConfigurationOfAllCaches(CacheTopology.Partitioned));

                Caching.Cache running = _fixture.Server.GetCacheInstanceIgnoreReplica(cache, null, null, false, false, false, null, false);
                // Writes one item in-process, so the statistics fetched over the connection show a
                // Count of 1. ClearCache can then be checked against the live instance's Count of
                // 0.
                running.Insert("k", "v", null, null, null, null, null, null, LocalCacheFixture.Flag(), null, 0, Alachisoft.NCache.Common.Locking.LockAccessType.IGNORE_LOCK, null, null, LocalCacheFixture.Context(), null, null);
                Assert.Equal(1, server.GetStatistics(cache).Count);
                Assert.Equal(Environment.ProcessId, server.GetCacheProcessID(cache));
                server.ClearCache(cache, null, null);
                Assert.Equal(0, running.Count);

                // After unregistering, the cache is expected to be stopped and unknown. Its
                // process ID is 0, its status is notRegistered, a second unregister returns false,
                // and calls that need the cache throw ManagementException.
                Assert.True(server.UnregisterCache(cache, "", null, null, false, false, false));
                Assert.False(server.IsRunning(cache));
                Assert.False(server.IsCacheRegistered(cache));
                Assert.Equal(0, server.GetCacheProcessID(cache));
                Assert.False(server.UnregisterCache(cache, "", null, null, false, false, false));
                Assert.Equal(CacheStatusOnServer.notRegistered, server.IsClusteredCache(cache).cacheStatus);
                Assert.Throws<ManagementException>(() => server.GetStatistics(cache));
                Assert.Throws<ManagementException>(() => server.ClearCache(cache, null, null));
            }
        }

        /// <summary>A RESP entry read from another member and applied here takes its settings but not that member's address: this member's listener keeps its own.</summary>
        [Fact]
        public void AnAppliedRespEntryKeepsThisMembersBindAddress()
        {
            const string cache = "respBindCache";
            using (ICacheServer server = Connect())
            {
                NewDom.CacheServerConfig config = server.GetNewConfiguration(ManagementServiceFixture.CacheName);
                try
                {
                    server.RegisterCache(cache, config, "", true, null, null, false, null, "", null, true, 15382);
                    server.RegisterCache(cache, config, "", true, null, null, false, null, "", null, respServerConfig: new System.Collections.Hashtable { ["port"] = "15382", ["bind-ip"] = "127.0.54.1", ["max-connections"] = "500" });

                    Assert.Equal("", server.GetRespServerConfig(cache)["bind-ip"]);
                    Assert.Equal("500", server.GetRespServerConfig(cache)["max-connections"]);
                }
                finally
                {
                    server.UnregisterCache(cache, "", null, null, false, false, false);
                }
            }
        }

        [Fact]
        public void TlsRestartReadsTheNodeAndLeavesServicesThatDoNotRunAlone()
        {
            using (ICacheServer server = Connect())
            {
                // The last argument is the bridge-service lookup and it throws. ReadNode is
                // expected to report no bridge service rather than fail.
                TlsRestartNodeState state = TlsRestartUtility.ReadNode("127.0.0.1", server, null, null, () => throw new InvalidOperationException("no bridge service runs"));
                Assert.Contains(ManagementServiceFixture.CacheName, state.Caches);
                Assert.False(state.BridgeServiceRunning);
                Assert.False(state.ExecutionServiceRunning);
                // The service's process ID is this test process, because the fixture hosts the
                // service in-process.
                Assert.Equal(Environment.ProcessId, server.GetServiceProcessID("NCacheSvc"));

                // The restarter finds the bridge service by its management port, as its settings in
                // bin/bridge name it; this process is run by no service manager.
                Environment.SetEnvironmentVariable("INVOCATION_ID", null);
                // A fresh port is written into the bridge settings. Nothing listens on it yet, so
                // the restart step is expected to report the bridge service as not running.
                int bridgePort = ManagementServiceFixture.FreePort();
                Directory.CreateDirectory(Path.Combine(_fixture.Dir, "bin", "bridge"));
                File.WriteAllText(Path.Combine(_fixture.Dir, "bin", "bridge", "Alachisoft.NCache.BridgeDaemon.dll.config"),
                    "<configuration><appSettings><add key=\"NBridgeServer.ManagementPort\" value=\"" + bridgePort + "\"/></appSettings></configuration>");
                TlsRestartStep step = new TlsRestartStep { Kind = TlsRestartUtility.RestartBridgeServiceStep, Node = "127.0.0.1" };
                Assert.Contains("not running on this node", TlsRestartUtility.RunStep(step, server, null, null, null));

                // A bridge daemon of this installation runs (a stand-in process under its name): it is
                // found, and not restarted from here.
                string daemon = Path.Combine(_fixture.Dir, "bin", "bridge", "Alachisoft.NCache.BridgeDaemon");
                Directory.CreateDirectory(Path.GetDirectoryName(daemon));
                // A symbolic link named as the bridge daemon runs the system sleep program under
                // that name for 30 seconds. The listener on bridgePort makes its management port
                // look open. Together they let GetServiceProcessID find that process through
                // BridgeServiceProcessKey.
                File.CreateSymbolicLink(daemon, "/bin/sleep");
                TcpListener management = new TcpListener(IPAddress.Loopback, bridgePort);
                management.Start();
                using (System.Diagnostics.Process bridge = System.Diagnostics.Process.Start(daemon, "30"))
                {
                    try
                    {
                        Assert.Equal(bridge.Id, server.GetServiceProcessID(TlsRestartUtility.BridgeServiceProcessKey));
                        // Once a running bridge is found, the restart step is expected to throw
                        // with a message asking for a manual restart instead of restarting it.
                        Assert.Contains("Restart it manually", Assert.Throws<ManagementException>(() => TlsRestartUtility.RunStep(step, server, null, null, null)).Message);
                    }
                    finally
                    {
                        // Kills the sleeping process and closes the listener, so neither outlives
                        // the test.
                        bridge.Kill();
                        management.Stop();
                    }
                }
            }
        }

        [Fact]
        public void TlsIsTurnedOffThroughTheNodeAndABadCertificateIsRefused()
        {
            string tls = Path.Combine(_fixture.Dir, "config", "tls.ncconf");
            // Deleting tls.ncconf first lets the test check that a refused apply writes no file.
            File.Delete(tls);
            using (ICacheServer server = Connect())
            {
                // No certificate file named leaf.pem is created here, so turning TLS on with it is
                // expected to fail with ConfigurationException and leave no TLS file behind.
                Assert.Throws<ConfigurationException>(() => server.ApplyTLSConfiguration(true, false, "leaf.pem", EncryptionUtil.Encrypt("secret"), null, null, "tls12"));
                Assert.False(File.Exists(tls));

                // TLS is turned off with the mutual flag passed as true. The stored settings are
                // expected to read both as off while keeping the protocol version tls13.
                server.ApplyTLSConfiguration(false, true, "", null, null, null, "tls13");
                TLSInfo info = server.GetTLSConfig(null, null);
                Assert.False(info.Enable);
                Assert.False(info.IsMutualTls);
                Assert.Equal("tls13", info.ProtocolVersion);
            }
        }

        [Fact]
        public void TheNodesSecurityConfigurationIsReadAndOffWithoutOne()
        {
            string security = Path.Combine(_fixture.Dir, "config", "security.ncconf");
            using (ICacheServer server = Connect())
            {
                Assert.False(server.GetSecurityMap().Enabled);
                // A minimal file with an LDAP host is enough for GetSecurityMap to report security
                // on and to take that host as the domain controller name.
                File.WriteAllText(security, "<configuration><cache-security enabled=\"True\"><ldap host=\"127.0.0.1\" port=\"3890\"/></cache-security></configuration>");
                try
                {
                    SecurityConfig config = server.GetSecurityMap();
                    Assert.True(config.Enabled);
                    Assert.Equal("127.0.0.1", config.DomainController.DomainControllerName);
                }
                finally
                {
                    File.Delete(security);
                }
            }
        }

        [Fact]
        public void AnUnreadableSecurityConfigurationKeepsTheNodesSecurityOn()
        {
            string security = Path.Combine(_fixture.Dir, "config", "security.ncconf");
            using (ICacheServer server = Connect())
            {
                File.WriteAllText(security, "<configuration><cache-security enabled=\"True\"><ldap host=\"127.0.0.1\" port=\"3890\"/></cache-security></configuration>");
                try
                {
                    // Security is expected to stay on for a well-formed file, a truncated file and
                    // a file without a cache-security section. It is reported off only once the
                    // file is deleted.
                    Assert.True(server.IsSecurityEnabled());
                    File.WriteAllText(security, "<configuration><cache-security enabled=\"True\">");
                    Assert.True(server.IsSecurityEnabled());
                    File.WriteAllText(security, "<configuration></configuration>");
                    Assert.True(server.IsSecurityEnabled());
                }
                finally
                {
                    File.Delete(security);
                }
                Assert.False(server.IsSecurityEnabled());
            }
        }

        [Fact]
        public void OnlyAnAdministratorOfTheNodeIsAuthorizedAsOne()
        {
            SecurityConfig loaded = CacheXMLAuthorizationProvider.Configuration;
            // Replaces the static configuration that every provider instance reads with one
            // holding a single administrator. The loaded one is put back in finally, because the
            // field is shared.
            CacheXMLAuthorizationProvider.Configuration = new SecurityConfig { Enabled = true, Administrator = new Administrators { Users = new[] { new User("al", "cn=al,dc=example,dc=com") } } };
            try
            {
                var provider = new CacheXMLAuthorizationProvider();
                // Matching is expected to ignore case: the stored name is lowercase and the query
                // is capitalised. A longer name that begins the same way is expected to be
                // refused.
                Assert.True(provider.AuthorizeNode(null, "Al"));
                Assert.False(provider.AuthorizeNode(null, "alice"));
            }
            finally
            {
                CacheXMLAuthorizationProvider.Configuration = loaded;
            }
        }

        [Fact]
        public void LogFilesAreListedAndReadInTheLogFolderOnly()
        {
            string logs = Path.Combine(_fixture.Dir, "log-files");
            Directory.CreateDirectory(Path.Combine(logs, "mgmtCache"));
            File.WriteAllText(Path.Combine(logs, "mgmtCache", "cache.log"), "started");
            using (ICacheServer server = Connect())
            {
                // An empty path lists the folders under log-files by full name, so the cache's
                // folder is picked by how its name ends.
                string folder = server.GetDirectoryNamesFromPath("").Single(d => d.EndsWith("mgmtCache"));
                string file = server.GetFullFileNamesFromPath(folder).Single();
                Assert.Equal("started", System.Text.Encoding.UTF8.GetString(server.ReadFileContentToByteArray(file)));
                // A path into the config folder lies outside log-files and is expected to be
                // refused with ManagementException.
                Assert.Throws<ManagementException>(() => server.ReadFileContentToByteArray(Path.Combine(_fixture.Dir, "config", "config.ncconf")));
            }
        }

        /// <summary>
        /// Records the address passed to the disconnection callback, so the test can tell whether
        /// the callback fired and for which server.
        /// </summary>
        private sealed class Disconnections : Alachisoft.NCache.Common.Communication.IChannelDisconnected
        {
            public string Server;

            public void ChannelDisconnected(string serverIp, string reason)
            {
                Server = serverIp;
            }
        }

        [Fact]
        public void ACallerIsToldWhenTheNodeDropsItsConnection()
        {
            CacheServer node = new CacheServer();
            // Port 0 lets the system pick a free port, which is read back through ManagementPort.
            // This node is separate from the fixture's, so stopping it leaves the shared service
            // running.
            node.StartManagement(IPAddress.Loopback, 0);
            Disconnections told = new Disconnections();
            using (ICacheServer server = new NCacheRPCService("127.0.0.1", node.ManagementPort).GetCacheServer(Timeout))
            {
                server.ChannelDisconnected(told);
                Assert.NotNull(server.GetHostName());
                Assert.Null(told.Server);

                node.StopManagement();
                // Stopping this node's management listener makes the next call fail and the
                // callback report the node address 127.0.0.1.
                Assert.Throws<ManagementException>(() => server.GetHostName());
                Assert.Equal("127.0.0.1", told.Server);
            }
        }

        [Fact]
        public void APortInUseIsNotAvailable()
        {
            // Port 0 on any address binds a system-chosen port that stays taken until finally,
            // which gives the test a port known to be in use.
            TcpListener taken = new TcpListener(IPAddress.Any, 0);
            taken.Start();
            try
            {
                using (ICacheServer server = Connect())
                {
                    // The node's security is off: anyone may manage it.
                    Assert.True(server.Authorize(EncryptionUtil.Encrypt("admin"), EncryptionUtil.Encrypt("any")));
                    Assert.False(server.IsPortAvailable(((IPEndPoint)taken.LocalEndpoint).Port, ""));
                    Assert.True(server.IsPortAvailable(ManagementServiceFixture.FreePort(), ""));
                    Assert.True(server.DetectNICs().ContainsKey("127.0.0.1"));
                }
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
