/*
 * Converts between three namings of a data structure kind: the protocol command's type,
 * DistributedDataType and the stored item's ItemType. Each conversion is a plain switch. A kind
 * with no match falls to None, or to CACHEITEM when mapping to an item type, so ordinary items and
 * unmatched values end in the same result.
 */
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Util
{
    /// <summary>The data types as the client protocol names them, and back.</summary>
    public static partial class MiscUtil
    {
        public static DistributedDataType ProtoDataTypeToDistributedDataType(DataTypeManagementCommand.Type type)
        {
            switch (type)
            {
                case DataTypeManagementCommand.Type.List: return DistributedDataType.List;
                case DataTypeManagementCommand.Type.Queue: return DistributedDataType.Queue;
                case DataTypeManagementCommand.Type.Dictionary: return DistributedDataType.Dictionary;
                case DataTypeManagementCommand.Type.HashSet: return DistributedDataType.HashSet;
                case DataTypeManagementCommand.Type.Counter: return DistributedDataType.Counter;
            }
            // Any protocol type not listed above gives None.
            return DistributedDataType.None;
        }

        public static DistributedDataType ProtoCollectionTypeToDistributedDataType(DataTypeManagementCommand.Type type)
        {
            // Collection types and the counter map exactly as data types do, so this only
            // forwards.
            return ProtoDataTypeToDistributedDataType(type);
        }

        public static CacheItemType.ItemType DistributedDataTypeToItemType(DistributedDataType type)
        {
            switch (type)
            {
                case DistributedDataType.List: return CacheItemType.ItemType.LIST;
                case DistributedDataType.Queue: return CacheItemType.ItemType.QUEUE;
                // HashSet is stored under the SET item type, and ItemTypeToDistributedDataType
                // pairs SET back with HashSet.
                case DistributedDataType.HashSet: return CacheItemType.ItemType.SET;
                case DistributedDataType.Dictionary: return CacheItemType.ItemType.DICTIONARY;
                case DistributedDataType.Counter: return CacheItemType.ItemType.COUNTER;
            }
            // None, and any kind not listed, becomes a plain cache item.
            return CacheItemType.ItemType.CACHEITEM;
        }

        public static DistributedDataType ItemTypeToDistributedDataType(CacheItemType.ItemType type)
        {
            switch (type)
            {
                case CacheItemType.ItemType.LIST: return DistributedDataType.List;
                case CacheItemType.ItemType.QUEUE: return DistributedDataType.Queue;
                case CacheItemType.ItemType.SET: return DistributedDataType.HashSet;
                case CacheItemType.ItemType.DICTIONARY: return DistributedDataType.Dictionary;
                case CacheItemType.ItemType.COUNTER: return DistributedDataType.Counter;
            }
            // CACHEITEM and any other item type give None, so a round trip of a plain item ends at
            // None.
            return DistributedDataType.None;
        }

        public static KeyValuePairedEnumerationFilter GetKeyValuePairedEnumerationFilter(int filter)
        {
            // This is a plain cast with no range check: an integer that matches no member still
            // yields that unnamed value of the enum.
            return (KeyValuePairedEnumerationFilter)filter;
        }
    }
}
