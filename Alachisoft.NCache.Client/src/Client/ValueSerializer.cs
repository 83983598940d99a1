using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.Client
{
    /// <summary>
    /// The bytes a value is stored as. Byte arrays and strings (as UTF-8) are stored as they are,
    /// flagged binary (strings flagged as such too), so every client of the cache (RESP ones too) reads the same bytes; other
    /// values are stored in the compact format.
    /// </summary>
    internal static class ValueSerializer
    {
        internal const byte BinaryFlag = 128;

        /// <summary>Set beside <see cref="BinaryFlag"/> when the bytes are a string's UTF-8.</summary>
        internal const byte StringFlag = 64;

        public static byte[] Serialize(object value, string cacheName, out byte flag)
        {
            flag = BinaryFlag;
            if (value is byte[] bytes) return bytes;
            if (value is string text)
            {
                flag |= StringFlag;
                return Encoding.UTF8.GetBytes(text);
            }
            flag = 0;
            return CompactBinaryFormatter.ToByteBuffer(value, cacheName);
        }

        public static T Deserialize<T>(IList<byte[]> data, int flag, string cacheName)
        {
            byte[] bytes = Join(data);
            if ((flag & BinaryFlag) == BinaryFlag)
            {
                if (typeof(T) == typeof(string) || (typeof(T) == typeof(object) && (flag & StringFlag) == StringFlag))
                    return (T)(object)Encoding.UTF8.GetString(bytes);
                // A number or other simple value stored as its text (over RESP, or by a Java provider).
                if (typeof(T) != typeof(object) && typeof(T) != typeof(byte[]) && typeof(IConvertible).IsAssignableFrom(typeof(T)))
                    return (T)Convert.ChangeType(Encoding.UTF8.GetString(bytes), typeof(T), CultureInfo.InvariantCulture);
                return (T)(object)bytes;
            }
            return (T)CompactBinaryFormatter.FromByteBuffer(bytes, cacheName);
        }

        internal static byte[] Join(IList<byte[]> data)
        {
            if (data.Count == 1) return data[0];
            List<byte> joined = new List<byte>();
            foreach (byte[] chunk in data) joined.AddRange(chunk);
            return joined.ToArray();
        }
    }
}
