/*
 * Drives the module's management cmdlets through a PowerShell runspace against the management
 * service of the shared fixture node. Each test then checks the text the cmdlets write, their
 * error stream, and the files, configuration and caches they change on that node. Run builds every
 * command the same way: it opens a fresh shell from PowerShellModuleTests.Shell, binds named
 * parameters and flattens output and error messages into two newline-joined strings, so the
 * assertions are plain substring checks. The tests share the fixture's install directory, its
 * cache configuration file, process-wide environment variables and static settings. Tests that add
 * a cache configuration, a registration file or an environment variable undo it in a finally
 * block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Management.Automation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.DataPersistence.PersistenceProvider;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Licensing;
using Alachisoft.NCache.Tests.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>The module's management cmdlets in a runspace, against the management calls of the fixture's node.</summary>
    [Collection("Management service")]
    public partial class PowerShellManagementTests
    {
        /// <summary>
        /// The shared node: its install directory Dir and its in-process CacheServer Server, which
        /// tests use directly as well as through the cmdlets.
        /// </summary>
        private readonly ManagementServiceFixture _fixture;

        /// <summary>
        /// xunit passes in the collection's one fixture instance, so every test here works on the
        /// same node and directory.
        /// </summary>
        public PowerShellManagementTests(ManagementServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Runs one cmdlet in a new shell and returns what it wrote to the output pipeline and the
        /// messages of its error records, each joined with newlines; an empty Errors string means
        /// no error record was written. A terminating error such as a failed parameter binding
        /// throws out of Invoke instead of landing in Streams.Error.
        /// </summary>
        private static (string Output, string Errors) Run(string command, params (string Name, object Value)[] parameters)
        {
            using (PowerShell ps = PowerShellModuleTests.Shell())
            {
                ps.AddCommand(command);
                foreach (var (name, value) in parameters)
                    if (value == null) ps.AddParameter(name); else ps.AddParameter(name, value);
                // Null output objects turn into null strings, which string.Join writes as empty
                // entries.
                string output = string.Join("\n", ps.Invoke().Select(o => o?.ToString()));
                // Only each record's exception message is kept, so tests match error text rather
                // than error ids or categories.
                return (output, string.Join("\n", ps.Streams.Error.Select(e => e.Exception.Message)));
            }
        }

        /// <summary>
        /// The service configuration file of the node's install, read back to see whether a setting
        /// was persisted.
        /// </summary>
        private string ServiceConfigFile => Path.Combine(_fixture.Dir, "bin", "service", "Alachisoft.NCache.Daemon.dll.config");

        [Fact]
        public void ServiceSettingIsWrittenToTheNodesServiceConfiguration()
        {
            // The test checks both the key in ServiceConfigFile and the in-process static
            // ServiceConfiguration value, so the setting has to reach the file and the live
            // configuration.
            var (output, errors) = Run("Set-NCServiceConfigSetting", ("Key", "NCacheServer.LogClientEvents"), ("Value", "true"), ("Server", "127.0.0.1"));

            Assert.Equal("", errors);
            Assert.Contains("is hot-applicable", output);
            Assert.Contains("key=\"NCacheServer.LogClientEvents\" value=\"true\"", File.ReadAllText(ServiceConfigFile));
            Assert.True(ServiceConfiguration.LogClientEvents);
        }

        [Fact]
        public void PortSettingTakesEffectOnlyAfterARestart()
        {
            // Only the message is checked here; a port key is expected to be reported as not
            // hot-applicable.
            var (output, _) = Run("Set-NCServiceConfigSetting", ("Key", "NCacheServer.MonitorServerPort"), ("Value", "9803"), ("Server", "127.0.0.1"));

            Assert.Contains("is not hot-applicable", output);
        }

        [Fact]
        public void HeartbeatReachesTheLicensingServiceAndReportsItsRefusal()
        {
            // The licensing fixture serves calls at licensing.Url, and NCACHE_CLOUD_HOST is
            // pointed at it so the heartbeat goes there; the variable is process-wide, so it is
            // cleared in finally before the fixture is disposed.
            using (var licensing = new LicenseServerFixture())
            {
                Environment.SetEnvironmentVariable("NCACHE_CLOUD_HOST", licensing.Url);
                try
                {
                    var (_, errors) = Run("Send-Heartbeat", ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));

                    Assert.Contains("Heartbeat refused", errors);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("NCACHE_CLOUD_HOST", null);
                }
            }
        }

        [Fact]
        public void CacheLogsAreListedAndCopiedFromTheNode()
        {
            // Writes a log named after the fixture cache with a _1.txt suffix into the node's
            // log-files folder, so the list and copy cmdlets have a file of that cache to find.
            string logs = Path.Combine(_fixture.Dir, "log-files");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, ManagementServiceFixture.CacheName + "_1.txt"), "cache started");
            string destination = Path.Combine(_fixture.Dir, "copied");

            var (list, _) = Run("Get-CacheLogsList", ("Server", "127.0.0.1"), ("CacheName", ManagementServiceFixture.CacheName));
            // FileNames is a name inside the log folder; the copy is expected in Destination under
            // the same name with the same text.
            var (_, errors) = Run("Get-CacheLogs", ("Server", "127.0.0.1"), ("FileNames", ManagementServiceFixture.CacheName + "_1.txt"), ("Destination", destination));

            Assert.Contains(ManagementServiceFixture.CacheName + "_1.txt", list);
            Assert.Equal("", errors);
            Assert.Equal("cache started", File.ReadAllText(Path.Combine(destination, ManagementServiceFixture.CacheName + "_1.txt")));
        }

        [Fact]
        public void CacheLogsOutsideTheLogFolderAreNotCopied()
        {
            // A relative name that climbs out of the log folder into config; the cmdlet has to
            // refuse it and nothing may arrive in copied.
            var (_, errors) = Run("Get-CacheLogs", ("Server", "127.0.0.1"), ("FileNames", "../config/config.ncconf"), ("Destination", Path.Combine(_fixture.Dir, "copied")));

            Assert.Contains("is not in the log folder", errors);
            Assert.False(File.Exists(Path.Combine(_fixture.Dir, "copied", "config.ncconf")));
        }

        /// <summary>The running cache takes the logging in place and keeps its items.</summary>
        [Fact]
        public void CacheLoggingIsSetInTheNodesConfiguration()
        {
            // The node's own instance of the fixture cache, so the test can read its logger and
            // items in process rather than through a client.
            Caching.Cache cache = _fixture.Server.GetCacheInstanceIgnoreReplica(ManagementServiceFixture.CacheName, null, null, false, false, false, null, false);
            // Thirty items written before logging changes are read back afterwards to show the
            // cache kept its data while the setting was applied.
            for (int i = 0; i < 30; i++) Tests.Cache.LocalCacheFixture.Set(cache, "logged" + i, "v" + i);
            var (output, errors) = Run("Set-NCacheLogging", ("CacheName", ManagementServiceFixture.CacheName), ("Enable", "true"), ("Level", "Detail"), ("Server", "127.0.0.1"));
            // Read before the cleanup call below switches logging off again, so the file still
            // shows the enabled state.
            string config = File.ReadAllText(Path.Combine(_fixture.Dir, "config", "config.ncconf"));
            // Captured in the same window, while the Detail level is in force.
            bool debug = cache.Context.NCacheLog.IsDebugEnabled;
            string[] kept = Enumerable.Range(0, 30).Select(i => Tests.Cache.LocalCacheFixture.Get(cache, "logged" + i)).ToArray();
            // Switches logging back off for later tests; the IsErrorEnabled assertion below is
            // made after this call, so it shows the disable reaching the running cache's logger.
            Run("Set-NCacheLogging", ("CacheName", ManagementServiceFixture.CacheName), ("Enable", "false"), ("Server", "127.0.0.1"));

            Assert.Equal("", errors);
            Assert.Contains("enabled, level 'Detail'", output);
            Assert.Contains("trace-debug=\"true\"", config);
            Assert.True(debug);
            Assert.False(cache.Context.NCacheLog.IsErrorEnabled);
            // The same values in the same order as written, v0 through v29.
            Assert.Equal(Enumerable.Range(0, 30).Select(i => "v" + i), kept);
        }

        [Fact]
        public void CacheLoggingWithAnEnableValueThatIsNoBooleanIsRefused()
        {
            // The value binds and the cmdlet itself reports it as an error record; had binding
            // failed, Invoke inside Run would have thrown instead.
            var (_, errors) = Run("Set-NCacheLogging", ("CacheName", ManagementServiceFixture.CacheName), ("Enable", "maybe"), ("Server", "127.0.0.1"));

            Assert.Contains("Invalid value 'maybe' for -Enable", errors);
        }

        [Fact]
        public void ProviderIsDeployedToAStoppedCache()
        {
            string assembly = Path.Combine(_fixture.Dir, "MyProvider.dll");
            // The content is arbitrary text; the test checks only that the file is copied under
            // the deployed-assembly folder of the cache.
            File.WriteAllText(assembly, "provider");
            // A configuration holding only a name registers a cache that is never started, so the
            // cmdlet finds it stopped.
            CacheConfigManager.SaveConfiguration(new CacheServerConfig { Name = "providerCache" }, true);
            try
            {
                var (output, errors) = Run("Install-NCacheModule", ("CacheName", "providerCache"), ("AssemblyPath", assembly), ("Server", "127.0.0.1"));

                Assert.Equal("", errors);
                Assert.Contains("Provider successfully deployed", output);
                // Deployed files are expected in a folder named after the cache inside
                // AppUtil.DeployedAssemblyDir.
                Assert.True(File.Exists(Path.Combine(AppUtil.DeployedAssemblyDir, "providerCache", "MyProvider.dll")));
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("providerCache");
            }
        }

        [Fact]
        public void ProviderIsNotDeployedToARunningCache()
        {
            // none.dll is never created; the expected error concerns the fixture cache being
            // running.
            var (_, errors) = Run("Install-NCacheModule", ("CacheName", ManagementServiceFixture.CacheName), ("AssemblyPath", Path.Combine(_fixture.Dir, "none.dll")), ("Server", "127.0.0.1"));

            Assert.Contains("is Running on", errors);
        }

        [Fact]
        public void TlsIsEnabledWithACustomCertificateAndDisabledAgain()
        {
            string tlsFile = Path.Combine(_fixture.Dir, "config", "tls.ncconf");
            string pem = Path.Combine(_fixture.Dir, "leaf.pem");
            using (RSA key = RSA.Create(2048))
            using (X509Certificate2 cert = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                File.WriteAllText(pem, key.ExportPkcs8PrivateKeyPem() + "\n" + cert.ExportCertificatePem() + "\n");

            // -Force is passed as a switch; enabling TLS is expected to restart the running
            // fixture cache and say so in the output.
            var (output, errors) = Run("Enable-NCacheTLS", ("Node", "127.0.0.1"), ("CustomCertificatePath", pem), ("ProtocolVersion", "tls12"), ("Force", null));
            // Read before Disable-NCacheTLS changes the file, so it holds the enabled state.
            string enabled = File.ReadAllText(tlsFile);
            var (_, disableErrors) = Run("Disable-NCacheTLS", ("Node", "127.0.0.1"));

            Assert.Equal("", errors);
            Assert.Contains("Restarting " + ManagementServiceFixture.CacheName, output);
            Assert.Contains("<Enable>true</Enable>", enabled);
            Assert.Equal("", disableErrors);
            // After disabling, the file may be gone or rewritten; a missing file counts as empty
            // text, and either way no enabled flag may remain.
            Assert.DoesNotContain("<Enable>true</Enable>", File.Exists(tlsFile) ? File.ReadAllText(tlsFile) : "");
        }

        [Fact]
        public void MemoryDumpIsStartedListedAndRemoved()
        {
            (string, object) port = ("Port", ServiceConfiguration.ManagementPort);
            // int.MaxValue is passed as ProcessId; the test checks only that the cmdlet names
            // where the dump goes and writes no error.
            var (started, startErrors) = Run("New-MemoryDump", ("Server", "127.0.0.1"), port, ("ProcessId", int.MaxValue));
            string dumps = Path.Combine(_fixture.Dir, "log-files", "dumps");
            // File.WriteAllText does not create folders, so this line depends on the dumps folder
            // already existing when it runs.
            File.WriteAllText(Path.Combine(dumps, "old.dmp"), "dump");

            var (list, _) = Run("Get-MemoryDumpList", ("Server", "127.0.0.1"), port);
            var (removed, removeErrors) = Run("Remove-MemoryDump", ("Server", "127.0.0.1"), port, ("FileName", "old.dmp"), ("Force", null));
            // A second removal of the file already removed, expected to report that the dump is
            // not removed.
            var (again, _) = Run("Remove-MemoryDump", ("Server", "127.0.0.1"), port, ("FileName", "old.dmp"), ("Force", null));

            // Concatenating both error strings checks both calls at once; the result is empty only
            // when each of them is.
            Assert.Equal("", startErrors + removeErrors);
            // The dump path must be the dumps folder followed by a separator, with the file name
            // after it.
            Assert.Contains("It will be placed at '" + dumps + Path.DirectorySeparatorChar, started);
            Assert.Contains("old.dmp", list);
            Assert.Contains("memory dump removed successfully!", removed);
            Assert.False(File.Exists(Path.Combine(dumps, "old.dmp")));
            Assert.Contains("memory dump is not removed", again);
        }

        [Fact]
        public void LicenceDeactivationRunsTheActivationProgramOnTheNodeAndReportsItsRefusal()
        {
            // A registration record in the node's config folder with user info, an auth code and
            // product details; it is deleted in finally.
            string registration = Path.Combine(_fixture.Dir, "config", "registration.xml");
            File.WriteAllText(registration, "<?xml version=\"1.0\"?><LicenseProperties><UserInfo><Email>ops@example.com</Email><AuthCode>stored-code</AuthCode></UserInfo>" +
                "<Product><ProductName>Cache Server</ProductName><Edition>Enterprise</Edition><Version>5.3.0</Version><VersionId>1</VersionId><InstallType>Enterprise</InstallType></Product></LicenseProperties>");
            using (var licensing = new LicenseServerFixture())
            {
                // NCACHE_SERVICES_HOST points licensing calls at the fixture server; environment
                // variables are process-wide, so it is reset in finally.
                Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", licensing.Url);
                try
                {
                    // A 24-character key, unlike the 8-character key of the wrong-length test
                    // below.
                    var (_, errors) = Run("Unregister-NCacheLicense", ("Key", "ABCDEFGHIJKLMNOPQRSTUVWX"), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));

                    Assert.Contains("The licence record cannot be read by this build.", errors);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", null);
                    File.Delete(registration);
                }
            }
        }

        /// <summary>
        /// Writes a registration record with the given edition and no auth code into the node's
        /// config folder and returns its path for the caller to delete. Callers pass either a
        /// hyphenated edition such as NC-ENT-53 or the bare word Enterprise, and the two
        /// connected-clients tests expect different outcomes from them.
        /// </summary>
        private string WriteRegistration(string edition)
        {
            string registration = Path.Combine(_fixture.Dir, "config", "registration.xml");
            File.WriteAllText(registration, "<?xml version=\"1.0\"?><LicenseProperties><UserInfo><Email>ops@example.com</Email></UserInfo><Product><ProductName>Cache Server</ProductName>" +
                "<Edition>" + edition + "</Edition><Version>5.3.0</Version><VersionId>1</VersionId><InstallType>Enterprise</InstallType></Product></LicenseProperties>");
            return registration;
        }

        [Fact]
        public void ConnectedClientsAreListedByTheAddressTheyConnectFrom()
        {
            string registration = WriteRegistration("NC-ENT-53");
            // Points the static CacheProvider.Provider at the fixture's server while the test runs
            // and keeps the old value to put back in finally.
            CacheServer previous = CacheProvider.Provider;
            CacheProvider.Provider = _fixture.Server;
            ConnectionManager clients = new ConnectionManager();
            // Port 0 lets the system choose a free port, which clients.Port reports for the client
            // below.
            clients.Start(IPAddress.Loopback, 0);
            try
            {
                using (CacheManager.GetCache(ManagementServiceFixture.CacheName, new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", clients.Port) } }))
                {
                    var (output, errors) = Run("Get-ConnectedClients", ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));

                    Assert.Equal("", errors);
                    Assert.Matches(@"127\.0\.0\.1\s+1\s", output);
                }
            }
            finally
            {
                clients.Stop();
                CacheProvider.Provider = previous;
                File.Delete(registration);
            }
        }

        [Fact]
        public void ConnectedClientsOfANodeWithoutReadableEditionAreNotListed()
        {
            // The edition is the bare word Enterprise, not the hyphenated value the listing test
            // writes.
            string registration = WriteRegistration("Enterprise");
            try
            {
                var (output, errors) = Run("Get-ConnectedClients", ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));

                // The failure comes back as an error record, and no table is printed, so its
                // IP-Address header is absent.
                Assert.Contains("Index was outside the bounds of the array", errors);
                Assert.DoesNotContain("IP-Address", output);
            }
            finally
            {
                File.Delete(registration);
            }
        }

        [Fact]
        public void LicenceActivationReachesTheLicensingServiceAndReportsItsRefusal()
        {
            string registration = WriteRegistration("NC-ENT-53");
            using (var licensing = new LicenseServerFixture())
            {
                Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", licensing.Url);
                try
                {
                    // The environment is production; the licensing fixture is expected to refuse
                    // the activation.
                    var (_, errors) = Run("Register-NCacheLicense", ("Key", "ABCDEFGHIJKLMNOPQRSTUVWX"), ("Environment", "production"), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));

                    Assert.Contains("Activation refused", errors);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", null);
                    File.Delete(registration);
                }
            }
        }

        [Fact]
        public void LicenceActivationWithAKeyOfTheWrongLengthIsRefusedBeforeTheNodeIsCalled()
        {
            // An 8-character key, with no licensing server or registration file set up, since the
            // refusal is expected before the node is called.
            var (_, errors) = Run("Register-NCacheLicense", ("Key", "SHORTKEY"), ("Environment", "production"), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));

            Assert.Contains("Invalid key specified.", errors);
        }

        [Fact]
        public void EvaluationRegistrationRunsTheActivationProgramOnTheNodeAndReportsItsRefusal()
        {
            string registration = WriteRegistration("NC-ENT-53");
            using (var licensing = new LicenseServerFixture())
            {
                Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", licensing.Url);
                try
                {
                    // Checks both that the failure is reported and that no success text reached
                    // the output.
                    var (output, errors) = Run("Register-NCache", ("Key", "EVALUATION-KEY"), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));

                    Assert.Contains("The licence record cannot be read by this build.", errors);
                    Assert.DoesNotContain("successfully registered", output);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", null);
                    File.Delete(registration);
                }
            }
        }

        [Fact]
        public void ClientCacheIsAddedToTheCachesConfigurationAndUpdated()
        {
            // An owner cache that is only configured and never started.
            CacheConfigManager.SaveConfiguration(new CacheServerConfig { Name = "clientCacheOwner" }, true);
            try
            {
                // Size is passed as a long; the expected create output names the client cache as
                // the owner name lowercased with _clientcache appended, here
                // clientcacheowner_clientcache.
                var (created, createErrors) = Run("New-ClientCache", ("CacheName", "clientCacheOwner"), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort), ("Size", 256L));
                // The cache keeps the name it is configured and reached under.
                Assert.Equal("clientCacheOwner", CacheConfigManager.GetConfiguredCache("clientCacheOwner").Name);
                // The update disables the client cache and turns eviction on without giving a
                // size, so the 256 from creation is expected to stay, shown as 256mb.
                var (updated, updateErrors) = Run("Update-ClientCache", ("CacheName", "clientCacheOwner"), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort), ("Enable", "false"), ("Eviction", "true"));
                // Read back from the saved configuration, so the assertions check what was
                // persisted and not only what was reported.
                var section = CacheConfigManager.GetConfiguredCache("clientCacheOwner").CacheSettings.ClientCache;

                Assert.Equal("", createErrors + updateErrors);
                Assert.Contains("Client cache 'clientcacheowner_clientcache' (OutProc) configured", created);
                // Eviction true is expected to show up as the lru policy.
                Assert.Contains("disabled, size '256mb', eviction 'lru'", updated);
                Assert.False(section.Enabled);
                Assert.Equal("256mb", section.Size);
                Assert.Equal("lru", section.EvictionPolicy);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("clientCacheOwner");
            }
        }

        [Fact]
        public void ClientCacheIsNotUpdatedOnACacheThatHasNone()
        {
            // The fixture cache has no client cache section, so the update is expected to be
            // refused.
            var (_, errors) = Run("Update-ClientCache", ("CacheName", ManagementServiceFixture.CacheName), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort), ("Size", 10L));

            Assert.Contains("No client cache is configured for cache", errors);
        }

        /// <summary>Registers a local cache that keeps its data in a LiteDB store under the fixture's install.</summary>
        private void RegisterPersistedCache(string cacheName)
        {
            // A lib folder in the install is created once as a symbolic link to the test binaries'
            // directory; later calls find it and skip this.
            string lib = Path.Combine(_fixture.Dir, "lib");
            if (!Directory.Exists(lib)) Directory.CreateSymbolicLink(lib, AppContext.BaseDirectory);
            // Builds a LiteDB persistence provider named after the cache with a Store suffix,
            // under the install's persistence folder, and keeps its connection string encrypted
            // and base64-encoded, the form written into the XML below.
            string connectionString = Convert.ToBase64String(EncryptionUtil.Encrypt(PersistenceProvidersHandler.CreatePersistenceProvider(true, cacheName + "Store", PersistenceProviderType.LiteDB,
                new Hashtable { ["Path"] = Path.Combine(_fixture.Dir, "persistence"), ["CacheName"] = cacheName, ["CacheType"] = "local-cache" }).ConnectionString));
            // Inserts the cache's XML before the closing configuration tag: a local,
            // out-of-process, heap-stored cache of size 64 with data persistence at interval 1000
            // through the provider built above.
            File.WriteAllText(CacheConfigManager.ConfigFile, File.ReadAllText(CacheConfigManager.ConfigFile).Replace("</configuration>",
                "<cache-config cache-name=\"" + cacheName + "\" store=\"distributed-cache-persistence\"><cache-settings inproc=\"False\"><logging enabled=\"False\"/><cleanup interval=\"1\"/>" +
                "<storage type=\"heap\" cache-size=\"64\"/><cache-topology topology=\"local-cache\"/><data-persistence store-name=\"" + cacheName + "Store\">" +
                "<provider-settings provider-type=\"LiteDB\" connection-string=\"" + connectionString + "\"/><operation-setting persistence-interval=\"1000\"/></data-persistence>" +
                "</cache-settings></cache-config></configuration>"));
        }

        [Fact]
        public void PersistenceIsSuspendedAndResumedOnTheRunningCache()
        {
            RegisterPersistedCache("persistedcache");
            // Starts the registered cache on the fixture's own server so the cmdlets find it
            // running.
            _fixture.Server.StartCache(CacheConfigManager.ConfigFile, "persistedcache");
            try
            {
                var (suspended, suspendErrors) = Run("Suspend-NCacheDataPersistence", ("CacheName", "persistedcache"), ("Servers", "127.0.0.1"));
                var (resumed, resumeErrors) = Run("Resume-NCacheDataPersistence", ("CacheName", "persistedcache"), ("Servers", "127.0.0.1"));

                Assert.Equal("", suspendErrors + resumeErrors);
                // Each named server gets a result line in this form.
                Assert.Contains("- 127.0.0.1: Successfully completed.", suspended);
                Assert.Contains("- 127.0.0.1: Successfully completed.", resumed);
            }
            finally
            {
                _fixture.Server.StopCache("persistedcache");
                CacheConfigManager.RemoveConfiguration("persistedcache");
            }
        }

        /// <summary>A node serving its management calls on another port than the install's: -Port reaches it.</summary>
        [Fact]
        public void PersistenceIsSuspendedAndResumedOnANodeAtTheGivenPort()
        {
            RegisterPersistedCache("portpersistedcache");
            SuspendAndResumeOnANodeAtTheGivenPort("portpersistedcache", "Suspend-NCacheDataPersistence", "Resume-NCacheDataPersistence");
        }

        /// <summary>Starts the cache on a node whose management listens on 127.0.0.2 at a port of its own, then suspends and resumes its persistence there with -Port.</summary>
        private void SuspendAndResumeOnANodeAtTheGivenPort(string cacheName, string suspendCmdlet, string resumeCmdlet)
        {
            // A second CacheServer in the same process, apart from the fixture's, which runs the
            // cache and serves management calls on 127.0.0.2.
            CacheServer node = new CacheServer();
            node.StartCache(CacheConfigManager.ConfigFile, cacheName);
            // Port 0 lets the system choose the port, and node.ManagementPort passes it to the
            // cmdlets as -Port.
            node.StartManagement(IPAddress.Parse("127.0.0.2"), 0);
            try
            {
                var (suspended, suspendErrors) = Run(suspendCmdlet, ("CacheName", cacheName), ("Servers", "127.0.0.2"), ("Port", node.ManagementPort));
                var (resumed, resumeErrors) = Run(resumeCmdlet, ("CacheName", cacheName), ("Servers", "127.0.0.2"), ("Port", node.ManagementPort));

                Assert.Equal("", suspendErrors + resumeErrors);
                Assert.Contains("- 127.0.0.2: Successfully completed.", suspended);
                Assert.Contains("- 127.0.0.2: Successfully completed.", resumed);
            }
            finally
            {
                // Management and cache are stopped before the configuration is removed, so no
                // running cache is left without its entry.
                node.StopManagement();
                node.StopCache(cacheName);
                CacheConfigManager.RemoveConfiguration(cacheName);
            }
        }

        [Fact]
        public void PersistenceOfACacheWithoutOneIsNotSuspended()
        {
            // The fixture cache has no data-persistence section.
            var (_, errors) = Run("Suspend-NCacheDataPersistence", ("CacheName", ManagementServiceFixture.CacheName), ("Servers", "127.0.0.1"));

            Assert.Contains("Specified cache is not a persistence cache.", errors);
        }

        [Fact]
        public void PersistenceOfACacheThatRunsNowhereIsNotSuspended()
        {
            // Registered but never started, so no server runs it.
            RegisterPersistedCache("stoppedcache");
            try
            {
                var (_, errors) = Run("Suspend-NCacheDataPersistence", ("CacheName", "stoppedcache"), ("Servers", "127.0.0.1"));

                Assert.Contains("'stoppedcache' is not running on any server.", errors);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("stoppedcache");
            }
        }
    }
}
