/*
 * Drives the OpenTelemetry, NoSQL persistence, encryption and client cache reference data type
 * cmdlets through the Run helper, then checks both their reported text and what the node saved.
 * Most tests register a cache by editing CacheConfigManager.ConfigFile in place, either by
 * appending a cache-config before the closing tag or by rewriting attributes of a cache that
 * RegisterPersistedCache put there. They then run the cmdlets and remove the configuration in
 * finally. The export test first seeds the cache's LiteDB store directly, so the exported folder
 * has known content to check.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PersistenceProviders;
using Alachisoft.NCache.Runtime.DataPersistence;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>Telemetry settings, NoSQL persistence and its data, encryption and client cache reference data types through the module's cmdlets.</summary>
    public partial class PowerShellManagementTests
    {
        [Fact]
        public void OpenTelemetrySettingsAreSavedOnTheNode()
        {
            try
            {
                // ClientEnabled is a switch passed with null; only the metrics endpoint gets an
                // explicit protocol.
                var (output, errors) = Run("Set-NCacheOpenTelemetry", ("Enabled", "True"), ("ClientEnabled", null), ("MetricsEndpoint", "127.0.0.1:4317"),
                    ("MetricsProtocol", "Grpc"), ("LogsEndpoint", "localhost:4318"), ("Server", "127.0.0.1"));
                OpenTelemetryConfig config = OpenTelemetryConfigManager.Configuration;

                Assert.Equal("", errors);
                Assert.Contains("OpenTelemetry configuration updated successfully on server '127.0.0.1'.", output);
                Assert.True(config.Enabled && config.ClientEnabled);
                Assert.Equal(("127.0.0.1:4317", "Grpc"), (config.Metrics.Endpoint, config.Metrics.Protocol));
                Assert.Equal(("127.0.0.1:4318", "HttpProtobuf"), (config.Logs.Endpoint, config.Logs.Protocol));
            }
            finally
            {
                // Removes the settings file the cmdlet wrote, because
                // OpenTelemetryIsNotEnabledWithoutAnEndpointOrWithABadOne asserts that no such
                // file exists.
                File.Delete(Path.Combine(_fixture.Dir, "config", "otel.ncconf"));
            }
        }

        [Fact]
        public void OpenTelemetryIsNotEnabledWithoutAnEndpointOrWithABadOne()
        {
            var (_, noEndpoint) = Run("Set-NCacheOpenTelemetry", ("Enabled", "True"), ("Server", "127.0.0.1"));
            // An endpoint with no port, such as "collector", is rejected.
            var (_, badEndpoint) = Run("Set-NCacheOpenTelemetry", ("Enabled", "True"), ("LogsEndpoint", "collector"), ("Server", "127.0.0.1"));

            Assert.Contains("At least one endpoint (Metrics or Logs) must be specified", noEndpoint);
            Assert.Contains("Logs EndPoint is not valid", badEndpoint);
            // Neither refused run may write the settings file.
            Assert.False(File.Exists(Path.Combine(_fixture.Dir, "config", "otel.ncconf")));
        }

        [Fact]
        public void NoSqlPersistenceIsSuspendedAndResumedOnTheRunningCache()
        {
            RegisterPersistedCache("nosqlcache");
            // Changes only this cache's store attribute to nosql-database; if the text doesn't
            // match exactly, Replace leaves the file as it was and the cmdlets would refuse the
            // cache.
            File.WriteAllText(CacheConfigManager.ConfigFile, File.ReadAllText(CacheConfigManager.ConfigFile)
                .Replace("cache-name=\"nosqlcache\" store=\"distributed-cache-persistence\"", "cache-name=\"nosqlcache\" store=\"nosql-database\""));
            // Started so the cmdlets run against a live cache; finally stops it before its
            // configuration is removed.
            _fixture.Server.StartCache(CacheConfigManager.ConfigFile, "nosqlcache");
            try
            {
                var (suspended, suspendErrors) = Run("Suspend-NCacheNoSQLDataPersistence", ("CacheName", "nosqlcache"), ("Servers", "127.0.0.1"));
                var (resumed, resumeErrors) = Run("Resume-NCacheNoSQLDataPersistence", ("CacheName", "nosqlcache"), ("Servers", "127.0.0.1"));

                Assert.Equal("", suspendErrors + resumeErrors);
                // Each listed server gets its own result line in the output.
                Assert.Contains("- 127.0.0.1: Successfully completed.", suspended);
                Assert.Contains("- 127.0.0.1: Successfully completed.", resumed);
            }
            finally
            {
                _fixture.Server.StopCache("nosqlcache");
                CacheConfigManager.RemoveConfiguration("nosqlcache");
            }
        }

        /// <summary>A node serving its management calls on another port than the install's, and no service on this machine at that port: -Port reaches the listed node.</summary>
        [Fact]
        public void NoSqlPersistenceIsSuspendedAndResumedOnANodeAtTheGivenPort()
        {
            RegisterPersistedCache("nosqlportcache");
            File.WriteAllText(CacheConfigManager.ConfigFile, File.ReadAllText(CacheConfigManager.ConfigFile)
                .Replace("cache-name=\"nosqlportcache\" store=\"distributed-cache-persistence\"", "cache-name=\"nosqlportcache\" store=\"nosql-database\""));
            SuspendAndResumeOnANodeAtTheGivenPort("nosqlportcache", "Suspend-NCacheNoSQLDataPersistence", "Resume-NCacheNoSQLDataPersistence");
        }

        [Fact]
        public void NoSqlPersistenceCmdletsRefuseOtherCaches()
        {
            // This cache keeps the distributed-cache-persistence store, so the NoSQL cmdlets must
            // refuse it.
            RegisterPersistedCache("notnosqlcache");
            try
            {
                var (_, errors) = Run("Suspend-NCacheNoSQLDataPersistence", ("CacheName", "notnosqlcache"), ("Servers", "127.0.0.1"));

                Assert.Contains("is not a 'NoSQL Database' cache", errors);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("notnosqlcache");
            }
        }

        /// <summary>A persisted cache registered as a partitioned NoSQL database, not started.</summary>
        private void RegisterNoSqlDatabase(string cacheName)
        {
            // The first Replace switches the store to nosql-database. The second changes
            // local-cache to partitioned only where it is directly followed by this cache's
            // data-persistence element, so other caches' topology is left alone.
            RegisterPersistedCache(cacheName);
            File.WriteAllText(CacheConfigManager.ConfigFile, File.ReadAllText(CacheConfigManager.ConfigFile)
                .Replace("cache-name=\"" + cacheName + "\" store=\"distributed-cache-persistence\"", "cache-name=\"" + cacheName + "\" store=\"nosql-database\"")
                .Replace("<cache-topology topology=\"local-cache\"/><data-persistence store-name=\"" + cacheName + "Store\"", "<cache-topology topology=\"partitioned\"/><data-persistence store-name=\"" + cacheName + "Store\""));
        }

        [Fact]
        public void NoSqlDataIsExportedToAFolderAndImportedFromIt()
        {
            RegisterNoSqlDatabase("nosqlexim");
            // Dataset id 1 of type MetaInfo, built with the persistence utility's own id helper.
            DatasetIdentifier metaInfo = PersistenceUtil.CreateUniqueDatasetId(1, PersistedDataType.MetaInfo);
            // Opens a LiteDB store in the fixture's persistence folder, named after the cache plus
            // "Store", which matches the store-name the registration pattern carries.
            using (var store = PersistenceProviderFactory.CreatePersistenceProvider("nosqleximStore", Path.Combine(_fixture.Dir, "persistence") + ";;", PersistenceProviderType.LiteDB,
                0, PersistenceProviderTestConnection.False, string.Empty, null, OpenDatabaseMode.OpenDatabase))
            {
                // Writes one Version-Info entry, so the export holds a key that can be found in
                // its output.
                store.StoreData(metaInfo, new Dictionary<string, StorageEntryInfo> { ["Version-Info"] = new StorageEntryInfo { Data = "{\"Version\":3}" } });
                // Releases the dataset before the using block disposes the provider.
                store.DisposeDataset(metaInfo);
            }
            string exportRoot = Directory.CreateDirectory(Path.Combine(_fixture.Dir, "export")).FullName;
            try
            {
                var (exported, exportErrors) = Run("Export-NCacheNoSQLData", ("CacheName", "nosqlexim"), ("Servers", "127.0.0.1"), ("UNCPath", exportRoot));
                // Export writes into a new folder under the given root. Single fails unless
                // exactly one folder was made, and import is pointed at that folder, not at the
                // root.
                string folder = Directory.GetDirectories(exportRoot).Single();
                var (imported, importErrors) = Run("Import-NCacheNoSQLData", ("CacheName", "nosqlexim"), ("Servers", "127.0.0.1"), ("UNCPath", folder));

                Assert.Equal("", exportErrors + importErrors);
                Assert.Contains("Export operation of 'nosqlexim' on server '127.0.0.1' completed", exported);
                Assert.Contains("Import operation of 'nosqlexim' on server '127.0.0.1' completed", imported);
                // The MetaInfo dataset is exported as MetaInfo.json and holds the entry written
                // above.
                Assert.Contains("Version-Info", File.ReadAllText(Path.Combine(folder, "MetaInfo.json")));
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("nosqlexim");
            }
        }

        [Fact]
        public void NoSqlDataIsNotExportedToAFolderThatIsNotThere()
        {
            RegisterNoSqlDatabase("nosqlnofolder");
            try
            {
                // The folder named here is never created, so the export fails for that server.
                var (_, errors) = Run("Export-NCacheNoSQLData", ("CacheName", "nosqlnofolder"), ("Servers", "127.0.0.1"), ("UNCPath", Path.Combine(_fixture.Dir, "missing")));

                Assert.Contains("Could not complete operation on 127.0.0.1", errors);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("nosqlnofolder");
            }
        }

        [Fact]
        public void EncryptionIsRemovedFromAStoppedCache()
        {
            // Appends a stopped cache whose settings carry an encryption element.
            File.WriteAllText(CacheConfigManager.ConfigFile, File.ReadAllText(CacheConfigManager.ConfigFile).Replace("</configuration>",
                "<cache-config cache-name=\"encryptedcache\"><cache-settings inproc=\"False\"><storage type=\"heap\" cache-size=\"64\"/>" +
                "<cache-topology topology=\"local-cache\"/><encryption enabled=\"True\" key=\"k\" provider=\"AES\"/></cache-settings></cache-config></configuration>"));
            try
            {
                // Read before the cmdlet runs to show the encryption element was parsed, so the
                // later null comes from the cmdlet.
                string provider = CacheConfigManager.GetConfiguredCache("encryptedcache").CacheSettings.Encryption.Provider;
                var (output, errors) = Run("Disable-NCEncryption", ("CacheName", "encryptedcache"), ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));

                Assert.Equal("AES", provider);
                Assert.Equal("", errors);
                Assert.Contains("Encryption has been successfully disabled for the cache server 127.0.0.1.", output);
                // Disabling removes the Encryption settings outright instead of leaving them with
                // enabled set to false.
                Assert.Null(CacheConfigManager.GetConfiguredCache("encryptedcache").CacheSettings.Encryption);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("encryptedcache");
            }
        }

        /// <summary>A run without -Server goes to this machine's node, whatever server an earlier run named.</summary>
        [Fact]
        public void EncryptionIsRemovedOnThisMachinesNodeWhenNoServerIsGivenAfterARunThatGaveOne()
        {
            File.WriteAllText(CacheConfigManager.ConfigFile, File.ReadAllText(CacheConfigManager.ConfigFile).Replace("</configuration>",
                "<cache-config cache-name=\"unnamedservercache\"><cache-settings inproc=\"False\"><storage type=\"heap\" cache-size=\"64\"/>" +
                "<cache-topology topology=\"local-cache\"/></cache-settings></cache-config></configuration>"));
            try
            {
                // The first run names localhost explicitly, and the message echoes that name.
                var (named, namedErrors) = Run("Disable-NCEncryption", ("CacheName", "unnamedservercache"), ("Server", "localhost"), ("Port", ServiceConfiguration.ManagementPort));
                var (local, localErrors) = Run("Disable-NCEncryption", ("CacheName", "unnamedservercache"), ("Port", ServiceConfiguration.ManagementPort));

                Assert.Equal("", namedErrors + localErrors);
                Assert.Contains("for the cache server localhost.", named);
                Assert.Contains("for the cache server 127.0.0.1.", local);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("unnamedservercache");
            }
        }

        /// <summary>A stopped cache with a full-data client cache, and a JSON types file declaring Product and Order.</summary>
        private string RegisterFullDataClientCache(string cacheName)
        {
            // Saved through the configuration manager rather than by editing the file, with an
            // enabled client cache of type full-data.
            CacheConfigManager.SaveConfiguration(new CacheServerConfig
            {
                Name = cacheName,
                CacheSettings = new CacheServerConfigSetting { ClientCache = new Alachisoft.NCache.Config.Dom.ClientCacheConfig { Name = cacheName + "_clientcache", Enabled = true, Type = "full-data" } }
            }, true);
            string types = Path.Combine(_fixture.Dir, "types.json");
            // Each object's $Index_Class$ names a type the cmdlets can look up: Product and Order
            // are declared, but Customer is not.
            File.WriteAllText(types, "{\"objects\":[{\"$Index_Class$\":\"Product\",\"Name\":\"x\"},{\"$Index_Class$\":\"Order\",\"Id\":1}]}");
            return types;
        }

        private static string[] RefDataTypes(string cacheName)
        {
            // The null-conditionals return null when the client cache has no reference datasets,
            // which the not-added test asserts; names are sorted, so the saving order doesn't
            // matter.
            return CacheConfigManager.GetConfiguredCache(cacheName).CacheSettings.ClientCache.RefDatasets?.RefDataset?.Select(d => d.TypeName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ReferenceDataTypesAreAddedToAndRemovedFromTheClientCache()
        {
            string types = RegisterFullDataClientCache("refdatacache");
            try
            {
                // DataTypes lists both types separated by $, and AssemblyPath points at the JSON
                // types file rather than at an assembly.
                var (added, addErrors) = Run("Add-ClientCacheRefDataType", ("CacheName", "refdatacache"), ("DataTypes", "Product$Order"), ("AssemblyPath", types),
                    ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));
                // Read between the add and the remove; sorted, so it is expected as Order then
                // Product.
                string[] afterAdd = RefDataTypes("refdatacache");
                // Removing one type must keep the other.
                var (removed, removeErrors) = Run("Remove-ClientCacheRefDataType", ("CacheName", "refdatacache"), ("DataTypes", "Order"),
                    ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));

                Assert.Equal("", addErrors + removeErrors);
                Assert.Contains("Reference Data Types successfully added.", added);
                Assert.Contains("Reference Data Types successfully removed.", removed);
                Assert.Equal(new[] { "Order", "Product" }, afterAdd);
                Assert.Equal(new[] { "Product" }, RefDataTypes("refdatacache"));
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("refdatacache");
            }
        }

        [Fact]
        public void ReferenceDataTypeTheFileDoesNotDeclareIsNotAdded()
        {
            string types = RegisterFullDataClientCache("refdatamissing");
            try
            {
                var (_, errors) = Run("Add-ClientCacheRefDataType", ("CacheName", "refdatamissing"), ("DataTypes", "Customer"), ("AssemblyPath", types),
                    ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));

                // Customer is not declared in the types file.
                Assert.Contains("'Customer' not found in Json file.", errors);
                // Null rather than an empty array: the refused add saves no reference datasets.
                Assert.Null(RefDataTypes("refdatamissing"));
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("refdatamissing");
            }
        }
    }
}
