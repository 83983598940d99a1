/*
 * Items a collection pointer walks for state transfer, sized by the value's Size, plus two bytes
 * per key character for dictionary pairs.
 */
using Alachisoft.NCache.Common.JSON;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections
{
    public class CollectionValue
    {
        public ExtendedJsonValueBase Value { get; set; }
    }

    public class DictionaryValue : CollectionValue
    {
        public string Key { get; set; }
    }
}
