using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Common.TLS
{
#if TLS_NESTED_DTO_COPIES // the fuller standalone ProvisioningResult.cs is built instead
    /// <summary>
    /// Result of client certificate provisioning. The generated private key is embedded in
    /// <see cref="LeafChainPem"/>; it is held in memory only and is never written to disk here.
    /// </summary>
    public sealed class ProvisioningResult
    {
        /// <summary>Concatenated PEM: PRIVATE KEY block followed by leaf + intermediate certificates.</summary>
        public string LeafChainPem { get; set; }
    }

#endif

    /// <summary>
    /// Provisions a customer's client certificate via the signing service.
    /// Generates an RSA-4096 key pair, submits a CSR, and returns a bundle containing the
    /// in-memory private key, the leaf certificate and the signing intermediate.
    /// </summary>
    public class ClientCertificateProvisioningService
    {
        /// <summary>
        /// This fixed subject is the same for every customer; the account is identified only by the
        /// email sent with the request.
        /// </summary>
        private const string ClientSubject = "CN=NCache Client Certificate, OU=NCache Client, O=Alachisoft Customer";

        private readonly CertificateRequestClient _client;
        private readonly string _email;
        private readonly NCacheLogger _logger;

        public ClientCertificateProvisioningService(string email, string signingServiceUrl, NCacheLogger logger)
        {
            _email = email;
            _logger = logger;
            _client = new CertificateRequestClient(signingServiceUrl, _logger);
        }

        /// <summary>
        /// Generates a 4096-bit RSA key, obtains a signed leaf certificate from the signing
        /// service, and returns the combined PEM bundle. Throws on any failure.
        /// </summary>
        public async Task<ProvisioningResult> ProvisionClientCertificateAsync()
        {
            _logger?.Info("ClientCertificateProvisioningService.ProvisionClientCertificateAsync()",
                "Starting client certificate provisioning.");

            using RSA rsa = RSA.Create(4096);

            CertificateRequest request = BuildCsr(rsa);
            // CreateSigningRequest signs the CSR with this RSA key using SHA-256 and PKCS#1
            // padding, proving possession of the private key.
            char[] csrPemBlock = PemEncoding.Write("CERTIFICATE REQUEST", request.CreateSigningRequest());
            string csrPem = new string(csrPemBlock);
            _logger?.Info("ClientCertificateProvisioningService.ProvisionClientCertificateAsync()",
                "CSR generated (RSA-4096). Requesting signature from signing service.");

            SigningResponse signingResponse;
            try
            {
                // Failures from the request client, including rejection reasons, are logged again
                // here and rethrown to the caller.
                signingResponse = await _client.RequestLeafCertificateAsync(_email, csrPem);
            }
            catch (Exception e)
            {
                _logger?.Error("ClientCertificateProvisioningService.ProvisionClientCertificateAsync()",
                    $"Client certificate provisioning failed: {e.Message}");
                throw;
            }

            _logger?.Info("ClientCertificateProvisioningService.ProvisionClientCertificateAsync()",
                "Client certificate received.");

            // Package: private key (kept in memory) + leaf + intermediate for chain completion.
            string pkcs8Pem = new string(PemEncoding.Write("PRIVATE KEY", rsa.ExportPkcs8PrivateKey()));

            // Order matters for consumers of the bundle: private key first, then the leaf, then
            // the optional intermediate, each separated by a blank line.
            string leafChainPem = pkcs8Pem + Environment.NewLine + Environment.NewLine +
                                  signingResponse.LeafCertPem.Trim();

            // When the service omits the intermediate, the bundle holds only the key and leaf, and
            // chain building must find the issuer elsewhere.
            if (!string.IsNullOrWhiteSpace(signingResponse.IntermediateCrt))
            {
                leafChainPem += Environment.NewLine + Environment.NewLine + signingResponse.IntermediateCrt.Trim();
            }

            return new ProvisioningResult { LeafChainPem = leafChainPem };
        }

        // Client-certificate profile: non-CA basic constraints, key usage, serverAuth + clientAuth
        // extended key usages and a DNS subject alternative name.
        private CertificateRequest BuildCsr(RSA rsa)
        {
            var request = new CertificateRequest(
                ClientSubject,
                rsa,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            // Marks the certificate as not a CA, with no path length constraint.
            request.CertificateExtensions.Add(
                new X509BasicConstraintsExtension(false, false, 0, false));

            // Key usage is critical and limited to signing and key encipherment, as RSA key
            // exchange in TLS requires.
            request.CertificateExtensions.Add(
                new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));

            request.CertificateExtensions.Add(
                new X509EnhancedKeyUsageExtension(
                    new OidCollection
                    {
                        new Oid("1.3.6.1.5.5.7.3.1"), // id-kp-serverAuth
                        new Oid("1.3.6.1.5.5.7.3.2")  // id-kp-clientAuth
                    },
                    true));

            // Subject Alternative Name.
            var sanBuilder = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
            // The DNS name is a fixed label with spaces rather than a host name.
            sanBuilder.AddDnsName("NCache Client Certificate");
            request.CertificateExtensions.Add(sanBuilder.Build(false));

            return request;
        }
    }
}
