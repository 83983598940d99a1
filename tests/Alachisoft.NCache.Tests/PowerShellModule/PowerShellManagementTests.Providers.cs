/*
 * Tests the cmdlets that add providers, a cache loader and its datasets, and custom dependencies
 * to a stopped cache's saved configuration, and that remove compact types. `On` builds the common
 * cache, server and management-port parameters, and the test assembly serves as the provider
 * assembly. Each test saves a cache, runs one or more cmdlets, and reads back `CacheSettings` or
 * the error text. `finally` blocks remove the cache afterwards. Refusals are checked by the error
 * returned and by the configuration being left unchanged.
 */
using System.IO;
using System.Linq;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>A user's custom dependency provider, as the provider cmdlets find it by its interface's name.</summary>
    public interface ICustomDependencyProvider
    {
    }

    /// <summary>
    /// An empty class whose only role is to implement the interface above, so
    /// `Add-CustomDependency` accepts it as a provider.
    /// </summary>
    public class StockDependency : ICustomDependencyProvider
    {
    }

    /// <summary>The cmdlets that register a user's providers, loader and datasets, and remove compact types, on a stopped cache.</summary>
    public partial class PowerShellManagementTests
    {
        /// <summary>
        /// The location of this test assembly on disk, used as `AssemblyPath` for every provider
        /// cmdlet.
        /// </summary>
        private static string TestAssembly => typeof(PowerShellManagementTests).Assembly.Location;

        /// <summary>
        /// Prepends cache name, server and management port to the caller's pairs. For example,
        /// `On("x", ("Class", "C"))` returns four pairs, with Class last.
        /// </summary>
        private static (string Name, object Value)[] On(string cache, params (string Name, object Value)[] parameters)
        {
            return new[] { ("CacheName", (object)cache), ("Server", (object)"127.0.0.1"), ("Port", (object)ServiceConfiguration.ManagementPort) }.Concat(parameters).ToArray();
        }

        [Fact]
        public void ReadThruProviderIsRegisteredAndDeployedOnAStoppedCache()
        {
            CacheConfigManager.SaveConfiguration(new CacheServerConfig { Name = "sourcecache" }, true);
            try
            {
                // A null value passes `ReadThru` as a switch. The parameter string splits on "$"
                // between pairs and on "=" within each pair, which gives table=products and
                // timeout=5.
                var (output, errors) = Run("Add-BackingSource", On("sourcecache", ("AssemblyPath", TestAssembly), ("Class", "Alachisoft.NCache.Tests.ReadThru.CatalogSource"),
                    ("ProviderName", "catalog"), ("ReadThru", null), ("Parameters", "table=products$timeout=5")));
                var source = CacheConfigManager.GetConfiguredCache("sourcecache").CacheSettings.BackingSource;

                Assert.Equal("", errors);
                Assert.Contains("Backing Source configured successfully.", output);
                Assert.True(source.Readthru.Enabled);
                Assert.False(source.Writethru.Enabled);
                var provider = Assert.Single(source.Readthru.Providers);
                // The only read-thru provider added is marked as the default.
                Assert.True(provider.IsDefaultProvider);
                Assert.Equal("products", provider.Parameters.Single(p => p.Name == "table").ParamValue);
                // Without `NoDeploy`, the assembly is copied into the deploy folder named after
                // the cache.
                Assert.True(File.Exists(Path.Combine(_fixture.Dir, "deploy", "sourcecache", Path.GetFileName(TestAssembly))));
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("sourcecache");
            }
        }

        [Fact]
        public void ProviderWhoseClassDoesNotImplementItsInterfaceIsNotRegistered()
        {
            CacheConfigManager.SaveConfiguration(new CacheServerConfig { Name = "sourcecache2" }, true);
            try
            {
                // `DatasetLoader` does not implement the write-thru interface. The cmdlet must
                // refuse it and leave `BackingSource` null.
                var (_, errors) = Run("Add-BackingSource", On("sourcecache2", ("AssemblyPath", TestAssembly), ("Class", "Alachisoft.NCache.Tests.Loader.DatasetLoader"),
                    ("ProviderName", "catalog"), ("WriteThru", null), ("NoDeploy", null)));

                Assert.Contains("does not implement Alachisoft.NCache.Runtime.DatasourceProviders.IWriteThruProvider", errors);
                Assert.Null(CacheConfigManager.GetConfiguredCache("sourcecache2").CacheSettings.BackingSource);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("sourcecache2");
            }
        }

        [Fact]
        public void CustomDependencyProviderIsAddedThenRemoved()
        {
            CacheConfigManager.SaveConfiguration(new CacheServerConfig { Name = "depcache2" }, true);
            try
            {
                var (_, errors) = Run("Add-CustomDependency", On("depcache2", ("AssemblyPath", TestAssembly), ("Class", typeof(StockDependency).FullName), ("ProviderName", "stock"), ("NoDeploy", null)));
                // The settings are captured before removal, because the same cache is read again
                // after `Remove-CustomDependency`.
                var added = CacheConfigManager.GetConfiguredCache("depcache2").CacheSettings.CustomDependency;
                Run("Remove-CustomDependency", On("depcache2", ("ProviderName", "stock")));

                Assert.Equal("", errors);
                Assert.True(added.Enabled);
                Assert.Equal(typeof(StockDependency).FullName, Assert.Single(added.Providers).ClassName);
                // Removing the only provider leaves the custom-dependency section disabled.
                Assert.False(CacheConfigManager.GetConfiguredCache("depcache2").CacheSettings.CustomDependency.Enabled);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("depcache2");
            }
        }

        [Fact]
        public void CustomDependencyWhoseDependentAssemblyIsMissingIsNotReportedAsConfigured()
        {
            CacheConfigManager.SaveConfiguration(new CacheServerConfig { Name = "depcache3" }, true);
            try
            {
                // This run omits `NoDeploy`, so it tries to deploy a dependent assembly that is
                // not on disk. The deploy error must replace the success message.
                var (output, errors) = Run("Add-CustomDependency", On("depcache3", ("AssemblyPath", TestAssembly), ("Class", typeof(StockDependency).FullName), ("ProviderName", "stock"),
                    ("DependentAssemblyPath", Path.Combine(_fixture.Dir, "missing-dependency.dll"))));

                Assert.Contains("Could not deploy assembly", errors);
                Assert.DoesNotContain("Custom Dependency configured successfully.", output);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("depcache3");
            }
        }

        [Fact]
        public void BackingSourceWhoseDependentAssemblyIsMissingIsNotReportedAsConfigured()
        {
            CacheConfigManager.SaveConfiguration(new CacheServerConfig { Name = "sourcecache3" }, true);
            try
            {
                // The same missing dependent assembly must block the backing-source success
                // message as well.
                var (output, errors) = Run("Add-BackingSource", On("sourcecache3", ("AssemblyPath", TestAssembly), ("Class", "Alachisoft.NCache.Tests.ReadThru.CatalogSource"),
                    ("ProviderName", "catalog"), ("ReadThru", null), ("DependentAssemblyPath", Path.Combine(_fixture.Dir, "missing-dependency.dll"))));

                Assert.Contains("Could not deploy assembly", errors);
                Assert.DoesNotContain("Backing Source configured successfully.", output);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("sourcecache3");
            }
        }

        [Fact]
        public void CompactTypesAreRemovedOneByOneAndTheSectionWithTheLast()
        {
            CacheConfigManager.SaveConfiguration(new CacheServerConfig
            {
                Name = "compactcache",
                CacheSettings = new CacheServerConfigSetting
                {
                    CompactSerialization = new Config.Dom.CompactSerialization
                    {
                        CompactClasses = new[]
                        {
                            new Config.Dom.CompactClass { ID = "3001", Name = "Shop.Product", Type = "net" },
                            new Config.Dom.CompactClass { ID = "3002", Name = "Shop.Order", Type = "net" }
                        }
                    }
                }
            }, true);
            try
            {
                // Removes one of the two classes. The remaining list is read before the second
                // removal.
                var (output, errors) = Run("Remove-CompactType", On("compactcache", ("Class", "Shop.Product")));
                var left = CacheConfigManager.GetConfiguredCache("compactcache").CacheSettings.CompactSerialization.CompactClasses;
                Run("Remove-CompactType", On("compactcache", ("Class", "Shop.Order")));

                Assert.Equal("", errors);
                Assert.Contains("Successfully removed compact type.", output);
                // After the first removal, only id 3002 is left.
                Assert.Equal("3002", Assert.Single(left).ID);
                // Removing the last class drops the whole compact-serialization section to null.
                Assert.Null(CacheConfigManager.GetConfiguredCache("compactcache").CacheSettings.CompactSerialization);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("compactcache");
            }
        }

        [Fact]
        public void StartupLoaderWithARefusedRefreshIntervalPrintsOnlyTheError()
        {
            // A refresh interval of 0 falls outside the accepted range of 1 to 3600. Only the
            // range error may appear, and no success text.
            var (output, errors) = Run("Add-StartupLoader", On("loadcache0", ("AssemblyPath", TestAssembly), ("Class", "Alachisoft.NCache.Tests.Loader.DatasetLoader"), ("RefreshInterval", 0), ("NoDeploy", null)));

            Assert.Contains("Refresh Interval must be in the range of [1-3600]", errors);
            Assert.DoesNotContain("successfully", output);
        }

        [Fact]
        public void StartupLoaderIsConfiguredAndItsDatasetsAddedThenRemoved()
        {
            CacheConfigManager.SaveConfiguration(new CacheServerConfig { Name = "loadcache" }, true);
            try
            {
                // Adding a dataset before any loader exists is refused. It does not count among
                // the datasets checked later.
                var (_, noLoader) = Run("Add-LoaderDataset", On("loadcache", ("Dataset", "products")));
                var (_, loaderErrors) = Run("Add-StartupLoader", On("loadcache", ("AssemblyPath", TestAssembly), ("Class", "Alachisoft.NCache.Tests.Loader.DatasetLoader"), ("RefreshInterval", 30), ("NoDeploy", null)));
                // The interval schedule "0:0:0:5" is accepted, and the run produces no error text.
                var (_, added) = Run("Add-LoaderDataset", On("loadcache", ("Dataset", "products"), ("ScheduleExpression", "0:0:0:5"), ("ScheduleOption", "DailyInterval")));
                Run("Add-LoaderDataset", On("loadcache", ("Dataset", "orders")));
                // "0:0:24:0" is refused for `DailyTime`, so "prices" is never added.
                var (_, badSchedule) = Run("Add-LoaderDataset", On("loadcache", ("Dataset", "prices"), ("ScheduleExpression", "0:0:24:0"), ("ScheduleOption", "DailyTime")));
                var loader = CacheConfigManager.GetConfiguredCache("loadcache").CacheSettings.CacheLoader;
                // Dataset names match regardless of case: "PRODUCTS" removes "products".
                var (_, removed) = Run("Remove-LoaderDataset", On("loadcache", ("Dataset", "PRODUCTS")));

                Assert.Contains("No Cache Loader/Refresher provider has been deployed", noLoader);
                Assert.Equal("", loaderErrors);
                Assert.Equal("", added);
                Assert.Contains("Schedule Expression: 0:0:24:0 is invalid for dataset: prices", badSchedule);
                Assert.Equal(30, loader.RefresherInterval);
                Assert.Equal("Alachisoft.NCache.Tests.Loader.DatasetLoader", loader.Provider.ClassName);
                // Only the two accepted datasets are kept, in the order they were added.
                Assert.Equal(new[] { "products", "orders" }, loader.Datasets.Select(d => d.Name));
                // The first dataset job carries the schedule given to "products".
                Assert.Equal("0:0:0:5", loader.GetDatasetJobs()[0].ScheduleExpression);
                Assert.Equal("", removed);
                // After the removal, only "orders" remains.
                Assert.Equal(new[] { "orders" }, CacheConfigManager.GetConfiguredCache("loadcache").CacheSettings.CacheLoader.Datasets.Select(d => d.Name));
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("loadcache");
            }
        }

        [Fact]
        public void CompactTypeOfAnUnknownClassIsNotReportedAsRemoved()
        {
            CacheConfigManager.SaveConfiguration(new CacheServerConfig
            {
                Name = "compactcache2",
                CacheSettings = new CacheServerConfigSetting
                {
                    CompactSerialization = new Config.Dom.CompactSerialization { CompactClasses = new[] { new Config.Dom.CompactClass { ID = "3001", Name = "Shop.Product", Type = "net" } } }
                }
            }, true);
            try
            {
                // Shop.Order is not configured in this cache. The cmdlet reports that nothing
                // matched, and the single Shop.Product entry must be left in place.
                var (output, _) = Run("Remove-CompactType", On("compactcache2", ("Class", "Shop.Order")));

                Assert.Contains("No related compact types have been found", output);
                Assert.DoesNotContain("Successfully removed compact type.", output);
                Assert.Equal("3001", Assert.Single(CacheConfigManager.GetConfiguredCache("compactcache2").CacheSettings.CompactSerialization.CompactClasses).ID);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("compactcache2");
            }
        }
    }
}
