/*
 * Wraps one module operation object together with a flag marking it as a replication operation,
 * for transfer between nodes. The operation is written with WriteObject, so its runtime type must
 * be one the compact serializer can handle.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Module
{
    public class ModuleOperationContext : ICompactSerializable
    {
        private object _operation;

        private bool _isReplicationOperation;


        public bool IsReplicationOperation
        {
            get { return _isReplicationOperation; }
            set { _isReplicationOperation = value; }
        }


        public object Operation
        {
            get { return _operation; }
            set { _operation = value; }
        }


        /// <summary>
        /// Reads in the same order Serialize writes: the operation object first, then the flag.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            Operation = reader.ReadObject();
            IsReplicationOperation = reader.ReadBoolean();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Operation);
            writer.Write(IsReplicationOperation);
        }
    }
}
