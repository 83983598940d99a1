using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Licensing.RegistryUtil;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Alachisoft.NCache.Common.TLS
{
    /// <summary>
    /// Static entry points that make sure a node has a usable leaf certificate and own the single
    /// renewal watcher.
    /// </summary>
    public class TlsInitializationService
    {
        // Distinguished name of the leaf certificate created by the NCache CA.
        private const string NCacheLeafCertificateCn =
            "CN=NCache Server Leaf Certificate, OU=NCache Node, O=Alachisoft Customer";
        /// <summary>
        /// At most one watcher exists per process; guarded by _renewalLock.
        /// </summary>
        private static LeafCertificateRenewalService? _renewalService;
        private static readonly object _renewalLock = new();

        private static readonly NCacheLogger logger;

        static TlsInitializationService()
        {
            logger = new NCacheLogger();

            // Logger is set up once in the static constructor, so every static method can log
            // without initialization order concerns.
            logger.Initialize(LoggerNames.Support, false, true);
        }

        /// <summary>
        /// Initializes TLS certificates before starting management system.
        /// Ensures that either:
        /// 1. An existing valid certificate is already present, or
        /// 2. New certificates are generated and saved.
        /// </summary>
        public static void InitializeTlsCertificates()
        {
            logger?.Info($"{nameof(TlsInitializationService)}.{nameof(InitializeTlsCertificates)}()", "TLS certificate initialization started");

            var certsDir = AppUtil.CertsDir;
            var leafPath = Path.Combine(certsDir, AppUtil.LEAF_PEM);

            //
            // Validate root certificate availability
            //
            var rootPath = Path.Combine(AppUtil.RootsDir, AppUtil.ROOT_CRT);
            // Provisioning is refused without the root, since a new leaf could not be validated
            // anyway.
            if (!File.Exists(rootPath))
            {
                logger?.Error($"{nameof(TlsInitializationService)}.{nameof(InitializeTlsCertificates)}()", $"Root certificate not found at '{rootPath}'");
                throw new Exception("Root certificate does not exist");
            }

            //
            // If leaf certificate already exists and is valid → skip provisioning.
            // A leaf within the renewal threshold will be re-provisioned immediately instead,
            // so a node that was offline past its rotation window recovers on its next start.
            //
            if (File.Exists(leafPath) && IsValidLeaf(leafPath))
            {
                logger?.Info($"{nameof(TlsInitializationService)}.{nameof(InitializeTlsCertificates)}()", "Existing valid leaf certificate found. Skipping provisioning.");
                return;
            }

            logger?.Info($"{nameof(TlsInitializationService)}.{nameof(InitializeTlsCertificates)}()", "No valid leaf certificate found. Requesting a new certificate.");

            //
            // Otherwise → generate new certificates
            //
            var service = new CertificateProvisioningService(RegUtil.LicenseProperties.UserInfo.Email, ResolveSigningServiceUrl(), logger);

            try
            {
                // Blocks on the async call because startup must not continue until the leaf is on
                // disk.
                ProvisioningResult result = service.ProvisionLeafCertificateAsync().Result;
                TlsCertificateFileWriter.SaveCertificates(certsDir, result);
            }
            catch (Exception ex)
            {
                logger?.Error($"{nameof(TlsInitializationService)}.{nameof(InitializeTlsCertificates)}()", $"TLS certificate provisioning failed: {ex.Message}");
                // Rethrown so startup stops instead of running TLS without a certificate.
                throw;
            }

            logger?.Info($"{nameof(TlsInitializationService)}.{nameof(InitializeTlsCertificates)}()", "TLS certificate initialization completed successfully.");
        }

        /// <summary>
        /// Starts the NCache leaf certificate renewal watcher.
        /// </summary>
        /// <remarks>
        /// The watcher is not started when TLS is not enabled on this server or when a custom
        /// certificate path is configured. Starting the watcher is safe to call more than once;
        /// later calls after a watcher is already running are ignored.
        /// </remarks>
        public static void StartRenewalWatcher()
        {
            if (!SslConfiguration.SslConnectionEnabled)
            {
                logger?.Info($"{nameof(TlsInitializationService)}.{nameof(StartRenewalWatcher)}()", "TLS is not enabled; renewal watcher not started.");
                return;
            }

            // A custom leaf is managed outside NCache, so overwriting it through renewal is
            // avoided.
            if (SslConfiguration.IsConfiguredPath(SslConfiguration.LeafCertPath))
            {
                logger?.Info($"{nameof(TlsInitializationService)}.{nameof(StartRenewalWatcher)}()", "A custom TLS certificate is configured; NCache certificate renewal watcher not started.");
                return;
            }

            lock (_renewalLock)
            {
                // Checked inside the lock so two concurrent starts cannot both create a watcher.
                if (_renewalService != null)
                {
                    logger?.Info($"{nameof(TlsInitializationService)}.{nameof(StartRenewalWatcher)}()", "Renewal watcher already running; ignoring duplicate start.");
                    return;
                }

                var signingServiceUrl = ResolveSigningServiceUrl();

                _renewalService = new LeafCertificateRenewalService(
                    NCacheLeafCertificateCn,
                    RegUtil.LicenseProperties.UserInfo.Email,
                    signingServiceUrl,
                    logger,
                    ServiceConfiguration.CertRenewalInterval);

                _renewalService.Start();
            }
        }

        /// <summary>
        /// Stops the renewal watcher if running. Call during server shutdown before TLS is reinitialized.
        /// </summary>
        public static async Task StopRenewalWatcherAsync()
        {
            LeafCertificateRenewalService? service;

            lock (_renewalLock)
            {
                // The field is cleared under the lock but disposed outside it, because awaiting is
                // not allowed inside a lock and a new start may proceed meanwhile.
                service = _renewalService;
                _renewalService = null;
            }

            if (service != null)
            {
                await service.DisposeAsync();
            }
        }

        /// <summary>
        /// Resolves the Certificate Policy Server URL from the active setup configuration.
        /// </summary>
        /// <returns>Configured Certificate Policy Server URL.</returns>
        private static string ResolveSigningServiceUrl()
        {
            return AppUtil.GetHost() + "/services/enabletls.php";
        }

        private static bool IsValidLeaf(string leafPath)
        {
            try
            {
                using var cert = X509Certificate2.CreateFromPemFile(leafPath);
                // A leaf expiring within a day is treated as unusable; for example one with
                // NotAfter 20 hours from now is re-provisioned on start.
                bool usable = cert.NotAfter > DateTime.UtcNow.AddDays(1);

                if (!usable)
                {
                    logger?.Info($"{nameof(TlsInitializationService)}.{nameof(IsValidLeaf)}()",
                        $"Existing leaf certificate at '{leafPath}' expires {cert.NotAfter:u} — within re-provisioning threshold.");
                }

                return usable;
            }
            catch (Exception ex)
            {
                logger?.Error($"{nameof(TlsInitializationService)}.{nameof(IsValidLeaf)}()", $"Existing leaf certificate at '{leafPath}' could not be read: {ex.Message}");

                return false;
            }
        }
    }
}
