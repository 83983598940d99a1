using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Util
{
    public static partial class MiscUtil
    {
        /// <summary>Cache key of the dictionary in which the bridge keeps its queued keys.</summary>
        public const string SpecialBridgeDictionary = "__bridge_queue_keys__";

        /// <summary>The data type an entry of the given type holds; None for a plain item.</summary>
        public static DistributedDataType EntryTypeToDistributedDataType(EntryType type)
        {
            switch (type)
            {
                case EntryType.List: return DistributedDataType.List;
                case EntryType.Queue: return DistributedDataType.Queue;
                case EntryType.Set: return DistributedDataType.HashSet;
                case EntryType.Dictionary: return DistributedDataType.Dictionary;
                case EntryType.Counter: return DistributedDataType.Counter;
            }
            return DistributedDataType.None;
        }
    }
}
