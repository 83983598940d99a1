/*
 * Tests cmdlets that change a node's own settings files. One sets the public IP in the service
 * configuration, one writes internal-to-external endpoint mappings to server-endpoints.ncconf, and
 * one merges a client connection string into an existing appsettings.json. Each test runs the
 * cmdlet and then reads the file it changed.
 */
using System.IO;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Tests.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    public partial class PowerShellManagementTests
    {
        [Fact]
        public void PublicIPIsKeptInTheNodesServiceConfiguration()
        {
            // The public IP must end up as the `NCacheServer.PublicIP` key in the service
            // configuration file.
            var (output, errors) = Run("Set-CacheServerPublicIP", ("PublicIP", "20.30.40.50"), ("Server", "127.0.0.1"));

            Assert.Equal("", errors);
            Assert.Contains("Public IP 20.30.40.50 has been successfully set", output);
            Assert.Contains("key=\"NCacheServer.PublicIP\" value=\"20.30.40.50\"", File.ReadAllText(ServiceConfigFile));
        }

        [Fact]
        public void EndPointMappingIsWrittenToTheNodesServerEndPoints()
        {
            // Ports are paired by position across the two lists. The first internal port maps to
            // the first external port, and the second internal port to the second.
            var (output, errors) = Run("Set-NCacheEndPointMapping", ("InternalEndPoints", "127.0.0.1:9800,8250"), ("ExternalEndPoints", "20.30.40.50:19800,18250"), ("Servers", new[] { "127.0.0.1" }));

            Assert.Equal("", errors);
            Assert.Contains("successfully updated", output);
            string mapping = File.ReadAllText(Path.Combine(_fixture.Dir, "config", "server-endpoints.ncconf"));
            // Checks the second pair: internal port 8250 maps to external port 18250.
            Assert.Contains("private-ip=\"127.0.0.1\" private-port=\"8250\" public-ip=\"20.30.40.50\" public-port=\"18250\"", mapping);
        }

        [Fact]
        public void ClientConnectionStringIsMergedIntoTheApplicationsSettings()
        {
            string path = Path.Combine(_fixture.Dir, "appsettings.json");
            // Seeds the file with an unrelated Logging section, so the test can show that the
            // existing JSON is kept.
            File.WriteAllText(path, "{ \"Logging\": { \"LogLevel\": \"Debug\" } }");

            var (_, errors) = Run("Get-ClientConnectionString", ("CacheName", ManagementServiceFixture.CacheName), ("Server", new[] { "127.0.0.1" }), ("Path", path));

            string settings = File.ReadAllText(path);
            Assert.Equal("", errors);
            // The original setting survives the merge, next to the cache name and port the cmdlet
            // adds.
            Assert.Contains("\"LogLevel\": \"Debug\"", settings);
            Assert.Contains("\"CacheName\": \"" + ManagementServiceFixture.CacheName + "\"", settings);
            // The port written for clients is the one `ServiceConfiguration.Port` holds.
            Assert.Contains("\"Port\": " + ServiceConfiguration.Port, settings);
        }
    }
}
