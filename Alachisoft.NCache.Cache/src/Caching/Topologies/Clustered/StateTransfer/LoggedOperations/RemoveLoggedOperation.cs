/*
 * Carries only the key of an item removed from a bucket during its transfer; the member taking the
 * bucket over removes that key from its internal cache, ignoring locks.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.LoggedOperations
{
    /// <summary>An item removed from a bucket while the bucket's items went to another member.</summary>
    public class RemoveLoggedOperation : ICompactSerializable
    {
        public RemoveLoggedOperation()
        {
        }

        public RemoveLoggedOperation(object key)
        {
            Key = key;
        }

        public object Key { get; private set; }

        public void Deserialize(CompactReader reader)
        {
            Key = reader.ReadObject();
        }

        public void Serialize(CompactWriter writer)
        {
            // The key is the only value written, so Deserialize reads back exactly one object.
            writer.WriteObject(Key);
        }
    }
}
