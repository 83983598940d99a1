/*
 * Checks that a cache definition with many optional sections survives a round trip through the
 * management service. The test splices Definition into the service's configuration file just
 * before its closing configuration tag. It fetches the definition over the management connection
 * as the new-style configuration, changes only the debug-trace flag and registers it again with
 * overwrite. It then loads the file with the older configuration reader and checks, section by
 * section, that the values written in Definition are still there. The finally block removes the
 * cache from the file, so the shared fixture's file loses the added entry again.
 */
using System;
using System.IO;
using System.Linq;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Xunit;
using Dom = Alachisoft.NCache.Config.Dom;
using NewDom = Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Tests.Management
{
    [Collection("Management service")]
    public class CacheSectionsRegistrationTests
    {
        private const string Cache = "sectionsCache";

        /// <summary>
        /// One cache definition with cluster, loader, persistence, read-through, expiration, bridge
        /// and module sections. Each value asserted below comes from here; for example,
        /// operation-timeout 30 and tcp-port 7900 are read back as the pair (30, 7900).
        /// </summary>
        private const string Definition =
            "<cache-config cache-name=\"" + Cache + "\"><cache-settings inproc=\"False\">" +
            "<logging enabled=\"True\" trace-errors=\"True\" trace-warnings=\"True\" trace-notices=\"False\" trace-debug=\"False\" log-path=\"\"/>" +
            "<cleanup interval=\"15\"/><storage type=\"heap\" cache-size=\"64\"/><cache-topology topology=\"partitioned-replica\"><cluster-settings operation-timeout=\"30\"><channel tcp-port=\"7900\"/></cluster-settings></cache-topology>" +
            "<cache-loader enabled=\"True\" retries=\"2\" retry-interval=\"5\" refresh-on-event=\"False\" refresh-interval=\"3\">" +
            "<provider assembly-name=\"ProductLoader\" class-name=\"ProductLoader.Loader\" full-name=\"ProductLoader.dll\"/>" +
            "<parameter name=\"source\" value=\"/data/products\"/>" +
            "<dataset name=\"products\" load-at-startup=\"True\" schedule-option=\"EveryMinutes\" schedule=\"0:0:0:5\"/></cache-loader>" +
            "<data-persistence store-name=\"demoStore\"><provider-settings provider-type=\"LiteDB\" connection-string=\"c2VjcmV0\"/>" +
            "<operation-setting persistence-interval=\"500\" persistence-retries=\"4\" persistence-interval-longer=\"90\"/></data-persistence>" +
            "<backing-source><read-thru enabled=\"True\"><provider provider-name=\"books\" assembly-name=\"BookSource\" class-name=\"BookSource.ReadThru\" full-name=\"BookSource.dll\" default-provider=\"True\">" +
            "<parameter name=\"connection\" value=\"db\"/></provider></read-thru></backing-source>" +
            "<expiration-policy><absolute-expiration default=\"300\" default-enabled=\"True\"/><sliding-expiration default=\"60\" default-enabled=\"False\"/></expiration-policy>" +
            "<cache-bridge id=\"myBridge\" environment=\"east\" port=\"9816\"><server name=\"127.0.0.1\"/></cache-bridge>" +
            "<modules><module name=\"SimpleModule\" enable=\"True\"><parameter name=\"IndexPath\" value=\"/tmp/index\"/></module></modules>" +
            "</cache-settings><cache-deployment><servers><server-node ip=\"127.0.0.1\" port=\"7902\"/></servers></cache-deployment></cache-config>";

        /// <summary>
        /// As Set-NCacheLogging does it: the cache's definition is fetched over the management port,
        /// changed and registered again; the file then still holds every section the service reads.
        /// </summary>
        [Fact]
        public void ReRegisteringACacheKeepsTheSectionsTheServiceReads()
        {
            string file = CacheConfigManager.ConfigFile;
            string xml = File.ReadAllText(file);
            // Ordinal search finds the exact closing tag. Inserting at its last occurrence puts
            // the new cache inside the root element, beside the fixture's own cache.
            int end = xml.LastIndexOf("</configuration>", StringComparison.Ordinal);
            File.WriteAllText(file, xml.Substring(0, end) + Definition + xml.Substring(end));
            try
            {
                using (ICacheServer server = new NCacheRPCService("").GetCacheServer(new TimeSpan(0, 0, 30), true))
                {
                    NewDom.CacheServerConfig config = server.GetNewConfiguration(Cache);
                    // This is the only change made to the fetched configuration, so any other
                    // value that differs afterwards was altered by the register path itself.
                    config.CacheSettings.Log.TraceDebug = true;
                    Assert.True(server.RegisterCache(Cache, config, "", true, null, null, false));
                }

                // Reads the file with the older DOM rather than through the service, so the
                // assertions check what reached disk. Single also fails if re-registration left
                // two entries with this name.
                Dom.CacheServerConfig read = Dom.CacheServerConfig.LoadFile(file).Single(c => c.Name == Cache);
                Assert.True(read.Log.TraceDebug);
                Assert.Equal((30, 7900), (read.Cluster.OpTimeout, read.Cluster.Channel.TcpPort));
                Assert.Equal(7902, Assert.Single(read.Servers).Port);

                Assert.Equal("demoStore", read.DataPersistence.StoreName);
                Assert.Equal("LiteDB", read.DataPersistence.PersistanceProviderSetting.ProviderType);
                Assert.Equal("c2VjcmV0", read.DataPersistence.PersistanceProviderSetting.ConnectionString);
                // The three operation-setting values are compared as one array in document order:
                // interval 500, retries 4, longer interval 90.
                Assert.Equal(new[] { 500, 4, 90 }, new[] { read.DataPersistence.OperationSetting.PersistenceInterval,
                    read.DataPersistence.OperationSetting.PersistenceRetries, read.DataPersistence.OperationSetting.PersistenceIntervalLonger });

                Dom.Module module = Assert.Single(read.Modules.ExternalModules);
                Assert.Equal("SimpleModule", module.ModuleName);
                Assert.True(module.Enable);
                Assert.Equal("/tmp/index", Assert.Single(module.Parameters).ParamValue);

                Assert.Equal("ProductLoader.Loader", read.CacheLoader.Provider.ClassName);
                // The refresh-interval of 3 in Definition is expected here as RefresherInterval.
                Assert.Equal(3, read.CacheLoader.RefresherInterval);
                Assert.Equal("/data/products", Assert.Single(read.CacheLoader.Parameters).ParamValue);
                // The dataset schedule is compared as the same text that was written, 0:0:0:5.
                Assert.Equal("0:0:0:5", Assert.Single(read.CacheLoader.Datasets).ScheduleExpression);

                Dom.Provider provider = Assert.Single(read.BackingSource.Readthru.Providers);
                Assert.Equal("books", provider.ProviderName);
                Assert.True(provider.IsDefaultProvider);
                Assert.Equal("db", Assert.Single(provider.Parameters).ParamValue);

                Assert.Equal(300, read.ExpirationPolicy.AbsoluteExpiration.Default);
                Assert.True(read.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled);
                // The bridge's servers are mapped to their names, so the single server entry is
                // compared by value as 127.0.0.1.
                Assert.Equal(new[] { "127.0.0.1" }, System.Array.ConvertAll(read.Bridge.Servers, server => server.ServerName));
                Assert.Equal("east", read.Bridge.Environment);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration(Cache);
            }
        }
    }
}
