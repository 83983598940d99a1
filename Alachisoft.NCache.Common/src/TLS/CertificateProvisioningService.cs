/*
 * Creates a server/client TLS leaf certificate for this node by building a certificate signing
 * request from a fresh RSA-4096 key and sending it, with an email address, to a signing service
 * through CertificateRequestClient. The SAN domain comes from the part of the email after the last
 * '@'. The returned PEM text is the private key, then the signed leaf certificate, then the
 * intermediate certificate when one is sent back. Only the request's public key leaves the
 * process; the private key is exported only after the signature arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Common.TLS
{
    public class CertificateProvisioningService
    {
        private readonly CertificateRequestClient _client;
        private readonly string _email;
        private readonly NCacheLogger _logger;

        public CertificateProvisioningService(string email, string signingServiceUrl, NCacheLogger logger)
        {
            _email = email;
            _logger = logger;
            _client = new CertificateRequestClient(signingServiceUrl, _logger);
        }

        /// <summary>
        /// Full provisioning flow:
        /// 1) Build CSR using ephemeral RSA-4096.
        /// 2) Send CSR + email to signing microservice.
        /// 3) Receive leaf cert PEM + intermediate CA.
        /// 4) Assemble private key + leaf + intermediate PEM chain.
        /// </summary>
        /// <returns>ProvisioningResult with combined leaf chain PEM</returns>
        public async Task<ProvisioningResult> ProvisionLeafCertificateAsync()
        {
            _logger.Info(nameof(CertificateProvisioningService) + "." + nameof(CertificateProvisioningService) + "()", "Starting leaf certificate provisioning");

            // The key lives only for this call and is disposed at method end. After that, it
            // exists only in the PEM text placed into the result.
            using var rsa = RSA.Create(4096);

            var domain = GetDomain(_email);
            if (domain == null)
                domain = "alachisoft.com";
            var csr = BuildCsr(rsa, new[] { domain });

            var csrPem = new string(PemEncoding.Write("CERTIFICATE REQUEST", csr.CreateSigningRequest()));
            _logger?.Info(nameof(CertificateProvisioningService) + "." + nameof(ProvisionLeafCertificateAsync) + "()", "CSR generated (RSA-4096). Requesting signature from signing service.");

            SigningResponse response;
            try
            {
                response = await _client.RequestLeafCertificateAsync(_email, csrPem);
            }
            catch (Exception ex)
            {
                _logger?.Error(nameof(CertificateProvisioningService) + "." + nameof(ProvisionLeafCertificateAsync) + "()", "Leaf certificate provisioning failed: " + ex.Message);
                // The failure is logged and then rethrown unchanged, so callers still see the
                // client's original exception and stack.
                throw;
            }
            _logger?.Info(nameof(CertificateProvisioningService) + "." + nameof(ProvisionLeafCertificateAsync) + "()", "Leaf certificate received.");
             

            var keyPem = new string(PemEncoding.Write("PRIVATE KEY", rsa.ExportPkcs8PrivateKey()));
            // Blocks are joined with a blank line in the order key, leaf, intermediate. Trim drops
            // stray whitespace around each block the service returns.
            var leafChainPem = keyPem + Environment.NewLine + Environment.NewLine + response.LeafCertPem.Trim();
            if (!string.IsNullOrWhiteSpace(response.IntermediateCrt))
                leafChainPem += Environment.NewLine + Environment.NewLine + response.IntermediateCrt.Trim();
            var result = new ProvisioningResult { LeafChainPem = leafChainPem };
            
            return result;
        }

        /// <summary>
        /// The subject is fixed and the request is signed with SHA-256 and PKCS#1 padding. Every
        /// name in dnsNames and every address in ipAddresses becomes a Subject Alternative Name
        /// entry. A null ipAddresses is treated as empty.
        /// </summary>
        private CertificateRequest BuildCsr(RSA rsa, IEnumerable<string> dnsNames, IEnumerable<System.Net.IPAddress> ipAddresses = null)
        {
            var req = new CertificateRequest(
                "CN=NCache Server Leaf Certificate, OU=NCache Node, O=Alachisoft Customer",
                rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // Marks the certificate as not a CA, so it cannot sign other certificates; this
            // extension is not marked critical.
            req.CertificateExtensions.Add(
                new X509BasicConstraintsExtension(false, false, 0, false));

            // Critical key usage limits the key to signatures and key encipherment.
            req.CertificateExtensions.Add(
                new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));

            // Both OIDs sit in one critical EKU, so the same certificate can serve the server and
            // the client side of a TLS connection.
            req.CertificateExtensions.Add(
                new X509EnhancedKeyUsageExtension(new OidCollection {
                    new Oid("1.3.6.1.5.5.7.3.1"), // serverAuth
                        new Oid("1.3.6.1.5.5.7.3.2")  // clientAuth
                }, true));

            var sanBuilder = new SubjectAlternativeNameBuilder();
            foreach (var dns in dnsNames)
                sanBuilder.AddDnsName(dns);
            foreach (var ip in ipAddresses ?? Enumerable.Empty<System.Net.IPAddress>())
                sanBuilder.AddIpAddress(ip);
            req.CertificateExtensions.Add(sanBuilder.Build());

            return req;
        }
        public static string GetDomain(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;

            var atIndex = email.LastIndexOf('@');

            if (atIndex <= 0 || atIndex == email.Length - 1)
                return null;
            return email[(atIndex + 1)..].Trim();
        }


    }
}
