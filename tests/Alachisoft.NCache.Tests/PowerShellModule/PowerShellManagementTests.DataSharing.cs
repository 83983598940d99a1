/*
 * Tests the portable-type cmdlets against the cache configuration store. Each test saves a stopped
 * cache with `CacheConfigManager` and runs a cmdlet through `Run`, which returns the output and
 * error text. It then reads the saved configuration back to check that data sharing was written or
 * cleared. The `finally` blocks remove each saved cache, so every test starts without the cache it
 * creates. The last test points the cmdlet at a port where no service answers, and checks that
 * failure is not reported as success.
 */
using System.IO;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tests.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    public partial class PowerShellManagementTests
    {
        /// <summary>
        /// Declares one portable type, id 1001 with handle Customer, plus a .NET and a Java class
        /// that share the same ordered `Name` attribute. Both tests below write it to
        /// datasharing.xml, one through the cmdlet and one through the configuration builder.
        /// </summary>
        private const string SharedTypes =
            "<configuration><data-sharing><type id=\"1001\" handle=\"Customer\" portable=\"True\">" +
            "<attribute-list><attribute name=\"Name\" type=\"System.String\" order=\"1\"/></attribute-list>" +
            "<class id=\"1\" name=\"Demo.Customer\" assembly=\"Demo\" type=\"net\"><attribute name=\"Name\" type=\"System.String\" order=\"1\"/></class>" +
            "<class id=\"2\" name=\"demo.Customer\" assembly=\"demo.jar\" type=\"java\"><attribute name=\"Name\" type=\"java.lang.String\" order=\"1\"/></class>" +
            "</type></data-sharing></configuration>";

        [Fact]
        public void PortableTypesAreWrittenIntoTheStoppedCachesConfiguration()
        {
            string file = Path.Combine(_fixture.Dir, "datasharing.xml");
            File.WriteAllText(file, SharedTypes);
            // The cache is saved with no data-sharing section, so every type found afterwards must
            // have come from the cmdlet.
            CacheConfigManager.SaveConfiguration(new CacheServerConfig { Name = "sharingCache" }, true);
            try
            {
                // The cmdlet reads the types from `ConfigPath` and merges them into the
                // configuration of the named cache.
                var (output, errors) = Run("Add-PortableType", ("CacheName", "sharingCache"), ("ConfigPath", file), ("Server", "127.0.0.1"));

                Assert.Equal("", errors);
                Assert.Contains("Data Sharing classes added from configuration.", output);
                Config.Dom.DataSharing sharing = CacheConfigManager.GetConfiguredCache("sharingCache").CacheSettings.DataSharing;
                Assert.Equal("Customer", sharing.Types[0].Name);
                // Both classes of the single type are kept, in the order the file lists them.
                Assert.Equal(new[] { "Demo.Customer", "demo.Customer" }, System.Array.ConvertAll(sharing.Types[0].PortableClasses, c => c.Name));
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("sharingCache");
            }
        }

        [Fact]
        public void PortableTypesAreRemovedFromTheStoppedCachesConfiguration()
        {
            string file = Path.Combine(_fixture.Dir, "datasharing.xml");
            File.WriteAllText(file, SharedTypes);
            // The builder parses the same XML into a `DataSharing` object, so this cache starts
            // out with the type already configured before the removal runs.
            var builder = new Alachisoft.NCache.Common.Configuration.ConfigurationBuilder(file);
            builder.RegisterRootConfigurationObject(typeof(Config.Dom.DataSharing));
            builder.ReadConfiguration();
            CacheServerConfig config = new CacheServerConfig { Name = "unsharingCache" };
            // `ReadConfiguration` leaves the root object as the first entry of `Configuration`.
            config.CacheSettings.DataSharing = (Config.Dom.DataSharing)builder.Configuration[0];
            CacheConfigManager.SaveConfiguration(config, true);
            try
            {
                var (output, errors) = Run("Remove-PortableType", ("CacheName", "unsharingCache"), ("Server", "127.0.0.1"));

                Assert.Equal("", errors);
                Assert.Contains("Data sharing classes removed from configuration.", output);
                // Removal clears the whole section to null, rather than leaving an empty type
                // list.
                Assert.Null(CacheConfigManager.GetConfiguredCache("unsharingCache").CacheSettings.DataSharing);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("unsharingCache");
            }
        }

        [Fact]
        public void PortableTypesAreNotReportedAsRemovedWhenTheNodeCannotBeContacted()
        {
            // The cache name is not registered here, but only the contact error on this free port
            // is expected. The success text must not appear when the call fails.
            var (output, errors) = Run("Remove-PortableType", ("CacheName", "unsharingCache"), ("Server", "127.0.0.1"), ("Port", ManagementServiceFixture.FreePort()));

            Assert.Contains("NCache service could not be contacted on server.", errors);
            Assert.DoesNotContain("Data sharing classes removed from configuration.", output);
        }
    }
}
