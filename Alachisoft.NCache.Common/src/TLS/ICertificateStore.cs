using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Alachisoft.NCache.Common.TLS
{
    /// <summary>
    /// Source of the certificates a node or client presents and trusts in TLS handshakes.
    /// </summary>
    public interface ICertificateStore
    {
        /// <summary>Drops cached material so the next use reads renewed certificates from disk.</summary>
        void Reload();

        /// <summary>Path of the configured client certificate; throws when none is configured.</summary>
        string GetClientCertificatePath();

        /// <summary>Certificate authorities trusted when validating a peer.</summary>
        X509CertificateCollection GetAllRootCertificates();

        SslStreamCertificateContext GetServerCertificateContext();
        SslStreamCertificateContext GetManagementClientCertificateContext();
        SslStreamCertificateContext GetClientCertificateContext();

        X509CertificateCollection GetClientCertificates();
        X509CertificateCollection GetManagementClientCertificates();

        /// <summary>The node's leaf certificate with its private key.</summary>
        X509Certificate2 GetLeafCertificate();

        /// <summary>Certificates that follow the leaf in its PEM file.</summary>
        X509Certificate2Collection GetIntermediateCertificates();
    }
}
