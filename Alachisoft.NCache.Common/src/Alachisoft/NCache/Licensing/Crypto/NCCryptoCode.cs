using System;
using System.Text;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Licensing.Crypto
{
    /// <summary>
    /// Codec of the stored licence and activation records. The stored record format is not part of
    /// this source, so no record can be read: decoding refuses with a <see cref="LicensingException"/>,
    /// which callers report as a missing or corrupt activation. Encoding only packs the text of a
    /// request for the licence service (base64 of its UTF-8 bytes).
    /// </summary>
    public static class NCCryptoCode
    {
        public static object Decode(string encoded)
        {
            throw new LicensingException("The licence record cannot be read by this build.");
        }

        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        /// <summary>Codec of the evaluation stub's data area; refuses like the record codec.</summary>
        public static void EncryptDecryptBytes(byte[] data, int length, int offset)
        {
            throw new LicensingException("The evaluation data cannot be read or written by this build.");
        }

        /// <summary>Fill of a new evaluation stub's data area; refuses like the record codec.</summary>
        public static void Scramble(byte[] data, int offset, int size)
        {
            throw new LicensingException("The evaluation data cannot be written by this build.");
        }
    }
}
