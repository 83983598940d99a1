using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.TLS.PemUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Alachisoft.NCache.Common.TLS
{
    /// <summary>
    /// Represents a certificate store that loads and manages client and server certificates, intermediate
    /// certificates, and root certificates from PEM files on the local file system.
    /// </summary>
    /// <remarks>The certificate store supports both client and server certificate loading. This class is typically
    /// used in environments where certificates are stored as PEM files and require programmatic access for
    /// authentication or encryption tasks. Certificate materials are loaded lazily and cached until Reload() is
    /// called.</remarks>
    public class PEMCertificateStore : ICertificateStore
    {
        // Logger used during certificate and private-key loading and validation, helping diagnose
        // issues such as missing files, invalid PEM data, or unavailable private keys.
        private readonly ILogger _logger;

        // Path to the client certificate PEM file configured through the
        // "custom-certificate-path" setting in the "ncache" section of appsettings.json.
        // The file must contain the client certificate followed by its private key.
        // When null or empty, no client certificate is configured and mutual TLS cannot proceed.
        private readonly string _clientCertificatePath;

        // Optional password required to decrypt the configured client certificate's private key.
        // Null when the client private key is not encrypted.
        private readonly string _clientCertificatePassword;

        // Explicit root certificate path provided through the constructor. When set, it is used instead
        // of the default NCache root certificate location.
        // When null, NCache resolves its own root certificate location automatically and does not trust
        // arbitrary certificate authorities bundled in custom application certificate files.
        private readonly string _rootCertificatePathOverride;

        // Cached root certificate bundle loaded from the NCache 'roots' store (and, when a custom leaf
        // certificate path is configured, certificates found alongside it). Certificates that are not
        // certificate authorities are skipped.
        // This is recreated by Reload() after certificates are refreshed on disk.
        private volatile Lazy<X509Certificate2Collection> _rootsBundle;
        /// <summary>
        /// Server TLS context built from the leaf and its intermediates; recreated by Reload() so
        /// the next handshake picks up a renewed leaf.
        /// </summary>
        private volatile Lazy<SslStreamCertificateContext> _serverContext;
        /// <summary>
        /// Certificates parsed from the leaf PEM file; index 0 is the leaf and every later entry is
        /// treated as an intermediate. PublicationOnly means a failed load is not cached and is
        /// retried on the next access.
        /// </summary>
        private volatile Lazy<X509Certificate2Collection> _serverChain;
        /// <summary>
        /// Client chain and context are readonly and never rebuilt by Reload(), so a renewed client
        /// certificate file is only seen by a new store instance.
        /// </summary>
        private readonly Lazy<X509Certificate2Collection> _clientChain;
        private readonly Lazy<SslStreamCertificateContext> _clientContext;

        /// <summary>
        /// Returns the configured leaf certificate path, or the default leaf certificate path.
        /// </summary>
        public string GetLeafPath()
        {
            // A configured leaf path always wins over the default certificates directory.
            if (SslConfiguration.IsConfiguredPath(SslConfiguration.LeafCertPath))
                return SslConfiguration.LeafCertPath;

            return Path.Combine(AppUtil.CertsDir, AppUtil.LEAF_PEM);
        }

        /// <summary>
        /// The password only applies to a configured leaf; the default leaf written by provisioning
        /// is read without one.
        /// </summary>
        private static string GetLeafPassword()
        {
            if (SslConfiguration.IsConfiguredPath(SslConfiguration.LeafCertPath))
                return SslConfiguration.LeafCertPassword;

            return null;
        }

        /// <inheritdoc/>
        public string GetClientCertificatePath()
        {
            if (SslConfiguration.IsConfiguredPath(_clientCertificatePath))
                return _clientCertificatePath;

            // Thrown lazily, only when a client certificate is actually needed, so stores without
            // mutual TLS can still be built with a null path.
            throw new InvalidOperationException("The server requires mutual TLS but no client certificate is configured. Set \"custom-certificate-path\" in the \"ncache\" section of appsettings.json to a PEM file containing the client certificate and its private key.");
        }

        /// <summary>
        /// Initializes a new instance of the PEMCertificateStore class.
        /// </summary>
        /// <param name="logger">Optional logger used to report certificate store diagnostics and errors.</param>
        /// <param name="clientCertificatePath">Path to the client certificate PEM file. Required for mutual TLS; may be null if client authentication is not needed.</param>
        /// <param name="rootCertificatePath">Path to the root certificate store or file. Only certificates located here are trusted; all other certificates are rejected during verification. When null, NCache resolves its own root certificate location automatically and does not trust arbitrary certificate authorities bundled in custom application certificate files.</param>
        public PEMCertificateStore(ILogger logger, string clientCertificatePath, string rootCertificatePath)
            : this(logger, clientCertificatePath, null, rootCertificatePath)
        {
        }

        /// <summary>
        /// Serializes Reload() calls so two reloads do not interleave their field replacements.
        /// </summary>
        private readonly object _reloadLock = new object();

        /// <summary>
        /// Initializes a new instance of the PEMCertificateStore class.
        /// </summary>
        /// <param name="logger">Optional logger used to report certificate store diagnostics and errors.</param>
        /// <param name="clientCertificatePath">Path to the client certificate PEM file. Required for mutual TLS; may be null if client authentication is not needed.</param>
        /// <param name="clientCertificatePassword">Password for the client certificate's private key. Null if the key is not encrypted.</param>
        /// <param name="rootCertificatePath">Path to the root certificate store or file. Only certificates located here are trusted; all other certificates are rejected during verification. When null, NCache resolves its own root certificate location automatically and does not trust arbitrary certificate authorities bundled in custom application certificate files.</param>
        public PEMCertificateStore(ILogger logger, string clientCertificatePath, string clientCertificatePassword, string rootCertificatePath)
        {
            _logger = logger;
            // Blank or whitespace paths are normalized to null so that every later check sees "not
            // configured" in one form.
            _clientCertificatePath = string.IsNullOrWhiteSpace(clientCertificatePath) ? null : clientCertificatePath.Trim();
            _clientCertificatePassword = string.IsNullOrEmpty(clientCertificatePassword) ? null : clientCertificatePassword;
            _rootCertificatePathOverride = string.IsNullOrWhiteSpace(rootCertificatePath) ? null : rootCertificatePath.Trim();
            // Must run before the client fields are set, but the order does not matter for
            // correctness because every field is lazy and nothing loads here.
            InitializeLazyFields();

            _clientChain = new Lazy<X509Certificate2Collection>(() =>
                PemFileParser.LoadCertificatesFromPem(GetClientCertificatePath()));

            _clientContext = new Lazy<SslStreamCertificateContext>(() =>
                CreateClientCertificateContext());
        }

        private SslCertificateTrust BuildTrust(X509Certificate2Collection intermediates)
        {
            try
            {
                // Null means the context is created without an explicit trust list.
                if (intermediates == null || intermediates.Count == 0)
                    return null;

                var trustedIntermediates = new X509Certificate2Collection();
                foreach (X509Certificate2 cert in intermediates)
                {
                    // Exclude self-signed certificates, they are trust anchors already
                    if (!cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData))
                        trustedIntermediates.Add(cert);
                }

                // Returning null when only self-signed certificates remained avoids creating an
                // empty trust collection.
                return trustedIntermediates.Count == 0
                    ? null
                    : SslCertificateTrust.CreateForX509Collection(trustedIntermediates, sendTrustInHandshake: false);
            }
            catch (Exception ex)
            {
                // Trust-building failure is logged and downgraded to null so context creation
                // still proceeds.
                _logger?.Error(nameof(PEMCertificateStore) + "." + nameof(BuildTrust), $"Could not build the trust collection: {ex.Message}");
                return null;
            }
        }

        private void InitializeLazyFields()
        {
            _serverChain = new Lazy<X509Certificate2Collection>(
                () => PemFileParser.LoadCertificatesFromPem(GetLeafPath()),
                LazyThreadSafetyMode.PublicationOnly);

            // These two use the default thread-safe mode, so an exception thrown while loading is
            // cached until the next Reload().
            _rootsBundle = new Lazy<X509Certificate2Collection>(LoadRootsBundle);
            _serverContext = new Lazy<SslStreamCertificateContext>(() => CreateServerCertificateContext());
        }

        /// <inheritdoc />
        public void Reload()
        {
            lock (_reloadLock)
            {
                // Replacing whole Lazy instances, rather than resetting them, lets readers that
                // already hold the old instance finish with it; the volatile fields make the new
                // instances visible to other threads.
                InitializeLazyFields();
            }

            _logger?.Info(nameof(PEMCertificateStore) + "." + nameof(Reload) + "()", "Certificate store reloaded from disk.");
        }

        private static string GetRootsLocation()
        {
            // Servers always use their own roots directory; clients use it too when it exists, and
            // otherwise fall back to the located client roots.
            if (InstallationTypeProvider.Provider.IsServerInstallation || Directory.Exists(AppUtil.RootsDir))
                return AppUtil.RootsDir;

            return ClientCertificateLocator.GetRootCertificatesLocation();
        }

        /// <summary>
        /// Returns true when the certificate represents a certificate authority, meaning it can
        /// be used as a trust anchor during TLS validation.
        /// </summary>
        /// <param name="cert">Certificate to evaluate.</param>
        /// <returns>True when the certificate is a CA certificate; otherwise false.</returns>
        private static bool IsCaCertificate(X509Certificate2 cert)
        {
            foreach (X509Extension extension in cert.Extensions)
            {
                // Only the first basic-constraints extension decides; a certificate without one is
                // never treated as a CA.
                if (extension is X509BasicConstraintsExtension basicConstraints)
                    return basicConstraints.CertificateAuthority;
            }

            return false;
        }

        private X509Certificate2Collection LoadRootsBundle()
        {
            // An explicit override replaces the automatic location entirely, though sibling files
            // of a configured leaf are still added below.
            string rootsLocation = _rootCertificatePathOverride ?? GetRootsLocation();

            IEnumerable<string> files;
            // The location may be either a single bundle file or a directory whose every file is
            // tried.
            if (File.Exists(rootsLocation))
            {
                files = new[] { rootsLocation };
            }
            else if (Directory.Exists(rootsLocation))
            {
                files = Directory.EnumerateFiles(rootsLocation);
            }
            else
            {
                _logger?.Error(nameof(PEMCertificateStore) + ".TrustBundle", $"Trust bundle location '{rootsLocation}' does not exist. TLS cannot validate any peer.");
                // A missing location is fatal because with no roots no peer can be validated.
                throw new DirectoryNotFoundException($"Trust bundle location was not found: '{rootsLocation}'.");
            }

            // When a custom leaf certificate path is configured, also probe its parent directory for
            // root certificates. Files that cannot be loaded are logged and skipped.
            if (SslConfiguration.IsConfiguredPath(SslConfiguration.LeafCertPath))
            {
                string leafPath = Path.GetFullPath(SslConfiguration.LeafCertPath);
                string leafDir = Path.GetDirectoryName(leafPath);

                if (!string.IsNullOrEmpty(leafDir) && Directory.Exists(leafDir))
                {
                    var siblingFiles = Directory.EnumerateFiles(leafDir)
                                               .Where(f => !string.Equals(Path.GetFullPath(f), leafPath, StringComparison.OrdinalIgnoreCase));

                    // Paths are made absolute and merged case-insensitively, so a roots directory
                    // that is also the leaf directory contributes each file once.
                    files = files.Select(Path.GetFullPath)
                                 .Union(siblingFiles.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    _logger?.Info(nameof(PEMCertificateStore) + ".TrustBundle", $"Leaf cert directory '{leafDir}' not found; skipping sibling root cert discovery.");
                }
            }

            var roots = new X509Certificate2Collection();

            foreach (string file in files)
            {
                try
                {
                    foreach (X509Certificate2 cert in LoadCertificatesFromFile(file))
                    {
                        if (IsCaCertificate(cert))
                        {
                            roots.Add(cert);
                        }
                        else
                        {
                            _logger?.Info(nameof(PEMCertificateStore) + ".TrustBundle", $"Skipping non-CA certificate '{cert.Subject}' found in '{file}'.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One unreadable file does not fail the whole bundle; only an empty result
                    // does.
                    _logger?.Error(nameof(PEMCertificateStore) + ".TrustBundle", $"Ignoring '{file}': {ex.Message}");
                }
            }

            // Failing here instead of returning an empty collection prevents a context that would
            // reject every peer without an explicit cause.
            if (roots.Count == 0)
            {
                _logger?.Error(nameof(PEMCertificateStore) + ".TrustBundle", $"No usable certificates found in '{rootsLocation}'.");
                throw new InvalidOperationException($"No trusted certificates were found in '{rootsLocation}'.");
            }

            _logger?.Info(nameof(PEMCertificateStore) + ".TrustBundle", $"Loaded {roots.Count} certificate(s) from '{rootsLocation}': " + string.Join(", ", roots.Cast<X509Certificate2>().Select(c => $"'{c.Subject}'")));

            return roots;
        }

        private static X509Certificate2Collection LoadCertificatesFromFile(string file)
        {
            try
            {
                return PemFileParser.LoadCertificatesFromPem(file);
            }
            catch (Exception)
            {
                // Fallback for non-PEM files such as DER; if this also fails the exception reaches
                // the per-file catch in LoadRootsBundle.
                return new X509Certificate2Collection(new X509Certificate2(file));
            }
        }

        private X509Certificate2 GetClientLeafCertificate()
        {
            var cert = PemFileParser.LoadCertificateWithPrivateKey(GetClientCertificatePath(), _clientCertificatePassword);

            // Compared against local time because NotAfter is returned as local time; an expired
            // client certificate is rejected before any handshake.
            if (cert.NotAfter < DateTime.Now)
                throw new InvalidOperationException($"The client certificate '{GetClientCertificatePath()}' expired on {cert.NotAfter:yyyy-MM-dd}.");

            // Round-tripping through PFX gives a certificate whose private key is usable by
            // SslStream on all platforms; an ephemeral PEM key can fail there.
            return new X509Certificate2(cert.Export(X509ContentType.Pfx));
        }

        private X509Certificate2Collection GetClientIntermediateCertificates()
        {
            var chain = _clientChain.Value;
            var intermediates = new X509Certificate2Collection();

            // Starts at 1 to skip the leaf at index 0; a single-certificate file yields an empty
            // list.
            for (int i = 1; i < chain.Count; i++)
            {
                intermediates.Add(chain[i]);
            }

            return intermediates;
        }

        /// <inheritdoc/>
        public X509CertificateCollection GetAllRootCertificates()
        {
            return _rootsBundle.Value;
        }

        /// <inheritdoc/>
        public SslStreamCertificateContext GetServerCertificateContext()
        {
            return _serverContext.Value;
        }

        /// <inheritdoc/>
        public SslStreamCertificateContext GetManagementClientCertificateContext()
        {
            // Management clients present the same server identity and context as the node.
            return _serverContext.Value;
        }

        /// <inheritdoc/>
        public SslStreamCertificateContext GetClientCertificateContext()
        {
            return _clientContext.Value;
        }

        /// <inheritdoc/>
        public X509CertificateCollection GetClientCertificates()
        {
            var certs = new X509CertificateCollection();
            // Reads the client file again on every call, so an expiry check runs each time, unlike
            // the cached context.
            certs.Add(GetClientLeafCertificate());

            foreach (X509Certificate2 cert in GetClientIntermediateCertificates())
            {
                certs.Add(cert);
            }

            return certs;
        }

        /// <inheritdoc/>
        public X509Certificate2 GetLeafCertificate()
        {
            var path = GetLeafPath();
            try
            {
                var cert = PemFileParser.LoadCertificateWithPrivateKey(path, GetLeafPassword());
                // Same PFX round trip as for the client, so the key survives use inside SslStream.
                cert = new X509Certificate2(cert.Export(X509ContentType.Pfx));
                _logger?.Info(nameof(PEMCertificateStore) + ".LeafCertificate", $"Loaded leaf certificate successfully. Subject='{cert.Subject}', Thumbprint={cert.Thumbprint}");
                return cert;
            }
            catch (Exception ex)
            {
                _logger?.Error(nameof(PEMCertificateStore) + ".LeafCertificate", $"Failed to load leaf certificate: {ex.Message}");
                // Rethrown after logging so callers, including the lazy server context, still see
                // the failure.
                throw;
            }
        }

        /// <inheritdoc/>
        public X509Certificate2Collection GetIntermediateCertificates()
        {
            var chain = _serverChain.Value;
            var intermediates = new X509Certificate2Collection();

            for (int i = 1; i < chain.Count; i++)
            {
                intermediates.Add(chain[i]);
            }

            return intermediates;
        }

        /// <inheritdoc/>
        public X509CertificateCollection GetManagementClientCertificates()
        {
            var certs = new X509CertificateCollection { GetLeafCertificate() };
            certs.AddRange(GetIntermediateCertificates());
            return certs;
        }

        private SslStreamCertificateContext CreateClientCertificateContext()
        {
            var intermediates = GetClientIntermediateCertificates();

            // offline: true stops chain building from fetching missing issuers or revocation data
            // over the network on clients.
            return SslStreamCertificateContext.Create(GetClientLeafCertificate(), intermediates, offline: true, BuildTrust(intermediates));
        }

        private SslStreamCertificateContext CreateServerCertificateContext()
        {
            try
            {
                var intermediates = GetIntermediateCertificates();
                // offline: false lets the server fetch revocation or missing issuer data while
                // building its chain.
                var ctx = SslStreamCertificateContext.Create(GetLeafCertificate(), intermediates, offline: false, BuildTrust(intermediates));
                _logger?.Info(nameof(PEMCertificateStore) + ".ServerCertificateContext", "Server certificate context created successfully.");
                return ctx;
            }
            catch (Exception ex)
            {
                _logger?.Error(nameof(PEMCertificateStore) + ".ServerCertificateContext", $"Failed to create server certificate context: {ex.Message}");
                throw;
            }
        }
    }
}
