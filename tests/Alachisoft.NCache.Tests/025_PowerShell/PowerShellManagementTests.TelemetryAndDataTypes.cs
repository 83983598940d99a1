using System.IO;
using System.Linq;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>Telemetry settings, NoSQL persistence and client cache reference data types through the module's cmdlets.</summary>
    public partial class PowerShellManagementTests
    {
        [Fact]
        public void OpenTelemetrySettingsAreSavedOnTheNode()
        {
            try
            {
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
                File.Delete(Path.Combine(_fixture.Dir, "config", "otel.ncconf"));
            }
        }

        [Fact]
        public void OpenTelemetryIsNotEnabledWithoutAnEndpointOrWithABadOne()
        {
            var (_, noEndpoint) = Run("Set-NCacheOpenTelemetry", ("Enabled", "True"), ("Server", "127.0.0.1"));
            var (_, badEndpoint) = Run("Set-NCacheOpenTelemetry", ("Enabled", "True"), ("LogsEndpoint", "collector"), ("Server", "127.0.0.1"));

            Assert.Contains("At least one endpoint (Metrics or Logs) must be specified", noEndpoint);
            Assert.Contains("Logs EndPoint is not valid", badEndpoint);
            Assert.False(File.Exists(Path.Combine(_fixture.Dir, "config", "otel.ncconf")));
        }

        [Fact]
        public void NoSqlPersistenceIsSuspendedAndResumedOnTheRunningCache()
        {
            RegisterPersistedCache("nosqlcache");
            File.WriteAllText(CacheConfigManager.ConfigFile, File.ReadAllText(CacheConfigManager.ConfigFile)
                .Replace("cache-name=\"nosqlcache\" store=\"distributed-cache-persistence\"", "cache-name=\"nosqlcache\" store=\"nosql-database\""));
            _fixture.Server.StartCache(CacheConfigManager.ConfigFile, "nosqlcache");
            try
            {
                var (suspended, suspendErrors) = Run("Suspend-NCacheNoSQLDataPersistence", ("CacheName", "nosqlcache"), ("Servers", "127.0.0.1"));
                var (resumed, resumeErrors) = Run("Resume-NCacheNoSQLDataPersistence", ("CacheName", "nosqlcache"), ("Servers", "127.0.0.1"));

                Assert.Equal("", suspendErrors + resumeErrors);
                Assert.Contains("- 127.0.0.1: Successfully completed.", suspended);
                Assert.Contains("- 127.0.0.1: Successfully completed.", resumed);
            }
            finally
            {
                _fixture.Server.StopCache("nosqlcache");
                CacheConfigManager.RemoveConfiguration("nosqlcache");
            }
        }

        [Fact]
        public void NoSqlPersistenceCmdletsRefuseOtherCaches()
        {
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

        /// <summary>A stopped cache with a full-data client cache, and a JSON types file declaring Product and Order.</summary>
        private string RegisterFullDataClientCache(string cacheName)
        {
            CacheConfigManager.SaveConfiguration(new CacheServerConfig
            {
                Name = cacheName,
                CacheSettings = new CacheServerConfigSetting { ClientCache = new Alachisoft.NCache.Config.Dom.ClientCacheConfig { Name = cacheName + "_clientcache", Enabled = true, Type = "full-data" } }
            }, true);
            string types = Path.Combine(_fixture.Dir, "types.json");
            File.WriteAllText(types, "{\"objects\":[{\"$Index_Class$\":\"Product\",\"Name\":\"x\"},{\"$Index_Class$\":\"Order\",\"Id\":1}]}");
            return types;
        }

        private static string[] RefDataTypes(string cacheName)
        {
            return CacheConfigManager.GetConfiguredCache(cacheName).CacheSettings.ClientCache.RefDatasets?.RefDataset?.Select(d => d.TypeName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ReferenceDataTypesAreAddedToAndRemovedFromTheClientCache()
        {
            string types = RegisterFullDataClientCache("refdatacache");
            try
            {
                var (added, addErrors) = Run("Add-ClientCacheRefDataType", ("CacheName", "refdatacache"), ("DataTypes", "Product$Order"), ("AssemblyPath", types),
                    ("Server", "127.0.0.1"), ("Port", ServiceConfiguration.ManagementPort));
                string[] afterAdd = RefDataTypes("refdatacache");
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

                Assert.Contains("'Customer' not found in Json file.", errors);
                Assert.Null(RefDataTypes("refdatamissing"));
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("refdatamissing");
            }
        }
    }
}
