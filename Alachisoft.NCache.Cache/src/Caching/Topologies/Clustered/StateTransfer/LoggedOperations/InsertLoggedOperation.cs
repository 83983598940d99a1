/*
 * Carries a key and its cache entry from a bucket's log to the member taking the bucket over,
 * where the entry is inserted under that key, ignoring locks.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.LoggedOperations
{
    /// <summary>An item added or changed in a bucket while the bucket's items went to another member.</summary>
    public class InsertLoggedOperation : ICompactSerializable
    {
        public InsertLoggedOperation()
        {
        }

        public InsertLoggedOperation(object key, CacheEntry entry)
        {
            Key = key;
            Entry = entry;
        }

        public object Key { get; private set; }

        public CacheEntry Entry { get; private set; }

        public void Deserialize(CompactReader reader)
        {
            Key = reader.ReadObject();
            // Anything read back that is not a CacheEntry leaves Entry null.
            Entry = reader.ReadObject() as CacheEntry;
        }

        public void Serialize(CompactWriter writer)
        {
            // Key is written before entry, and Deserialize reads them back in that same order.
            writer.WriteObject(Key);
            writer.WriteObject(Entry);
        }
    }
}
