using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.DataTypes.Operations
{
    /// <summary>
    /// A data type operation on its way to the node that holds the data type, with the code of
    /// the call to make there and the operation's context.
    /// </summary>
    public abstract class ClusterDataTypesOperationBase : ICompactSerializable
    {
        protected byte _opCode;

        protected ClusterDataTypesOperationBase()
        {
        }

        protected ClusterDataTypesOperationBase(DataTypesOperationBase operation, OperationContext context)
        {
            Operation = operation;
            Context = context;
        }

        public DataTypesOperationBase Operation { get; private set; }

        public OperationContext Context { get; internal set; }

        public void Deserialize(CompactReader reader)
        {
            _opCode = reader.ReadByte();
            Operation = reader.ReadObject() as DataTypesOperationBase;
            Context = reader.ReadObject() as OperationContext;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_opCode);
            writer.WriteObject(Operation);
            writer.WriteObject(Context);
        }
    }
}
