/*
 * Serializes an array of strings as a 4-byte count followed by each string with a 4-byte length
 * prefix. The wire format implements IBinaryProtocolSerializable. Byte counts are cached per
 * string content, so sizing and writing measure each distinct string only once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Alachisoft.NCache.Runtime.BinaryProtocol
{
    internal class SizedStringCollection : IBinaryProtocolSerializable
    {
        private string[] strings;
        public string[] Strings => strings;
        private int totalByteCount;

        private IDictionary<string, int> byteCounts = new Dictionary<string, int>();

        public int TotalSize
        {
            get
            {
                // Recomputed from the current array on each read. For example, strings of 3 bytes
                // and null give 4 + 7 + 4 = 15, and a null array gives 4.
                totalByteCount = 4;
                for (int i = 0; i < strings?.Length; i++)
                {
                    totalByteCount += 4 + GetByteCount(strings[i]);
                }

                return totalByteCount;
            }
        }

        public SizedStringCollection(ref Span<byte> bytes)
        {
            Deserialize(ref bytes);
        }

        public SizedStringCollection()
        {
        }

        public void Deserialize(ref Span<byte> buffer)
        {
            int stringCount;
            BinaryProtocolUtils.ReadInt(ref buffer, out stringCount);
            // Negative counts and counts larger than the remaining bytes are rejected. Unlike the
            // tag builders, a count of zero still produces an empty array, not null.
            if (stringCount < 0 || stringCount > buffer.Length)
                throw new InvalidDataException($"String count '{stringCount}' is out of range.");
            strings = new string[stringCount];
            string str = null;
            for (int i = 0; i < stringCount; i++)
            {
                BinaryProtocolUtils.ReadString(ref buffer, out str);
                this.strings[i] = str;
            }
        }

        public void IncrementCollectionSize(string str)
        {
            totalByteCount += 4 /*StringSize*/ + GetByteCount(str);
        }

        /// <summary>
        /// Null and empty strings count as 0 bytes, so they still take their 4-byte length prefix
        /// in TotalSize.
        /// </summary>
        private int GetByteCount(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            int byteCount;
            if (!byteCounts.TryGetValue(str, out byteCount))
            {
                byteCount = byteCounts[str] = BinaryProtocolUtils.GetByteCountUnsafe(str);
            }

            return byteCount;
        }

        public void Serialize(ref Span<byte> buffer)
        {
            // A null array is written as a count of 0, which Deserialize reads back as an empty
            // array.
            int stringCount = strings?.Length ?? 0;
            BinaryProtocolUtils.Write(ref buffer, stringCount);
            for (int i = 0; i < stringCount; i++)
            {
                BinaryProtocolUtils.WriteString(ref buffer, strings[i], GetByteCount(strings[i]));
            }
        }

        public void SetCollection(string[] strs)
        {
            this.strings = strs;
        }
    }
}
