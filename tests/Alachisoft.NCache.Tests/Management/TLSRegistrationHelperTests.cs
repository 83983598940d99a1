/*
 * Exercises the helper that turns TLS on and off for an installation. Each test checks the
 * SslConfiguration values read back afterwards and whether the TLS configuration file exists.
 * Every test builds a ManagementInstall with a server or client layout and disposes it at the end.
 * The self-signed case also needs the class's shared signing service, whose URL is passed through
 * an environment variable. Custom-certificate cases write throwaway PEM files, valid or
 * deliberately broken, with WriteLeafPem into the install directory. The address-ordering helper
 * is tested on its own.
 */
using System;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.TLS;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Tests.Common;
using Xunit;

namespace Alachisoft.NCache.Tests.Management
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel with each other, which matters
    /// because these tests change process-wide settings and environment variables.
    /// </summary>
    [Collection("Management install")]
    public class TLSRegistrationHelperTests : IClassFixture<SigningServiceFixture>
    {
        /// <summary>
        /// One signing service instance is shared by every test in the class through IClassFixture.
        /// </summary>
        private readonly SigningServiceFixture _signing;

        public TLSRegistrationHelperTests(SigningServiceFixture signing)
        {
            _signing = signing;
        }

        [Fact]
        public void EnablingSelfSignedTls_WritesTheConfigurationTheNodeReads_AndDisablingReversesIt()
        {
            using var install = new ManagementInstall(server: true);
            // The environment variable points the helper at the fixture's signing service; it is
            // cleared again in finally so it does not leak into later tests.
            Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", _signing.Url);
            try
            {
                Directory.CreateDirectory(AppUtil.RootsDir);
                // The root certificate is placed under AppUtil.RootsDir before TLS is enabled.
                File.Copy(_signing.RootCrtPath, Path.Combine(AppUtil.RootsDir, AppUtil.ROOT_CRT));
                RegUtil.LicenseProperties.UserInfo.Email = "ops@example.com";

                // With the self-signed path taken and an empty certificate path, a leaf PEM is
                // produced under the certs directory while LeafCertPath stays empty. Mutual TLS is
                // switched on, and "tls12" becomes SslProtocols.Tls12.
                TLSRegistrationHelper.ConfigureTLS(true, true, "", "tls12");

                Assert.True(File.Exists(Path.Combine(AppUtil.CertsDir, AppUtil.LEAF_PEM)));
                Assert.True(SslConfiguration.SslConnectionEnabled);
                Assert.True(SslConfiguration.IsMutualTls);
                Assert.Equal(SslProtocols.Tls12, SslConfiguration.SslProtocols);
                Assert.Equal("", SslConfiguration.LeafCertPath);

                // Disabling clears both the enabled and the mutual flags, and UnRegisterTLS then
                // removes the configuration file altogether.
                TLSRegistrationHelper.ConfigureTLS(false, true, "", "tls12");
                Assert.False(SslConfiguration.SslConnectionEnabled);
                Assert.False(SslConfiguration.IsMutualTls);

                TLSRegistrationHelper.UnRegisterTLS();
                Assert.False(File.Exists(install.TlsConfigPath));
            }
            finally
            {
                // The renewal watcher is stopped synchronously before the environment variable is
                // reset, even when an assertion has failed.
                TlsInitializationService.StopRenewalWatcherAsync().GetAwaiter().GetResult();
                Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", null);
            }
        }

        [Fact]
        public void ClientInstallation_DoesNotCreateTheConfiguration()
        {
            using var install = new ManagementInstall(server: false);
            string pem = WriteLeafPem(install.Dir, DateTimeOffset.Now.AddDays(30), withKey: true);

            // On a client installation, even a valid certificate with its key produces no
            // configuration file.
            TLSRegistrationHelper.ConfigureTLS(true, false, pem, "auto");

            Assert.False(File.Exists(install.TlsConfigPath));
        }

        [Fact]
        public void CustomCertificate_QuotedPath_IsWrittenTrimmedAndAbsolute()
        {
            using var install = new ManagementInstall(server: true);
            string pem = WriteLeafPem(install.Dir, DateTimeOffset.Now.AddDays(30), withKey: true);

            // Example: two spaces, a quote, the path, a quote and a space must come back as the
            // bare path. This overload also takes the password "secret", which is stored as given.
            TLSRegistrationHelper.ConfigureTLS(true, false, "  \"" + pem + "\" ", "secret", "auto");

            Assert.True(SslConfiguration.SslConnectionEnabled);
            Assert.Equal(pem, SslConfiguration.LeafCertPath);
            Assert.Equal("secret", SslConfiguration.LeafCertPassword);
        }

        [Theory]
        [InlineData("relative", "must be an absolute path")]
        [InlineData("directory", "is a directory")]
        [InlineData("missing", "was not found")]
        [InlineData("no-key", "does not contain a private key")]
        [InlineData("expired", "expired on")]
        public void CustomCertificate_ThatCannotServe_IsRefusedAndNothingIsWritten(string kind, string message)
        {
            using var install = new ManagementInstall(server: true);
            // Each case yields a path the helper must refuse: a relative path, the install
            // directory itself, a file that does not exist, or a PEM without a key. The default
            // arm covers "expired" with a certificate that ended a day ago.
            string path = kind switch
            {
                "relative" => "cert/leaf.pem",
                "directory" => install.Dir,
                "missing" => Path.Combine(install.Dir, "none.pem"),
                "no-key" => WriteLeafPem(install.Dir, DateTimeOffset.Now.AddDays(30), withKey: false),
                _ => WriteLeafPem(install.Dir, DateTimeOffset.Now.AddDays(-1), withKey: true),
            };

            // The failure must be a ConfigurationException whose message carries the case's
            // fragment, and no configuration file may be left behind.
            ConfigurationException error = Assert.Throws<ConfigurationException>(() => TLSRegistrationHelper.ConfigureTLS(true, false, path, "auto"));

            Assert.Contains(message, error.Message);
            Assert.False(File.Exists(install.TlsConfigPath));
        }

        [Fact]
        public void OrderLocalNodeLast_DropsBlanks_TrimsAndKeepsOrderWithinEachGroup()
        {
            var ordered = TLSRegistrationHelper.OrderLocalNodeLast(new[] { "localhost", " 192.0.2.10 ", "", "127.0.0.1", "  ", "192.0.2.11" });

            Assert.Equal(new[] { "192.0.2.10", "192.0.2.11", "localhost", "127.0.0.1" }, ordered);
        }

        private static string WriteLeafPem(string dir, DateTimeOffset notAfter, bool withKey)
        {
            using RSA key = RSA.Create(2048);
            // The certificate is valid from sixty days before notAfter until notAfter, so passing
            // a past date yields one that has already expired.
            var request = new CertificateRequest("CN=custom-leaf", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 cert = request.CreateSelfSigned(notAfter.AddDays(-60), notAfter);
            // The certificate PEM comes first and the PKCS#8 key is appended only when withKey is
            // set; leaving it out gives the no-key case.
            string pem = cert.ExportCertificatePem() + "\n" + (withKey ? key.ExportPkcs8PrivateKeyPem() + "\n" : "");
            // A GUID in N format names the file, so several PEMs written into one directory do not
            // overwrite each other.
            return WriteText(Path.Combine(dir, Guid.NewGuid().ToString("N") + ".pem"), pem);
        }

        private static string WriteText(string path, string text)
        {
            File.WriteAllText(path, text);
            return path;
        }
    }
}
