/*
 * Encrypts and decrypts byte arrays with Triple DES in CBC mode with PKCS7 padding. It builds a
 * new provider on every call from the key string passed in and an IV taken from a fixed string;
 * Intialize does nothing.
 */
using System;
using System.Security.Cryptography;
using System.Collections;
using System.Text;

namespace Alachisoft.NCache.Security.Encryption
{
    class TripleDESEncryption : IEncryption
    {
        private static string s_iv = "{0B318C87-D5B8-4de";

        public void Intialize(IDictionary parameters)
        {
        }

        #region ---------- Helper ------------

        private static byte[] ConvertStringToByteArray(String s)
        {
            return new UTF8Encoding().GetBytes(s);
        }

        #endregion

        public byte[] Encrypt(byte[] data, string key)
        {
            try
            {
                TripleDESCryptoServiceProvider dataEncryptor = new TripleDESCryptoServiceProvider();
                int blocksize = dataEncryptor.BlockSize;
                int keysize = dataEncryptor.KeySize;
                // The key's UTF-8 bytes must be 16 or 24 long for Triple DES, or setting Key below
                // throws.
                byte[] keyArray = ConvertStringToByteArray(key);

                // BlockSize is 64 bits, so the first 8 characters are taken and the array is
                // resized to exactly 8 bytes, truncating or zero-filling if their UTF-8 form is
                // not 8 bytes long.
                byte[] iv = ConvertStringToByteArray(s_iv.Substring(0, dataEncryptor.BlockSize / 8));
                Array.Resize(ref iv, blocksize / 8);
                dataEncryptor.IV = iv;
                dataEncryptor.Key = keyArray;
                dataEncryptor.Padding = PaddingMode.PKCS7;
                dataEncryptor.Mode = CipherMode.CBC;

                return dataEncryptor.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public byte[] Decrypt(byte[] data, string key)
        {
            try
            {
                TripleDESCryptoServiceProvider dataEncryptor = new TripleDESCryptoServiceProvider();
                byte[] keyArray = ConvertStringToByteArray(key);

                byte[] iv = ConvertStringToByteArray(s_iv.Substring(0, dataEncryptor.BlockSize / 8));
                Array.Resize(ref iv, dataEncryptor.BlockSize / 8);
                dataEncryptor.IV = iv;
                dataEncryptor.Key = keyArray;
                dataEncryptor.Padding = PaddingMode.PKCS7;
                dataEncryptor.Mode = CipherMode.CBC;

                return dataEncryptor.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
            }
            catch (Exception)
            {
                // Every decrypt failure, such as a wrong key or bad padding, becomes this one
                // exception, while Encrypt lets its own exception through.
                throw new InvalidOperationException("Failed to decrypt data using the configured Data Encryption Key.");
            }
        }
    }
}
