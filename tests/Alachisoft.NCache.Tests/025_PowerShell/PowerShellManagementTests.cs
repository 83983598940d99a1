using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Tests.Licensing;
using Alachisoft.NCache.Tests.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    /// <summary>The module's management cmdlets in a runspace, against the management calls of the fixture's node.</summary>
    [Collection("Management service")]
    public class PowerShellManagementTests
    {
        private readonly ManagementServiceFixture _fixture;

        public PowerShellManagementTests(ManagementServiceFixture fixture)
        {
            _fixture = fixture;
        }

        private static (string Output, string Errors) Run(string command, params (string Name, object Value)[] parameters)
        {
            using (PowerShell ps = PowerShellModuleTests.Shell())
            {
                ps.AddCommand(command);
                foreach (var (name, value) in parameters)
                    if (value == null) ps.AddParameter(name); else ps.AddParameter(name, value);
                string output = string.Join("\n", ps.Invoke().Select(o => o?.ToString()));
                return (output, string.Join("\n", ps.Streams.Error.Select(e => e.Exception.Message)));
            }
        }

        private string ServiceConfigFile => Path.Combine(_fixture.Dir, "bin", "service", "Alachisoft.NCache.Daemon.dll.config");

        [Fact]
        public void ServiceSettingIsWrittenToTheNodesServiceConfiguration()
        {
            var (output, errors) = Run("Set-NCServiceConfigSetting", ("Key", "NCacheServer.LogClientEvents"), ("Value", "true"), ("Server", "127.0.0.1"));

            Assert.Equal("", errors);
            Assert.Contains("is hot-applicable", output);
            Assert.Contains("key=\"NCacheServer.LogClientEvents\" value=\"true\"", File.ReadAllText(ServiceConfigFile));
            Assert.True(ServiceConfiguration.LogClientEvents);
        }

        [Fact]
        public void PortSettingTakesEffectOnlyAfterARestart()
        {
            var (output, _) = Run("Set-NCServiceConfigSetting", ("Key", "NCacheServer.MonitorServerPort"), ("Value", "9803"), ("Server", "127.0.0.1"));

            Assert.Contains("is not hot-applicable", output);
        }

        [Fact]
        public void HeartbeatReachesTheLicensingServiceAndReportsItsRefusal()
        {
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
        public void TlsIsEnabledWithACustomCertificateAndDisabledAgain()
        {
            string tlsFile = Path.Combine(_fixture.Dir, "config", "tls.ncconf");
            string pem = Path.Combine(_fixture.Dir, "leaf.pem");
            using (RSA key = RSA.Create(2048))
            using (X509Certificate2 cert = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                File.WriteAllText(pem, key.ExportPkcs8PrivateKeyPem() + "\n" + cert.ExportCertificatePem() + "\n");

            var (output, errors) = Run("Enable-NCacheTLS", ("Node", "127.0.0.1"), ("CustomCertificatePath", pem), ("ProtocolVersion", "tls12"), ("Force", null));
            string enabled = File.ReadAllText(tlsFile);
            var (_, disableErrors) = Run("Disable-NCacheTLS", ("Node", "127.0.0.1"));

            Assert.Equal("", errors);
            Assert.Contains("Restarting " + ManagementServiceFixture.CacheName, output);
            Assert.Contains("<Enable>true</Enable>", enabled);
            Assert.Equal("", disableErrors);
            Assert.DoesNotContain("<Enable>true</Enable>", File.Exists(tlsFile) ? File.ReadAllText(tlsFile) : "");
        }
    }
}
