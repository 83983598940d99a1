using System.IO;
using System.IO.Compression;

namespace Alachisoft.NCache.Common
{
    public static partial class CompressionUtil
    {
        /// <summary>
        /// The buffer deflated, with the flag marking it compressed, when it is longer than
        /// <paramref name="threshold"/> bytes; else the buffer as it is.
        /// </summary>
        public static byte[] Compress(byte[] buffer, ref BitSet flag, long threshold)
        {
            if (buffer == null || buffer.Length <= threshold)
                return buffer;

            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(output, CompressionLevel.Fastest))
                    zip.Write(buffer, 0, buffer.Length);
                if (flag == null)
                    flag = new BitSet();
                flag.SetBit(CompressedBit);
                return output.ToArray();
            }
        }
    }
}
