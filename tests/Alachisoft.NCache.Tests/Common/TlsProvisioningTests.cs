/*
 * Exercises server and client certificate provisioning against a locally hosted SigningHost, whose
 * root certificate is written to a temporary roots folder. SigningServiceFixture starts that host
 * once for the collection. Each test then gets a new install folder through environment variables,
 * a copy of the host's root in its roots folder, and a registered email. Tests call
 * TlsInitializationService to provision or renew the leaf PEM, then read it back through the
 * certificate store to check its subject, expiry, private key and chain. Tests run one at a time
 * because the environment variables and the renewal watcher belong to the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.TLS;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Microsoft.AspNetCore.Builder;
using SigningService;
using Xunit;

namespace Alachisoft.NCache.Tests.Common
{
    /// <summary>Runs the signing-service stand-in on a free local port for the whole collection.</summary>
    public sealed class SigningServiceFixture : IDisposable
    {
        /// <summary>
        /// The running host, kept so Dispose can stop it.
        /// </summary>
        private readonly WebApplication _app;

        public string Url { get; }
        public string RootCrtPath { get; }

        public SigningServiceFixture()
        {
            string rootsDir = Path.Combine(Path.GetTempPath(), "signing-roots-" + Guid.NewGuid().ToString("N"));
            // Port 0 lets the host pick a free port, and the actual address is read back from Urls
            // after start.
            _app = SigningHost.Build(new[] { "--urls", "http://127.0.0.1:0", "--roots-dir", rootsDir });
            // Blocks until the host is listening, so every test sees a reachable Url.
            _app.StartAsync().GetAwaiter().GetResult();
            Url = _app.Urls.First();
            RootCrtPath = Path.Combine(rootsDir, AppUtil.ROOT_CRT);
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            // RootCrtPath sits directly in the roots folder, so its parent is the folder the
            // constructor created.
            Directory.Delete(Path.GetDirectoryName(RootCrtPath), true);
        }
    }

    /// <summary>
    /// The fixture is built once for every class in this collection, and the collection never runs
    /// alongside others, since its tests change process-wide environment variables.
    /// </summary>
    [CollectionDefinition("TlsInstall", DisableParallelization = true)]
    public class TlsInstallCollection : ICollectionFixture<SigningServiceFixture>
    {
    }

    /// <summary>
    /// Each test gets a fresh install folder (NCACHE_INSTALL_DIR) trusting the stand-in's root, and
    /// the services host setting (NCACHE_SERVICES_HOST) pointing at the stand-in.
    /// </summary>
    [Collection("TlsInstall")]
    public class TlsProvisioningTests : IDisposable
    {
        private readonly SigningServiceFixture _service;
        private readonly string _installDir;
        private readonly string _leafPath;

        public TlsProvisioningTests(SigningServiceFixture service)
        {
            _service = service;
            _installDir = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
            // These must be set before the AppUtil paths below are read, so that those paths
            // resolve inside this test's folder.
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", _installDir);
            Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", service.Url);

            Directory.CreateDirectory(AppUtil.RootsDir);
            // The install trusts the same root that the host signs with.
            File.Copy(service.RootCrtPath, Path.Combine(AppUtil.RootsDir, AppUtil.ROOT_CRT));
            // Provisioning needs a registered email. One test clears it to see the service refuse.
            RegUtil.LicenseProperties.UserInfo.Email = "ops@example.com";
            _leafPath = Path.Combine(AppUtil.CertsDir, AppUtil.LEAF_PEM);
        }

        public void Dispose()
        {
            // The watcher is stopped before the folder is deleted, so none is left running into
            // the next test.
            TlsInitializationService.StopRenewalWatcherAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", null);
            Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", null);
            // Removes only this test's folder. The fixture's roots folder stays for the other
            // tests.
            Directory.Delete(_installDir, true);
        }

        [Fact]
        public void Provisioning_WritesSignedLeafWhereTheCertificateStoreReadsIt()
        {
            TlsInitializationService.InitializeTlsCertificates();

            Assert.True(File.Exists(_leafPath));
            ICertificateStore store = CertificateStoreFactory.Create();
            using X509Certificate2 leaf = store.GetLeafCertificate();
            Assert.True(leaf.HasPrivateKey);
            Assert.Equal("CN=NCache Server Leaf Certificate, OU=NCache Node, O=Alachisoft Customer", leaf.Subject);
            // A new leaf must be valid for more than 30 days. The renewal tests use the same
            // threshold to tell a renewed leaf from an old one.
            Assert.True(leaf.NotAfter > DateTime.Now.AddDays(30));
            AssertChainsToRoot(leaf, store.GetIntermediateCertificates(), store.GetAllRootCertificates());
        }

        [Fact]
        public void ClientCertificate_IsIssuedAndUsableAsClientIdentity()
        {
            var service = new ClientCertificateProvisioningService("dev@example.com", AppUtil.GetHost() + "/services/enabletls.php", null);
            ProvisioningResult result = service.ProvisionClientCertificateAsync().GetAwaiter().GetResult();
            string clientPath = Path.Combine(AppUtil.ClientCertsDir, AppUtil.CLIENT_PEM);
            TlsCertificateFileWriter.SaveClientCertificate(clientPath, result).GetAwaiter().GetResult();

            // Only the client certificate path is given, so the store presents the file just
            // saved.
            ICertificateStore store = CertificateStoreFactory.Create(null, clientPath, null);
            X509CertificateCollection presented = store.GetClientCertificates();
            var clientLeaf = (X509Certificate2)presented[0];
            Assert.True(clientLeaf.HasPrivateKey);
            Assert.Equal("CN=NCache Client Certificate, OU=NCache Client, O=Alachisoft Customer", clientLeaf.Subject);
            // Two certificates are presented, and the first must be the client leaf with its key.
            Assert.Equal(2, presented.Count);
        }

        [Fact]
        public void RenewalWatcher_RenewsLeafInsideWindow_AndLeavesFreshLeafAlone()
        {
            // Turns TLS on with no custom certificate, which is the case where the watcher manages
            // the leaf.
            SslConfiguration.UpdatingFileTLSElements(true, false, null, null, "auto", true);
            // Ten days left lies inside the renewal window, so the watcher should replace this
            // leaf.
            WriteSelfSignedLeaf(TimeSpan.FromDays(10));

            TlsInitializationService.StartRenewalWatcher();
            // Renewal runs in the background, so the test polls for up to 60 seconds for the new
            // leaf.
            Assert.True(WaitFor(() => LeafNotAfter() > DateTime.Now.AddDays(30), TimeSpan.FromSeconds(60)), "leaf was not renewed");
            TlsInitializationService.StopRenewalWatcherAsync().GetAwaiter().GetResult();

            string renewed = File.ReadAllText(_leafPath);
            TlsInitializationService.StartRenewalWatcher();
            // Two seconds give the restarted watcher time to act. The file must stay byte for byte
            // the same, because the renewed leaf is outside the window.
            Thread.Sleep(2000);
            TlsInitializationService.StopRenewalWatcherAsync().GetAwaiter().GetResult();
            Assert.Equal(renewed, File.ReadAllText(_leafPath));
        }

        [Fact]
        public void RenewalWatcher_IsNotStarted_WhenTlsIsOffOrACustomCertificateIsConfigured()
        {
            WriteSelfSignedLeaf(TimeSpan.FromDays(10));
            string stale = File.ReadAllText(_leafPath);

            // No tls.ncconf: TLS is off.
            TlsInitializationService.StartRenewalWatcher();
            Thread.Sleep(2000);
            TlsInitializationService.StopRenewalWatcherAsync().GetAwaiter().GetResult();
            Assert.Equal(stale, File.ReadAllText(_leafPath));

            // TLS is now on but points at a custom certificate, the leaf file itself, so the
            // watcher must leave the file alone.
            SslConfiguration.UpdatingFileTLSElements(true, false, _leafPath, null, "tls12", true);
            TlsInitializationService.StartRenewalWatcher();
            Thread.Sleep(2000);
            TlsInitializationService.StopRenewalWatcherAsync().GetAwaiter().GetResult();
            Assert.Equal(stale, File.ReadAllText(_leafPath));
        }

        [Fact]
        public void Initialization_KeepsALeafValidBeyondADay_AndReplacesOneExpiringWithinIt()
        {
            // Two days left is beyond the one-day limit, so initialization keeps the file
            // unchanged.
            WriteSelfSignedLeaf(TimeSpan.FromDays(2));
            string valid = File.ReadAllText(_leafPath);
            TlsInitializationService.InitializeTlsCertificates();
            Assert.Equal(valid, File.ReadAllText(_leafPath));

            // Twenty hours left is within a day, so initialization replaces this leaf with a newly
            // signed one.
            WriteSelfSignedLeaf(TimeSpan.FromHours(20));
            TlsInitializationService.InitializeTlsCertificates();
            Assert.True(LeafNotAfter() > DateTime.Now.AddDays(30));
        }

        [Fact]
        public void Initialization_Fails_WithoutRoot_OrWhenTheServiceRefuses()
        {
            File.Delete(Path.Combine(AppUtil.RootsDir, AppUtil.ROOT_CRT));
            // A missing root is reported as a plain Exception with exactly this message.
            var noRoot = Assert.Throws<Exception>(() => TlsInitializationService.InitializeTlsCertificates());
            Assert.Equal("Root certificate does not exist", noRoot.Message);
            // Puts the root back so the next steps fail only for their own reason.
            File.Copy(_service.RootCrtPath, Path.Combine(AppUtil.RootsDir, AppUtil.ROOT_CRT));

            // The service's own reason reaches the caller, and nothing is written.
            RegUtil.LicenseProperties.UserInfo.Email = "";
            var refused = Assert.Throws<AggregateException>(() => TlsInitializationService.InitializeTlsCertificates());
            Assert.Equal("A registered email address is required.", refused.InnerException.Message);
            Assert.False(File.Exists(_leafPath));

            // A wrong endpoint is reported as a missing service rather than a parse failure.
            var client = new CertificateRequestClient(AppUtil.GetHost() + "/services/missing.php", null);
            var missing = Assert.Throws<InvalidOperationException>(() => client.RequestLeafCertificateAsync("ops@example.com", "csr").GetAwaiter().GetResult());
            Assert.Equal("The NCache certificate service was not found (HTTP 404).", missing.Message);
        }

        /// <summary>
        /// Writes a self-signed 2048-bit RSA certificate whose NotBefore is a day back, so it is
        /// already valid, and whose NotAfter is now plus lifetime. The key and the certificate go
        /// into one PEM file at the leaf path.
        /// </summary>
        private void WriteSelfSignedLeaf(TimeSpan lifetime)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=old leaf", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.Add(lifetime));
            Directory.CreateDirectory(AppUtil.CertsDir);
            File.WriteAllText(_leafPath, key.ExportPkcs8PrivateKeyPem() + "\n" + cert.ExportCertificatePem());
        }

        private DateTime LeafNotAfter()
        {
            try
            {
                using X509Certificate2 cert = X509Certificate2.CreateFromPemFile(_leafPath);
                return cert.NotAfter;
            }
            catch (Exception)
            {
                // A missing or half-written file counts as no leaf, so WaitFor keeps polling
                // instead of failing on an exception.
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Checks every 200 ms until the timeout, then once more, so a condition that turns true at
        /// the deadline still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < timeout)
            {
                if (condition()) return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        private static void AssertChainsToRoot(X509Certificate2 leaf, X509Certificate2Collection intermediates, X509CertificateCollection roots)
        {
            using var chain = new X509Chain();
            // Only the given roots can anchor the chain. The machine's store is not used.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            // Revocation is not checked, so the result depends only on the certificates given.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            foreach (X509Certificate root in roots) chain.ChainPolicy.CustomTrustStore.Add((X509Certificate2)root);
            chain.ChainPolicy.ExtraStore.AddRange(intermediates);
            // On failure, the message lists every chain status.
            Assert.True(chain.Build(leaf), string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation)));
        }
    }
}
