using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.LoggedOperations
{
    /// <summary>A change made to a data type in a bucket while the bucket's items went to another member.</summary>
    public class CollectionLoggedOperation : ICompactSerializable
    {
        public CollectionLoggedOperation()
        {
        }

        public CollectionLoggedOperation(ClusterDataTypesOperationBase operation)
        {
            Operation = operation;
        }

        public ClusterDataTypesOperationBase Operation { get; private set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Operation);
        }

        public void Deserialize(CompactReader reader)
        {
            Operation = reader.ReadObject() as ClusterDataTypesOperationBase;
        }
    }
}
