// Stand-in for the certificate-signing service: the local CA behind it. A self-signed root signs
// one intermediate, and the intermediate signs the leaf certificates requested through CSRs.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SigningService
{
    public sealed class CertificateAuthority
    {
        private readonly X509Certificate2 _root;
        private readonly X509Certificate2 _intermediate;

        private CertificateAuthority(X509Certificate2 root, X509Certificate2 intermediate)
        {
            _root = root;
            _intermediate = intermediate;
        }

        public string RootPem => _root.ExportCertificatePem();
        public string IntermediatePem => _intermediate.ExportCertificatePem();

        /// <summary>
        /// Loads the CA kept in <paramref name="directory"/>, or creates one (and keeps it there when
        /// a directory is given).
        /// </summary>
        public static CertificateAuthority LoadOrCreate(string directory)
        {
            string rootFile = directory == null ? null : Path.Combine(directory, "ca-root.pem");
            string intermediateFile = directory == null ? null : Path.Combine(directory, "ca-intermediate.pem");

            if (rootFile != null && File.Exists(rootFile) && File.Exists(intermediateFile))
                return new CertificateAuthority(X509Certificate2.CreateFromPemFile(rootFile), X509Certificate2.CreateFromPemFile(intermediateFile));

            DateTimeOffset now = DateTimeOffset.UtcNow;
            using RSA rootKey = RSA.Create(3072);
            var rootRequest = new CertificateRequest("CN=Local Signing Service Root CA", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            AddCaExtensions(rootRequest, rootKey, null);
            X509Certificate2 root = rootRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));

            using RSA intermediateKey = RSA.Create(3072);
            var intermediateRequest = new CertificateRequest("CN=Local Signing Service Intermediate CA", intermediateKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            AddCaExtensions(intermediateRequest, intermediateKey, root);
            X509Certificate2 intermediate;
            using (X509Certificate2 signed = intermediateRequest.Create(root, now.AddDays(-1), now.AddYears(5), Serial()))
                intermediate = signed.CopyWithPrivateKey(intermediateKey);

            if (rootFile != null)
            {
                Directory.CreateDirectory(directory);
                File.WriteAllText(rootFile, root.ExportCertificatePem() + "\n" + rootKey.ExportPkcs8PrivateKeyPem() + "\n");
                File.WriteAllText(intermediateFile, intermediate.ExportCertificatePem() + "\n" + intermediateKey.ExportPkcs8PrivateKeyPem() + "\n");
            }
            return new CertificateAuthority(root, intermediate);
        }

        /// <summary>
        /// Checks the CSR's signature and issues a non-CA leaf for its subject and key, keeping the
        /// key usage, extended key usage and subject alternative names it asks for.
        /// </summary>
        public X509Certificate2 Sign(string csrPem, TimeSpan validity)
        {
            CertificateRequest request = CertificateRequest.LoadSigningRequestPem(
                csrPem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);

            for (int i = request.CertificateExtensions.Count - 1; i >= 0; i--)
            {
                X509Extension extension = request.CertificateExtensions[i];
                if (!(extension is X509KeyUsageExtension || extension is X509EnhancedKeyUsageExtension || extension.Oid?.Value == "2.5.29.17"))
                    request.CertificateExtensions.RemoveAt(i);
            }
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_intermediate, true, false));

            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset notAfter = now.Add(validity);
            if (notAfter > _intermediate.NotAfter) notAfter = _intermediate.NotAfter;
            return request.Create(_intermediate, now.AddMinutes(-5), notAfter, Serial());
        }

        private static void AddCaExtensions(CertificateRequest request, RSA key, X509Certificate2 issuer)
        {
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, issuer != null, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            if (issuer != null)
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
        }

        private static byte[] Serial()
        {
            byte[] serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7F;
            return serial;
        }
    }
}
