/*
 * Encrypts and decrypts byte arrays with Rijndael in CBC mode, using the UTF-8 bytes of strings as
 * both the key and the initialization vector. Encrypt and Decrypt each build a new algorithm
 * object per call and read the same IV from s_iv. Data encrypted here therefore decrypts only when
 * the same key string is passed back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Alachisoft.NCache.Security.Encryption
{
    /// <summary>
    /// Used for providing data encryption using the AES algorithm.
    /// </summary>
    /// <remarks></remarks>
    internal class AESEncryption : IEncryption
    {
        #region IEncryption Members

        public void Intialize(System.Collections.IDictionary parameters) { }


        public byte[] Encrypt(byte[] data, string key)
        {
            Rijndael alg = Rijndael.Create();

            // The UTF-8 bytes must be a valid AES key size of 16, 24 or 32 bytes, otherwise
            // setting Key throws. For ASCII text that is the same number of characters.
            byte[] bKey = ConvertStringToByteArray(key);
            byte[] iv = ConvertStringToByteArray(s_iv);

            alg.IV = iv;
            alg.Key = bKey;
            alg.Mode = CipherMode.CBC;

            ICryptoTransform desTransform = alg.CreateEncryptor();
            return desTransform.TransformFinalBlock(data, 0, data.Length); ;
        }

        public byte[] Decrypt(byte[] data, string key)
        {
            try
            {
                Rijndael alg = Rijndael.Create();

                byte[] bKey = ConvertStringToByteArray(key);
                byte[] iv = ConvertStringToByteArray(s_iv);

                alg.IV = iv;
                alg.Key = bKey;
                alg.Mode = CipherMode.CBC;

                ICryptoTransform desTransform = alg.CreateDecryptor();
                return desTransform.TransformFinalBlock(data, 0, data.Length);
            }
            catch
            {
                // Any failure, such as a wrong key or bad padding, surfaces as this one message,
                // and the caught exception is not attached.
                throw new InvalidOperationException("Failed to decrypt data using the configured Data Encryption Key.");
            }
        }

        #endregion

        private static byte[] ConvertStringToByteArray(string s)
        {
            System.Text.UTF8Encoding ue = new System.Text.UTF8Encoding();
            return ue.GetBytes(s);

        }

        private static string s_iv = "abcedfghijklmnop";
    }
}
