using Alachisoft.NCache.Common.DataTypes;

namespace Alachisoft.NCache.Caching.DataTypes.Operations
{
    /// <summary>
    /// A data type operation on its way to the node that holds the data type.
    /// </summary>
    public abstract class ClusterDataTypesOperationBase
    {
        protected ClusterDataTypesOperationBase(DataTypesOperationBase operation, OperationContext context)
        {
            Operation = operation;
            Context = context;
        }

        public DataTypesOperationBase Operation { get; private set; }

        public OperationContext Context { get; private set; }
    }
}
