using System.IO;
using System.IO.Compression;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// Inflates values stored compressed (flag bit 2 marks them).
    /// </summary>
    public static partial class CompressionUtil
    {
        private const byte CompressedBit = 2;

        public static byte[] Decompress(byte[] buffer)
        {
            using (MemoryStream input = new MemoryStream(buffer))
            using (GZipStream zip = new GZipStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                zip.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>The buffer inflated when the flag marks it compressed, else as it is.</summary>
        public static byte[] Decompress(byte[] buffer, BitSet flag)
        {
            if (buffer == null || flag == null || !flag.IsAnyBitSet(CompressedBit))
                return buffer;
            return Decompress(buffer);
        }
    }
}
