/*
 * Checks a license key by hashing everything before its last 20 characters with SHA-1. It then
 * compares the last 20 characters of the uppercase hex digest with the key's last 20 characters,
 * and any exception yields false.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Alachisoft.NCMonitor.Components.LicenseValidator
{
    internal class LicenseValidator
    {
        internal static bool VerifyLicenseNumber(string key)
        {

            try
            {
                // A null key, or one shorter than 20 characters, throws here, and the catch turns
                // that into false.
                string stringToDecrypt = key.Substring(0, key.Length - 20);
                string signString = key.Substring(key.Length - 20, 20);
                byte[] hash1 = ComputeHash(Encoding.Unicode.GetBytes(stringToDecrypt));
                StringBuilder sb = new StringBuilder();
                foreach (byte dataByte in hash1)
                    sb.Append(dataByte.ToString("X2"));

                string rec = sb.ToString();

                string hash;
                hash = rec;
                // SHA-1 gives 20 bytes, which is 40 hex digits; only the last 20 digits, from the
                // last 10 bytes, are compared, case-sensitively.
                if (hash.Substring(hash.Length - 20, 20) != signString)
                {
                    return false;
                }
            }
            catch (Exception exception)
            {
                return false;
            }

            return true;

        }

        static byte[] ComputeHash(byte[] data)
        {
            HashAlgorithm algorithm = HashAlgorithm.Create("SHA1");
            return algorithm.ComputeHash(data);
        }
    }
}
