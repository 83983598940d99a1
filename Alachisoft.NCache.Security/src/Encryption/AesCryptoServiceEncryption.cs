using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Alachisoft.NCache.Security.Encryption
{
    public sealed class AesCryptoServiceEncryption : IEncryption
    {
        private AesCryptoServiceProvider cryptoSerPro;
        private static string s_iv = "abcedfghijklmnop";

        #region IEncryption Members

        public void Intialize(System.Collections.IDictionary parameters) { }

        /// <summary>
        /// Decrypt the provided data using the AES algorithm.
        /// </summary>
        /// <param name="data">data that needs to be decrypted</param>
        /// <param name="key">key to be used for decryption</param>
        /// <returns>decrypted data</returns>
        /// <remarks></remarks>
        public byte[] Decrypt(byte[] data, string key)
        {
            try
            {
                AesCryptoServiceProvider provider = new AesCryptoServiceProvider();

                byte[] bKey = ConvertStringToByteArray(key);
                byte[] iv = ConvertStringToByteArray(s_iv);

                provider.Key = bKey;
                provider.IV = iv;
                provider.Mode = CipherMode.CBC;

                ICryptoTransform desTransform = provider.CreateDecryptor();
                return desTransform.TransformFinalBlock(data, 0, data.Length);
            }
            catch
            {
                throw new InvalidOperationException("Failed to decrypt data using the configured Data Encryption Key.");
            }

        }

        /// <summary>
        /// Encrypt the provided data using the AES algorithm.
        /// </summary>
        /// <param name="data">data that needs to be encrypted</param>
        /// <param name="key">key to be used for encryption</param>
        /// <returns>Encrypted data</returns>
        /// <remarks></remarks>
        public byte[] Encrypt(byte[] data, string key)
        {
            AesCryptoServiceProvider provider = new AesCryptoServiceProvider();

            byte[] bKey = ConvertStringToByteArray(key);
            byte[] iv = ConvertStringToByteArray(s_iv);

            provider.IV = iv;
            provider.Key = bKey;
            provider.Mode = CipherMode.CBC;

            ICryptoTransform desTransform = provider.CreateEncryptor();
            return desTransform.TransformFinalBlock(data, 0, data.Length); ;
        }

        private static byte[] ConvertStringToByteArray(string s)
        {
            System.Text.UTF8Encoding ue = new System.Text.UTF8Encoding();
            return ue.GetBytes(s);
        }
        #endregion

    }
}
