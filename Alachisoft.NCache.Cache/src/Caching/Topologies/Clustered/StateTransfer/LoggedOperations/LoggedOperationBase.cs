using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.LoggedOperations
{
    /// <summary>What a logged operation replays on the member that takes a bucket over.</summary>
    public enum LoggedOperationType
    {
        ModuleOperation
    }

    /// <summary>An operation logged on a bucket while the bucket goes to another member, replayed there afterwards.</summary>
    public abstract class LoggedOperationBase : ICompactSerializable
    {
        public abstract LoggedOperationType OperationType { get; }

        public abstract void Deserialize(CompactReader reader);

        public abstract void Serialize(CompactWriter writer);
    }
}
