using System;
using System.Security.Cryptography;
using System.Text;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// Protects credentials and keys that travel between the tools and the service or sit in
    /// configuration: AES-256-CBC with a random IV written before the cipher text.
    /// </summary>
    public static partial class EncryptionUtil
    {
        private const string InternalSecret = "cache-credentials-transport";

        private static readonly Lazy<string> s_defaultPassword =
            new Lazy<string>(() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)));

        /// <summary>Key-encryption key for cache encryption keys, as handed out by the service.</summary>
        public static string KeyEcryptionKey { get; set; }

        /// <summary>Credentials-encryption key for data-service passwords, as handed out by the service.</summary>
        public static string CredentialsEncryptionKey { get; set; }

        /// <summary>Internal identity the service installs for its own loading work.</summary>
        public static string DefaultUserName => "system-loader";

        /// <summary>Password of the internal identity, fresh for each process.</summary>
        public static string DefaultPassword => s_defaultPassword.Value;

        public static byte[] Encrypt(string text)
        {
            return text == null ? null : Protect(Encoding.UTF8.GetBytes(text), InternalSecret);
        }

        public static string Decrypt(byte[] data)
        {
            return data == null ? null : Encoding.UTF8.GetString(Unprotect(data, InternalSecret));
        }

        /// <summary>Same format as <see cref="Encrypt"/>; kept for callers of the earlier name.</summary>
        public static byte[] OldEncrypt(string text) => Encrypt(text);

        public static string OldDecrypt(byte[] data) => Decrypt(data);

        /// <summary>
        /// Encrypts a key or password under the credentials key (data-service passwords) or the
        /// key-encryption key (cache keys); Base64 text.
        /// </summary>
        public static string EncryptKey(string value, bool isDataServiceEncryption = false)
        {
            if (value == null) return null;
            return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value), SecretFor(isDataServiceEncryption)));
        }

        public static string DecryptKey(string value, bool isDataServiceEncryption = false)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(value), SecretFor(isDataServiceEncryption)));
        }

        private static string SecretFor(bool isDataServiceEncryption)
        {
            string key = isDataServiceEncryption ? CredentialsEncryptionKey : KeyEcryptionKey;
            return string.IsNullOrEmpty(key) ? InternalSecret : key;
        }

        private static byte[] Protect(byte[] plain, string secret)
        {
            using Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
            aes.GenerateIV();
            byte[] cipher = aes.EncryptCbc(plain, aes.IV);
            byte[] result = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(result, 0);
            cipher.CopyTo(result, aes.IV.Length);
            return result;
        }

        private static byte[] Unprotect(byte[] data, string secret)
        {
            using Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
            byte[] iv = data.AsSpan(0, 16).ToArray();
            return aes.DecryptCbc(data.AsSpan(16), iv);
        }
    }
}
