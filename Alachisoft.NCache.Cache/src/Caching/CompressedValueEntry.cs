using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// A value as it leaves the cache: the stored data with its flags and kind.
    /// </summary>
    public class CompressedValueEntry
    {
        public object Value { get; set; }

        public BitSet Flag { get; set; }

        public EntryType Type { get; set; }
    }
}
