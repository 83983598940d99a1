/*
 * Groups up to three optional sections for a cache item and writes them behind a single header
 * byte: query attributes, named tags and plain tags. Each section is a separate builder that holds
 * a reference back to this container. The builders share the container's type name and its string
 * byte-count cache, so a string that repeats across sections is measured once. Sections can be
 * built from a Hashtable, added one by one through the With methods, or read from a span.
 * Serialize and Deserialize both use the fixed order of header, type name, query, named tags,
 * tags, and the header bits decide which sections are present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Enum;

namespace Alachisoft.NCache.Runtime.BinaryProtocol.QueryInfo
{
    public class QueryInfoContainer
    {
        public static class Constants
        {
            public const string QueryInfo = "query-info";
            public const string NamedTagInfo = "named-tag-info";
            public const string TagInfo = "tag-info";

            public const string Type = "type";
            public const string NamedTagsList = "named-tags-list";
            public const string NamedTagsTypesList = "named-tags-types-list";
            public const string TagsList = "tags-list";
        }
        
        public static class Flags
        {
            /// <summary>
            /// Bit values in queryInfoHeader. Each one marks a section that follows the type name
            /// on the wire.
            /// </summary>
            public const byte QUERY_INFO = 0b0010;
            public const byte NAMED_TAG_INFO = 0b0100;
            public const byte TAG_INFO = 0b1000;
        }

        /// <summary>
        /// Zero means no sections. In that case Serialize writes only this byte, and Deserialize
        /// stops after reading it.
        /// </summary>
        public byte queryInfoHeader;

        private QueryInfoBuilder queryInfo;
        private NamedTagInfoBuilder namedTagInfo;
        private TagInfoBuilder tagInfo;
        private BinaryProtocolString typeName;
        
        /// <summary>
        /// Shared by all builders through GetByteCount, keyed by string content.
        /// </summary>
        private Dictionary<string, int> stringByteCounts = new();

        public IDictionary<string, int> ByteCountCache => stringByteCounts;

        public int TotalSize
        {
            get
            {
                // 1 byte for the header, plus the type name's byte count when it is set, plus the
                // Size of each section whose flag bit is set.
                int totalSize = 1 + (typeName?.TotalByteCount ?? 0);
                if (queryInfoHeader.IsSet(Flags.QUERY_INFO))
                    totalSize += queryInfo.Size;
                if (queryInfoHeader.IsSet(Flags.NAMED_TAG_INFO))
                    totalSize += namedTagInfo.Size;
                if (queryInfoHeader.IsSet(Flags.TAG_INFO))
                    totalSize += tagInfo.Size;
                return totalSize;
            }
        }

        public bool IsEmpty => queryInfo == null && namedTagInfo == null && tagInfo == null;

        public string TypeName => typeName?.StringValue;

        public QueryInfoContainer()
        {
        }

        /// <summary>
        /// A null table leaves the container empty. An empty or null type name is left unset, so a
        /// tag section's own "type" entry can still supply one through TrySetTypeName.
        /// </summary>
        public QueryInfoContainer(Hashtable hashtable, string typeName)
        {
            if (hashtable == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(typeName))
            {
                this.typeName = new BinaryProtocolString(typeName);
            }

            if (hashtable[Constants.QueryInfo] != null)
            {
                queryInfoHeader |= Flags.QUERY_INFO;
                queryInfo = new QueryInfoBuilder((Hashtable) hashtable[Constants.QueryInfo], this);
            }

            if (hashtable[Constants.TagInfo] != null)
            {
                queryInfoHeader |= Flags.TAG_INFO;
                tagInfo = new TagInfoBuilder((Hashtable) hashtable[Constants.TagInfo], this);
            }

            if (hashtable[Constants.NamedTagInfo] != null)
            {
                queryInfoHeader |= Flags.NAMED_TAG_INFO;
                namedTagInfo = new NamedTagInfoBuilder((Hashtable) hashtable[Constants.NamedTagInfo], this);
            }
        }

        public QueryInfoContainer(ref Span<byte> buffer)
        {
            Deserialize(ref buffer);
        }

        /// <summary>
        /// Each With method sets its flag, keeps the first type name given, and creates its builder
        /// once. Repeated calls return the same builder, and later type names are ignored.
        /// </summary>
        public QueryInfoBuilder WithQueryInfo(string typeName, int handleId)
        {
            queryInfoHeader |= Flags.QUERY_INFO;
            
            if (this.typeName == null)
            {
                this.typeName = new BinaryProtocolString(typeName);
                ByteCountCache[typeName] = this.typeName.ByteCount;
            }

            if (queryInfo == null)
            {
                queryInfo = new QueryInfoBuilder(handleId, this);
            }

            return queryInfo;
        }

        public NamedTagInfoBuilder WithNamedTagInfoBuilder(string typeName)
        {
            queryInfoHeader |= Flags.NAMED_TAG_INFO;
            if (this.typeName == null)
            {
                this.typeName = new BinaryProtocolString(typeName);
                ByteCountCache[typeName] = this.typeName.ByteCount;
            }

            if (namedTagInfo == null)
            {
                namedTagInfo = new NamedTagInfoBuilder(this);
            }

            return namedTagInfo;
        }

        public TagInfoBuilder WithTagInfo(string typeName)
        {
            queryInfoHeader |= Flags.TAG_INFO;
            if (this.typeName == null)
            {
                this.typeName = new BinaryProtocolString(typeName);
                ByteCountCache[typeName] = this.typeName.ByteCount;
            }

            if (tagInfo == null)
            {
                tagInfo = new TagInfoBuilder(this);
            }

            return tagInfo;
        }

        /// <summary>
        /// Null and empty strings count as 0 bytes and are not cached. Other strings are measured
        /// once, and later calls reuse the stored count.
        /// </summary>
        public int GetByteCount(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            int byteCount;
            if (!ByteCountCache.TryGetValue(str, out byteCount))
            {
                byteCount = BinaryProtocolUtils.GetByteCountUnsafe(str);
                ByteCountCache[str] = byteCount;
            }

            return byteCount;
        }

        /// <summary>
        /// Only the first type name is kept, and the result tells the caller whether this call set
        /// it.
        /// </summary>
        public bool TrySetTypeName(string typeName)
        {
            if (this.typeName != null)
                return false;
            this.typeName = new BinaryProtocolString(typeName);
            return true;
        }

        /// <summary>
        /// The header goes first so the reader knows which sections follow.
        /// </summary>
        public void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.Write(ref buffer, queryInfoHeader);
            if (queryInfoHeader == 0)
            {
                return;
            }

            // When any flag is set the type name is always written, so it must have been set by
            // then.
            BinaryProtocolUtils.WriteString(ref buffer, typeName.StringValue, typeName.ByteCount);
            if (queryInfoHeader.IsSet(Flags.QUERY_INFO))
            {
                queryInfo.Serialize(ref buffer);
            }

            if (queryInfoHeader.IsSet(Flags.NAMED_TAG_INFO))
            {
                namedTagInfo.Serialize(ref buffer);
            }

            if (queryInfoHeader.IsSet(Flags.TAG_INFO))
            {
                tagInfo.Serialize(ref buffer);
            }
        }

        /// <summary>
        /// Must read in exactly the order Serialize writes, because each builder continues from
        /// where the previous one stopped.
        /// </summary>
        public void Deserialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.ReadByte(ref buffer, out queryInfoHeader);
            if (queryInfoHeader == 0)
            {
                return;
            }

            string typeName;
            BinaryProtocolUtils.ReadString(ref buffer, out typeName);
            this.typeName = new BinaryProtocolString(typeName);

            if (queryInfoHeader.IsSet(Flags.QUERY_INFO))
            {
                queryInfo = new QueryInfoBuilder(ref buffer, this);
            }

            if (queryInfoHeader.IsSet(Flags.NAMED_TAG_INFO))
            {
                namedTagInfo = new NamedTagInfoBuilder(ref buffer, this);
            }

            if (queryInfoHeader.IsSet(Flags.TAG_INFO))
            {
                tagInfo = new TagInfoBuilder(ref buffer, this);
            }
        }

        /// <summary>
        /// Sections that were never created map to null under their keys, not left out.
        /// </summary>
        public Hashtable ToHashtable()
        {
            return new()
            {
                [Constants.QueryInfo] = queryInfo?.ToHashtable(),
                [Constants.NamedTagInfo] = namedTagInfo?.ToHashtable(),
                [Constants.TagInfo] = tagInfo?.ToHashtable()
            };
        }
    }
}
