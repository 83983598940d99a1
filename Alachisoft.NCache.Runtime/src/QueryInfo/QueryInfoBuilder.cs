/*
 * Holds one query handle with its list of attribute values for a QueryInfoContainer, and writes it
 * to or reads it from a span. Size starts at 8 bytes for the handle and the value count, and grows
 * through IncrementByteCount. IncrementByteCount also appends to dataTypes, a list parallel to the
 * attribute list by index. Serialize writes each attribute with the type at the same index, so
 * both lists need one entry per value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Alachisoft.NCache.Runtime.Enum;

namespace Alachisoft.NCache.Runtime.BinaryProtocol.QueryInfo
{
    public class QueryInfoBuilder
    {
        private int handle;
        private ArrayList attributeList;
        private List<BinaryProtocolDataType> dataTypes;
        private QueryInfoContainer parent;

        public int Size => byteCount;

        private int byteCount =
            4 + /*HandleId*/
            4 /*AttributeValuesCount*/;

        /// <summary>
        /// Only the first entry of the table is used: its key is the int handle and its value is
        /// the attribute list. Every non-null attribute is sized from its runtime type.
        /// </summary>
        public QueryInfoBuilder(Hashtable table, QueryInfoContainer parent)
        {
            this.parent = parent;
            IDictionaryEnumerator enumerator = table.GetEnumerator();
            enumerator.MoveNext();
            DictionaryEntry entry = ((DictionaryEntry) enumerator.Current);

            handle = (int) entry.Key;
            attributeList = (ArrayList) entry.Value;
            dataTypes = new List<BinaryProtocolDataType>();
            if (attributeList != null)
            {
                foreach (object value in attributeList)
                {
                    IncrementByteCount(value, value.GetBinaryProtocolDataType());
                }
            }
        }

        public QueryInfoBuilder(int handleId, QueryInfoContainer parent)
        {
            this.handle = handleId;
            this.attributeList = null;
            dataTypes = new List<BinaryProtocolDataType>();
            this.parent = parent;
        }

        public QueryInfoBuilder(ref Span<byte> buffer, QueryInfoContainer parent)
        {
            this.parent = parent;
            Deserialize(ref buffer);
        }

        /// <summary>
        /// Adds 2 bytes per value plus its payload. A string adds 4 plus its bytes, and Null adds
        /// nothing. For example, the string "ab" measured at 2 bytes adds 2 + 4 + 2 = 8.
        /// </summary>
        public void IncrementByteCount(object value, BinaryProtocolDataType dataType)
        {
            byteCount += 2 /*KeyLength + ValueLength*/;
            if (dataType == BinaryProtocolDataType.String)
            {
                byteCount += 4 /*StringLength*/ + parent.GetByteCount((string) value);
            }
            else if (dataType != BinaryProtocolDataType.Null)
            {
                byteCount += dataType.GetByteSize();
            }

            dataTypes.Add(dataType);
        }

        public void AddAttributeValues(ArrayList attributes)
        {
            attributeList = attributes;
        }

        /// <summary>
        /// Returns the builder's own attribute list, so changes to the returned list also change
        /// what this builder serializes.
        /// </summary>
        public static explicit operator ArrayList(QueryInfoBuilder info)
        {
            return info.attributeList;
        }

        /// <summary>
        /// Layout is the handle, then the value count, then each value. A null attribute list
        /// writes a count of 0 and no values.
        /// </summary>
        public void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.Write(ref buffer, handle);
            var count = attributeList?.Count ?? 0;
            BinaryProtocolUtils.Write(ref buffer, attributeList?.Count ?? 0);
            for (int i = 0; i < count; i++)
            {
                BinaryProtocolUtils.WriteObject(ref buffer, attributeList?[i], dataTypes[i]);
            }
        }

        public void Deserialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.ReadInt(ref buffer, out handle);
            int attributeValuesCount;
            BinaryProtocolUtils.ReadInt(ref buffer, out attributeValuesCount);
            // Negative counts and counts beyond the remaining bytes are rejected. A count of zero
            // leaves attributeList null.
            if (attributeValuesCount < 0 || attributeValuesCount > buffer.Length)
                throw new InvalidDataException($"Attribute values count '{attributeValuesCount}' is out of range.");
            if (attributeValuesCount == 0)
                return;
            attributeList = new(attributeValuesCount);
            object value = null;
            for (int i = 0; i < attributeValuesCount; i++)
            {
                BinaryProtocolDataType dataType;
                value = BinaryProtocolUtils.ReadObject(ref buffer, out dataType, this.byteCount);
                attributeList.Add(value);
            }
        }

        public Hashtable ToHashtable()
        {
            return new Hashtable() { [handle] = attributeList };
        }
    }
}
