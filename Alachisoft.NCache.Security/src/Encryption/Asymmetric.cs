/*
 * Holds one process-wide 4096-bit RSA key pair, publishes its public half as XML and decrypts what
 * peers encrypt with it. GenerateKey serializes the public parameters into _publicKey for
 * PublicKey to return. Encrypt and EncryptKey import a caller-supplied public-key XML, while
 * Decrypt and DecryptKey use the stored private parameters. EncryptKey and DecryptKey repeat the
 * byte-level pattern for strings, adding UTF-8 and Base64 conversion. Each public method except
 * the PublicKey getter takes the shared _mutex lock.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Alachisoft.NCache.Security.Encryption
{
    /// <summary>
    /// Asymmetric RSA encryption.
    /// Thread safe.
    /// </summary>
    public sealed class Asymmetric
    {
        #region Singleton and thread-safe constructors

        /// <summary>
        /// Lazy creation means the instance, and the key fields its initializers fill, come into
        /// being on the first read of Encryption.
        /// </summary>
        private static readonly Lazy<Asymmetric> _instance;

        /// <summary>Asymmetric encryption class.</summary>
        public static Asymmetric Encryption => _instance.Value;

        static Asymmetric()
        {
            _instance = new Lazy<Asymmetric>(() => new Asymmetric());
        }

        private Asymmetric() { }

        private static RSACryptoServiceProvider csp = new RSACryptoServiceProvider(4096);

        /// <summary>
        /// These initializers export a pair from the static provider, but PublicKey stays empty
        /// until GenerateKey replaces both fields with a newly generated pair.
        /// </summary>
        private RSAParameters _privateKeyRSA = csp.ExportParameters(true);
        private RSAParameters _publicKeyRSA = csp.ExportParameters(false);

        /// <summary>
        /// Public RSA key.
        /// </summary>
        private static string _publicKey = string.Empty;
        public string PublicKey => _publicKey;

        /// <summary>
        /// Private RSA key.
        /// </summary>
        private static string _privateKey = string.Empty;

        #endregion

        /// <summary>
        /// All four encrypt and decrypt methods and GenerateKey lock this one object, so key
        /// replacement never interleaves with a call that reads the key fields.
        /// </summary>
        private static readonly object _mutex = new Object();

        /// <summary>
        /// Safe to call multiple times.
        /// </summary>
        /// <returns>Returns true if public RSA key is generated.</returns>
        public bool GenerateKey()
        {
            lock (_mutex)
            {
                // _publicKey is static and assigned only below, so after the first true return
                // every later call returns false and keeps the same pair.
                if (string.IsNullOrEmpty(_publicKey))
                {
                    csp = new RSACryptoServiceProvider(4096);
                    _privateKeyRSA = csp.ExportParameters(true);
                    _publicKeyRSA = csp.ExportParameters(false);

                    StringWriter sw = new StringWriter();
                    XmlSerializer xs = new XmlSerializer(typeof(RSAParameters));
                    xs.Serialize(sw, _publicKeyRSA);
                    _publicKey = sw.ToString();
                    return true;
                }
                return false;
            }
        }

        public byte[] Encrypt(string publicKeyXml, byte[] dataToEncrypt)
        {
            lock (_mutex)
            {
                // Null or empty input comes back unchanged instead of raising an error.
                if (dataToEncrypt == null || dataToEncrypt.Length == 0)
                {
                    return dataToEncrypt;
                }
                if (string.IsNullOrEmpty(publicKeyXml))
                {
                    throw new ArgumentNullException("Public key can't be null.");
                }
                using (var rsa = new RSACryptoServiceProvider(4096))
                {
                    StringReader sr = new StringReader(publicKeyXml);
                    XmlSerializer xs = new XmlSerializer(typeof(RSAParameters));
                    RSAParameters key = (RSAParameters)xs.Deserialize(XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                    rsa.ImportParameters(key);
                    // PKCS#1 v1.5 padding (fOAEP false) limits input to 512 - 11 = 501 bytes for a
                    // 4096-bit key, and the decrypting side must use the same padding.
                    return rsa.Encrypt(dataToEncrypt, fOAEP: false);
                }
            }
        }

        public byte[] Decrypt(byte[] encryptedBytes)
        {
            lock (_mutex)
            {
                if (encryptedBytes == null || encryptedBytes.Length == 0)
                {
                    return encryptedBytes;
                }
                using (var rsa = new RSACryptoServiceProvider(4096))
                {
                    // Only data encrypted with the public half of the stored pair decrypts here.
                    rsa.ImportParameters(_privateKeyRSA);
                    return rsa.Decrypt(encryptedBytes, fOAEP: false);
                }
            }
        }

        public string EncryptKey(string publicKeyXml, string dataToEncrypt)
        {
            lock (_mutex)
            {
                // Unlike Encrypt, an empty string is still encrypted, and a null public key
                // returns the text as given instead of throwing.
                if (dataToEncrypt == null || publicKeyXml == null)
                {
                    return dataToEncrypt;
                }
                using (var rsa = new RSACryptoServiceProvider(4096))
                {
                    StringReader sr = new StringReader(publicKeyXml);
                    XmlSerializer xs = new XmlSerializer(typeof(RSAParameters));
                    RSAParameters key = (RSAParameters)xs.Deserialize(XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                    rsa.ImportParameters(key);

                    var data = Encoding.UTF8.GetBytes(dataToEncrypt);
                    // Base64 turns the 512-byte ciphertext into a 684-character string, which
                    // DecryptKey converts back.
                    return Convert.ToBase64String(rsa.Encrypt(data, fOAEP: false));
                }
            }
        }

        public string DecryptKey(string encryptedBase64String)
        {
            lock (_mutex)
            {
                if (string.IsNullOrEmpty(encryptedBase64String))
                {
                    return encryptedBase64String;
                }
                // A string that is not valid Base64 throws FormatException here, before any RSA
                // work.
                byte[] encBytes = Convert.FromBase64String(encryptedBase64String);
                using (var rsa = new RSACryptoServiceProvider(4096))
                {
                    rsa.ImportParameters(_privateKeyRSA);
                    var decryptedBytes = rsa.Decrypt(encBytes, fOAEP: false);
                    // UTF-8 matches the encoding EncryptKey applies, so the round trip restores
                    // the original text.
                    var decryptedText = Encoding.UTF8.GetString(decryptedBytes);
                    return decryptedText;
                }
            }
        }
    }
}
