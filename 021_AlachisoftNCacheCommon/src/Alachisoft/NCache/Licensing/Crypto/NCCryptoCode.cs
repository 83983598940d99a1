using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Licensing.Crypto
{
    /// <summary>
    /// Codec of the stored licence and activation records. The record format is not part of this
    /// source, so no record can be read or written: both directions refuse with a
    /// <see cref="LicensingException"/>, which callers report as a missing or corrupt activation.
    /// </summary>
    public static class NCCryptoCode
    {
        public static object Decode(string encoded)
        {
            throw new LicensingException("The licence record cannot be read by this build.");
        }

        public static string Encode(string text)
        {
            throw new LicensingException("The licence record cannot be written by this build.");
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
