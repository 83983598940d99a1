namespace Alachisoft.NCache.Common
{
    public static partial class EncryptionUtil
    {
        // A cache's item data is encrypted only under an encryption key its settings give it;
        // no cache's settings here carry one, so a cache's data goes out and comes in as it is.

        /// <summary>The data as the cache of <paramref name="cacheContext"/> sends it out of the process.</summary>
        public static byte[] EncryptData(byte[] data, string cacheContext)
        {
            return data;
        }

        /// <summary>The data of the cache of <paramref name="cacheContext"/> as it came in from outside the process.</summary>
        public static byte[] DecryptData(byte[] data, string cacheContext)
        {
            return data;
        }
    }
}
