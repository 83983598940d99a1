using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.DataTypes.IdempotentOperations
{
    /// <summary>
    /// A change made to a data type, recorded with the entry version it was made on, so that
    /// replicas and the persistence store can apply it exactly once.
    /// </summary>
    public abstract class IdempotentOperationBase : ICompactSerializable
    {
        protected IdempotentOperationBase(int version, DataTypesOperationBase dataTypeOp, OperationContext context)
        {
            Version = version;
            DataTypeOp = dataTypeOp;
            Context = context;
        }

        public int Version { get; private set; }

        public DataTypesOperationBase DataTypeOp { get; private set; }

        public OperationContext Context { get; private set; }

        public bool HasExternalDependency { get; set; }

        public abstract IdempotentOpType OperationType { get; }

        public virtual void Deserialize(CompactReader reader)
        {
            Version = reader.ReadInt32();
            DataTypeOp = (DataTypesOperationBase)reader.ReadObject();
            Context = (OperationContext)reader.ReadObject();
            HasExternalDependency = reader.ReadBoolean();
        }

        public virtual void Serialize(CompactWriter writer)
        {
            writer.Write(Version);
            writer.WriteObject(DataTypeOp);
            writer.WriteObject(Context);
            writer.Write(HasExternalDependency);
        }
    }
}
