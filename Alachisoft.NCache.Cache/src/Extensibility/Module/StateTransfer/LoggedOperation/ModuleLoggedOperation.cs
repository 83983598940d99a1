/*
 * Logged operation that wraps one ModuleOperation and is tagged
 * LoggedOperationType.ModuleOperation; its serialized form is just that single object.
 */
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.LoggedOperations;

namespace Alachisoft.NCache.Extensibility.Module.StateTransfer.LoggedOperation
{
    public class ModuleLoggedOperation : LoggedOperationBase
    {
        public ModuleOperation Operation { get; set; }

        public override LoggedOperationType OperationType => LoggedOperationType.ModuleOperation;

        public override void Deserialize(Runtime.Serialization.IO.CompactReader reader)
        {
            Operation = reader.ReadObject() as ModuleOperation;
        }

        public override void Serialize(Runtime.Serialization.IO.CompactWriter writer)
        {
            writer.WriteObject(Operation);
        }
    }
}
