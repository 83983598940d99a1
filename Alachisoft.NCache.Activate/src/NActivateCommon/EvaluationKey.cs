using System;
using System.Diagnostics;
using System.Linq;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Licensing.Crypto;

namespace Alachisoft.NCache.NActivateCommon
{
    public static class EvaluationKey
    {
        /// <summary>
        /// Reads the registered email from an NActivate evaluation key.
        /// Returns null if the key is null/blank, cannot be decoded, or has a malformed email.
        /// </summary>
        public static string GetEmail(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;

            try
            {
                // The decoded text is colon-separated and the email is taken from the second
                // field, so at least two fields are required.
                string[] segments = NCCryptoCode.Decode(key.Trim()).ToString().Split(':');
                if (segments.Length < 2 || string.IsNullOrWhiteSpace(segments[1]))
                    return null;

                string email = segments[1].Trim();
                // IndexOf returns -1 when '@' is missing and 0 when it comes first, so both are
                // rejected; any control or non-ASCII character also rejects the address.
                if (email.IndexOf('@') <= 0 || email.Any(c => char.IsControl(c) || c > 127))
                    return null;

                return email;
            }
            catch (Exception)
            {
                // Decode or format failures surface as null, the same result as a malformed key.
                return null;
            }
        }

        /// <summary>
        /// Checks whether the product file version is compatible with the version encoded in the key.
        /// A key version 6.2.7 matches product versions 6.2.7, 6.2.7.1, 6.2.7.2, etc.
        /// </summary>
        public static bool IsVersionCompatible(string keyVersion)
        {
            if (string.IsNullOrWhiteSpace(keyVersion))
                return false;

            keyVersion = keyVersion.Trim();
            // Key version must be at least 3 parts (6.2.7): major, minor, and build
            if (keyVersion.Split('.').Length < 3)
                return false;

            string productFileVersion = ProductFileVersion;
            if (string.IsNullOrWhiteSpace(productFileVersion))
                return false;

            return productFileVersion.Trim().StartsWith(keyVersion, StringComparison.OrdinalIgnoreCase);
        }

        public static string ProductFileVersion
        {
            get
            {
                try
                {
                    // Reads the file version of the assembly holding the Monitoring Version type.
                    return FileVersionInfo.GetVersionInfo(typeof(Alachisoft.NCache.Common.Monitoring.Version).Assembly.Location).FileVersion;
                }
                catch (Exception)
                {
                    // Leave the version unset when the product assembly version cannot be determined.
                    return null;
                }
            }
        }
    }
}
