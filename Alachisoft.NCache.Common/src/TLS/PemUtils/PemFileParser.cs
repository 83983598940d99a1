using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alachisoft.NCache.Common.Exceptions;

namespace Alachisoft.NCache.Common.TLS.PemUtils
{
    /// <summary>
    /// Reads PEM files that hold a private key (plain or encrypted PKCS#8, PKCS#1 RSA or EC)
    /// together with a leaf certificate and any intermediates, in any order.
    /// </summary>
    public static class PemFileParser
    {
        /// <summary>Every certificate in the file, in file order; the first is taken as the leaf.</summary>
        public static X509Certificate2Collection LoadCertificatesFromPem(string path)
        {
            var certificates = new X509Certificate2Collection();
            certificates.ImportFromPemFile(path);
            if (certificates.Count == 0)
                throw new TLSException($"No certificate was found in '{path}'.");
            return certificates;
        }

        /// <summary>
        /// The file's first certificate joined with the file's private key. The password is used
        /// only for an encrypted key; a key that does not match the certificate is refused.
        /// </summary>
        public static X509Certificate2 LoadCertificateWithPrivateKey(string path, string password)
        {
            if (!File.Exists(path))
                throw new TLSException($"The certificate file '{path}' was not found.");

            string pem = File.ReadAllText(path);
            if (!pem.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
                throw new TLSException($"No certificate was found in '{path}'.");

            bool encrypted = pem.Contains("-----BEGIN ENCRYPTED PRIVATE KEY-----", StringComparison.Ordinal);
            if (!encrypted && !pem.Contains("PRIVATE KEY-----", StringComparison.Ordinal))
                throw new TLSException($"The certificate file '{path}' does not contain a private key.");
            if (encrypted && string.IsNullOrEmpty(password))
                throw new TLSException($"The private key in '{path}' is encrypted and no password was given.");

            try
            {
                return encrypted
                    ? X509Certificate2.CreateFromEncryptedPem(pem, pem, password)
                    : X509Certificate2.CreateFromPem(pem, pem);
            }
            catch (CryptographicException e)
            {
                throw new TLSException($"The private key in '{path}' could not be read or does not match its certificate: {e.Message}", e);
            }
        }
    }
}
