using System;
using System.IO;
using System.Net;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tests.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>Export-Configuration, Import-Configuration and Remove-CustomDependency against the fixture's node.</summary>
    public partial class PowerShellManagementTests
    {
        /// <summary>
        /// Name is passed only when given; service and bridge exports are run without it.
        /// </summary>
        private (string Output, string Errors) RunConfiguration(string command, string path, string type, string name = null)
        {
            return name == null
                ? Run(command, ("Path", path), ("Type", type), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort))
                : Run(command, ("Path", path), ("Type", type), ("Name", name), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));
        }

        private string ExportFolder(string type, string name = null)
        {
            string path = Path.Combine(_fixture.Dir, "export-" + Guid.NewGuid().ToString("N"));
            var (_, errors) = RunConfiguration("Export-Configuration", path, type, name);
            Assert.Equal("", errors);
            return Path.Combine(path, "ncexport-127.0.0.1" + (name == null ? "" : "-" + name));
        }

        [Fact]
        public void CacheConfigurationIsExportedWithTheCachesDeployedAssemblies()
        {
            // Deploys a three-byte assembly, so the export must copy it unchanged into its deploy
            // folder.
            _fixture.Server.CopyAssemblies(ManagementServiceFixture.CacheName, "Loader.dll", new byte[] { 1, 2, 3 });

            string folder = ExportFolder("Cache", ManagementServiceFixture.CacheName);

            Assert.Contains("cache-name=\"" + ManagementServiceFixture.CacheName + "\"", File.ReadAllText(Path.Combine(folder, "config.ncconf")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, "deploy", "Loader.dll")));
            Assert.True(File.Exists(Path.Combine(folder, "export-info.ncconf")));
        }

        [Fact]
        public void ExportOfACacheTheNodeDoesNotHaveStops()
        {
            string path = Path.Combine(_fixture.Dir, "export-missing");

            // Exporting an unregistered cache must fail with the registration message and write no
            // config.ncconf.
            var (_, errors) = RunConfiguration("Export-Configuration", path, "Cache", "nosuchcache");

            Assert.Contains("Specified cache 'nosuchcache' is not registered on the server.", errors);
            Assert.False(File.Exists(Path.Combine(path, "ncexport-127.0.0.1-nosuchcache", "config.ncconf")));
        }

        [Fact]
        public void ExportedCacheIsImportedUnderAnotherNameButNotOverAnExistingOne()
        {
            string folder = ExportFolder("Cache", ManagementServiceFixture.CacheName);
            try
            {
                // The first import reuses the existing cache name and must be refused. The
                // exported file is then renamed to importedcache, and the second import must
                // succeed.
                var (_, sameName) = RunConfiguration("Import-Configuration", folder, "Cache");
                File.WriteAllText(Path.Combine(folder, "config.ncconf"), File.ReadAllText(Path.Combine(folder, "config.ncconf"))
                    .Replace("cache-name=\"" + ManagementServiceFixture.CacheName + "\"", "cache-name=\"importedcache\""));
                var (output, errors) = RunConfiguration("Import-Configuration", folder, "Cache");

                Assert.Contains("Cache '" + ManagementServiceFixture.CacheName + "' already exists on server '127.0.0.1", sameName);
                Assert.Equal("", errors);
                Assert.Contains("Cache 'importedcache' successfully created on server 127.0.0.1", output);
                // Equal storage sizes show that the imported cache kept the exported settings.
                Assert.Equal(CacheConfigManager.GetConfiguredCache(ManagementServiceFixture.CacheName).CacheSettings.Storage.Size,
                    CacheConfigManager.GetConfiguredCache("importedcache").CacheSettings.Storage.Size);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("importedcache");
            }
        }

        [Fact]
        public void ServiceSettingsTravelWithoutTheNodesOwnAddresses()
        {
            string folder = ExportFolder("NCacheService");
            string exported = File.ReadAllText(Path.Combine(folder, "Alachisoft.NCache.Daemon.dll.config"));
            // Replaces the exported settings with a GC threshold and a foreign BindToClusterIP
            // before importing.
            File.WriteAllText(Path.Combine(folder, "Alachisoft.NCache.Daemon.dll.config"),
                "<configuration><appSettings><add key=\"NCacheServer.GCThreshold\" value=\"90\"/><add key=\"NCacheServer.BindToClusterIP\" value=\"10.9.9.9\"/></appSettings></configuration>");

            var (output, errors) = RunConfiguration("Import-Configuration", folder, "Service");
            string settings = File.ReadAllText(ServiceConfigFile);

            // The export must omit the node's own bind address while keeping settings such as the
            // management port.
            Assert.DoesNotContain("BindToClusterIP", exported);
            Assert.Contains("NCacheServer.ManagementPort", exported);
            Assert.Equal("", errors);
            Assert.Contains("NCache Service configuration imported successfully on server 127.0.0.1", output);
            Assert.Contains("key=\"NCacheServer.GCThreshold\" value=\"90\"", settings);
            Assert.Contains("key=\"NCacheServer.BindToClusterIP\" value=\"127.0.0.1\"", settings);
        }

        [Fact]
        public void CustomDependencyProviderIsRemovedFromAStoppedCacheByName()
        {
            // Saves a stopped cache with two providers, passing true; the finally block removes
            // it.
            CacheConfigManager.SaveConfiguration(new Config.NewDom.CacheServerConfig
            {
                Name = "depcache",
                CacheSettings = new Config.NewDom.CacheServerConfigSetting
                {
                    CustomDependency = new Config.Dom.CustomDependencyProvider
                    {
                        Providers = new[]
                        {
                            new Config.Dom.Provider { ProviderName = "stock", AssemblyName = "Deps", ClassName = "Deps.Stock" },
                            new Config.Dom.Provider { ProviderName = "price", AssemblyName = "Deps", ClassName = "Deps.Price" }
                        }
                    }
                }
            }, true);
            try
            {
                // An unknown provider name must produce the error. Removing "stock" must leave
                // only "price", in its original order.
                var (_, unknown) = Run("Remove-CustomDependency", ("CacheName", "depcache"), ("ProviderName", "weather"), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));
                var (_, errors) = Run("Remove-CustomDependency", ("CacheName", "depcache"), ("ProviderName", "stock"), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));
                var providers = CacheConfigManager.GetConfiguredCache("depcache").CacheSettings.CustomDependency.Providers;

                Assert.Contains("No provider configured with name :weather", unknown);
                Assert.Equal("", errors);
                Assert.Equal(new[] { "price" }, System.Linq.Enumerable.Select(providers, p => p.ProviderName));
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("depcache");
            }
        }

        [Fact]
        public void BridgesAreExportedFromTheBridgeServiceAndImportedBack()
        {
            // Writes one bridge whose target cache is "<cache>.west", and ScanConfiguration loads
            // it so the bridge service can export it.
            File.WriteAllText(BridgeConfigurationManager.ConfigFile,
                "<configuration><bridge-config id=\"exportBridge\" config-id=\"b1\" bridge-nodes=\"127.0.0.1\" num-bridge-nodes=\"1\" bridge-active=\"127.0.0.1\" bridge-port=\"9900\">" +
                "<queue optimized=\"False\" size=\"10\"/><perf-counter enabled=\"False\"/>" +
                "<cache cache-id=\"" + ManagementServiceFixture.CacheName + ".west\" status=\"active\"><server name=\"127.0.0.1:1\"/></cache>" +
                "</bridge-config></configuration>");
            BridgeConfigurationManager.ScanConfiguration();
            // Starts a management socket server on loopback, whose bound port is read back from
            // Port.
            SocketServer.SocketServer management = new SocketServer.SocketServer(0, 32768, 32768);
            management.Start(IPAddress.Loopback, LoggerNames.ManagementLogs, "NManagement Bridge Service", CommandManagerType.NCacheManagement, ConnectionManagerType.Management, SocketServerInitializer.None);
            // The tools port is saved and pointed at this server so the cmdlets reach it; the
            // finally block puts it back.
            int toolsPort = BridgeConfigurationManager.NCacheTcpPort;
            BridgeConfigurationManager.NCacheTcpPort = management.Port;
            try
            {
                string folder = ExportFolder("Bridge");
                string exported = File.ReadAllText(Path.Combine(folder, "bridge.ncconf"));
                // The bridge is unregistered before import, so the import itself must recreate it
                // with its target cache.
                new BridgeServer().UnRegisterBridge("exportBridge");
                var (output, errors) = RunConfiguration("Import-Configuration", folder, "Bridge");

                Assert.Contains("id=\"exportBridge\"", exported);
                Assert.Equal("", errors);
                Assert.Contains("Bridge configuration for 'exportBridge' imported successfully on server '127.0.0.1'.", output);
                Assert.Equal(ManagementServiceFixture.CacheName + ".west", BridgeConfigurationManager.GetBridgeConfiguration("exportBridge").TargetCacheConfigList[0].CacheID);
            }
            finally
            {
                BridgeConfigurationManager.NCacheTcpPort = toolsPort;
                management.Stop();
                // Deleting the file and rescanning leaves no bridge loaded for later tests.
                File.Delete(BridgeConfigurationManager.ConfigFile);
                BridgeConfigurationManager.ScanConfiguration();
            }
        }
    }
}
