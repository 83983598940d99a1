using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Common.TLS
{
    /// <summary>
    /// Background service that renews the node's leaf TLS certificate before it expires.
    /// The expiry is checked every 720 minutes (12 hours), well within the 30-day renewal window.
    /// </summary>
    public sealed class LeafCertificateRenewalService : IAsyncDisposable
    {
        // Renew when the leaf is within this many days of its NotAfter timestamp.
        private static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(30);

        // How long between renewal checks (720 minutes = 12 hours)
        private static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromMinutes(720);

        private readonly string _cn;
        private readonly string _email;
        private readonly string _signingServiceUrl;
        private readonly NCacheLogger _logger;
        private readonly TimeSpan _checkInterval;

        private CancellationTokenSource? _cts;
        private Task? _loopTask;

        /// <summary>
        /// A null checkInterval falls back to the 12-hour default. The CN is used only in log text;
        /// the email and signing service URL are passed to each renewal attempt.
        /// </summary>
        public LeafCertificateRenewalService(
            string cn,
            string email,
            string signingServiceUrl,
            NCacheLogger? logger = null,
            TimeSpan? checkInterval = null)
        {
            _cn = cn;
            _email = email;
            _signingServiceUrl = signingServiceUrl;
            _logger = logger!;
            _checkInterval = checkInterval ?? DefaultCheckInterval;
        }

        /// <summary>Starts the background renewal loop. Safe to call once at service startup.</summary>
        public void Start()
        {
            // A second call does nothing while a loop task exists, so at most one watcher runs per
            // instance.
            if (_loopTask != null) return;
            _cts = new CancellationTokenSource();
            // The loop runs on the thread pool so Start returns at once. The first check runs
            // right away, before any delay.
            _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling first ends the pending Task.Delay, so the await below finishes instead of
            // waiting out the interval.
            _cts?.Cancel();
            if (_loopTask != null)
                try { await _loopTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
            // The source is disposed only after the loop has stopped, so the loop never observes a
            // disposed token.
            _cts?.Dispose();
        }

        // ------------------------------------------------------------------ //
        //  Private implementation
        // ------------------------------------------------------------------ //

        private async Task RunLoopAsync(CancellationToken token)
        {
            _logger?.Info("LeafCertificateRenewalService.RunLoopAsync()", $"Renewal watcher started for CN='{_cn}'.");

            // Each pass is a check followed by a wait. A cancel during a check takes effect at the
            // next delay or loop test.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var expiry = GetCurrentLeafExpiryUtc();
                    // The test uses <=, so exactly 30 days left counts as due. A leaf that has
                    // already expired gives a negative span and also renews.
                    if (expiry - DateTime.UtcNow <= RenewalWindow)
                    {
                        _logger?.Info("LeafCertificateRenewalService.RunLoopAsync()",
                            $"Leaf certificate for CN='{_cn}' expires {expiry:u}, within the {RenewalWindow.TotalDays:F0}-day renewal window. Attempting renewal.");
                        await TryRenewAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // Non-fatal: log and wait for the next cycle so the service keeps running.
                    AppUtil.LogEvent("NCacheSvc",
                        $"{nameof(LeafCertificateRenewalService)}.{nameof(RunLoopAsync)}() : Renewal check failed unexpectedly: {ex.Message}",
                        System.Diagnostics.EventLogEntryType.Error, 1, 1054, true);
                    _logger?.Error("LeafCertificateRenewalService.RunLoopAsync()", $"Renewal check failed unexpectedly: {ex.Message}");
                }

                // Cancellation during the wait leaves the loop at once rather than running one
                // more check.
                try { await Task.Delay(_checkInterval, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }

            _logger?.Info("LeafCertificateRenewalService.RunLoopAsync()", $"Renewal watcher stopped for CN='{_cn}'.");
        }

        /// <summary>
        /// Returns the leaf's NotAfter in UTC. Any read or parse failure returns the current time,
        /// which falls inside the renewal window.
        /// </summary>
        private DateTime GetCurrentLeafExpiryUtc()
        {
            var leafPath = Path.Combine(AppUtil.CertsDir, AppUtil.LEAF_PEM);
            try
            {
                // The key path is null, so only the certificate is loaded. It is disposed once its
                // expiry has been read.
                using var cert = X509Certificate2.CreateFromPemFile(leafPath, null);
                return cert.NotAfter.ToUniversalTime();
            }
            catch (Exception ex)
            {
                _logger?.Error("LeafCertificateRenewalService.GetCurrentLeafExpiryUtc()",
                    $"Could not read current leaf certificate at '{leafPath}': {ex.Message}. Treating as already expired to force an immediate renewal attempt.");
                return DateTime.UtcNow;  // Force renewal so a broken leaf is always re-provisioned.
            }
        }

        /// <summary>
        /// Re-provisions the leaf certificate from the Signing Service and saves it to the certificates folder.
        /// Returns true on success, false on any failure (caller retries next cycle).
        /// </summary>
        private async Task<bool> TryRenewAsync()
        {
            try
            {
                // A new provisioning service is built for each attempt, so nothing is carried over
                // from an earlier failed attempt.
                var service = new CertificateProvisioningService(_email, _signingServiceUrl, _logger);
                var result = await service.ProvisionLeafCertificateAsync().ConfigureAwait(false);
                // The files are written only after provisioning succeeds. A failed request leaves
                // the existing leaf on disk untouched.
                TlsCertificateFileWriter.SaveCertificates(AppUtil.CertsDir, result);
                _logger?.Info("LeafCertificateRenewalService.TryRenewAsync()", $"Leaf certificate renewed for CN='{_cn}'.");
                return true;
            }
            catch (Exception ex)
            {
                _logger?.Error("LeafCertificateRenewalService.TryRenewAsync()", $"Renewal attempt failed for CN='{_cn}': {ex.Message}");
                return false;
            }
        }
    }
}
