/*
 * Holds named tags, a map from key to a typed value, for a QueryInfoContainer and writes them to
 * or reads them from a span. It keeps two parallel tables, the values and a type name per key,
 * along with a separate key-to-BinaryProtocolDataType map. The running Size is built up by
 * AddNamedTagDataType. Key and string byte counts come from the parent container's shared cache.
 * Serialize needs each key in the value table to have been registered through AddNamedTagDataType
 * first, or the dataTypes lookup throws KeyNotFoundException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Alachisoft.NCache.Runtime.Enum;

namespace Alachisoft.NCache.Runtime.BinaryProtocol.QueryInfo
{
    public class NamedTagInfoBuilder
    {
        private Hashtable namedTagsList;
        private Hashtable namedTagsTypesList;
        private QueryInfoContainer parent;

        public int Size => totalSize;

        /// <summary>
        /// Records the wire type for each key. Serialize looks values up here, and Dictionary.Add
        /// throws on a duplicate key.
        /// </summary>
        private IDictionary<string, BinaryProtocolDataType> dataTypes =
            new Dictionary<string, BinaryProtocolDataType>();

        /// <summary>
        /// Starts at the 4-byte tag count. Each AddNamedTagDataType call adds that entry's bytes.
        /// </summary>
        private int totalSize =
            4 /*NamedTagsCount*/
            ;

        /// <summary>
        /// The type table holds type names as strings, which are turned into wire types for sizing.
        /// The "type" entry is offered to the parent and is kept only if no type name is set yet.
        /// </summary>
        public NamedTagInfoBuilder(Hashtable namedTagInfo, QueryInfoContainer parent)
        {
            this.parent = parent;
            namedTagsList = (Hashtable) namedTagInfo["named-tags-list"];
            namedTagsTypesList = (Hashtable) namedTagInfo["named-tags-types-list"];
            foreach (DictionaryEntry kvp in namedTagsList)
            {
                AddNamedTagDataType((string) kvp.Key, kvp.Value,
                    ((string) namedTagsTypesList[kvp.Key]).GetBinaryProtocolDataType());
            }

            this.parent.TrySetTypeName((string) namedTagInfo["type"]);
        }

        public NamedTagInfoBuilder(QueryInfoContainer parent)
        {
            this.parent = parent;
        }

        public NamedTagInfoBuilder(ref Span<byte> buffer, QueryInfoContainer parent)
        {
            this.parent = parent;
            Deserialize(ref buffer);
        }

        /// <summary>
        /// Adds 6 fixed bytes per entry plus the key's bytes, then the value payload. A string adds
        /// 4 plus its bytes, and Null adds nothing. For example, a 3-byte key with a 5-byte string
        /// gives 6 + 3 + 4 + 5 = 18.
        /// </summary>
        public void AddNamedTagDataType(string key, object value, BinaryProtocolDataType dataType)
        {
            totalSize +=
                6 /*KeyLength + ValueLength*/ +
                parent.GetByteCount(key);
            if (dataType == BinaryProtocolDataType.String)
            {
                totalSize += 4 /*StringLength*/ + parent.GetByteCount((string) value);
            }
            else if (dataType != BinaryProtocolDataType.Null)
            {
                totalSize += dataType.GetByteSize();
            }

            dataTypes.Add(key, dataType);
        }

        /// <summary>
        /// Only stores the tables. Sizes and wire types must still be added through
        /// AddNamedTagDataType for each key.
        /// </summary>
        public void AddNamedTagTables(Hashtable namedTagsList, Hashtable namedTagsTypesList)
        {
            this.namedTagsList = namedTagsList;
            this.namedTagsTypesList = namedTagsTypesList;
        }

        public void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.Write(ref buffer, namedTagsList.Count);
            string key = null;
            foreach (DictionaryEntry entry in namedTagsList)
            {
                key = (string) entry.Key;
                BinaryProtocolUtils.WriteString(ref buffer, key, parent.GetByteCount(key));
                BinaryProtocolDataType dataType = dataTypes[key];
                BinaryProtocolUtils.WriteObject(ref buffer, entry.Value, dataType);
            }
        }

        public void Deserialize(ref Span<byte> buffer)
        {
            int namedTagsCount;
            BinaryProtocolUtils.ReadInt(ref buffer, out namedTagsCount);
            // Negative counts and counts larger than the remaining bytes are rejected before
            // tables of that capacity are allocated. A count of zero leaves both tables null.
            if (namedTagsCount < 0 || namedTagsCount > buffer.Length)
                throw new InvalidDataException($"Named tags count '{namedTagsCount}' is out of range.");
            if (namedTagsCount == 0)
                return;
            namedTagsList = new(namedTagsCount);
            namedTagsTypesList = new(namedTagsCount);
            string key;
            object value;
            BinaryProtocolDataType dataType;
            for (int i = 0; i < namedTagsCount; i++)
            {
                BinaryProtocolUtils.ReadString(ref buffer, out key);
                value = BinaryProtocolUtils.ReadObject(ref buffer, out dataType, -1);
                namedTagsList.Add(key, value);
                // The type table stores the CLR full type name of each value read, matching the
                // string form used by the table constructor.
                namedTagsTypesList.Add(key, dataType.GetTypeInstance().FullName);
            }
        }

        internal Hashtable ToHashtable()
        {
            return new()
            {
                ["type"] = parent.TypeName,
                ["named-tags-list"] = namedTagsList,
                ["named-tags-types-list"] = namedTagsTypesList
            };
        }
    }
}
