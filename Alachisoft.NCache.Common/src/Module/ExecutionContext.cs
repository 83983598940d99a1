/*
 * Carries two settings for an operation to the node that runs it: whether a partial result is
 * acceptable, and the operation type. Serialize writes the flag as a bool and then the type as an
 * object. Deserialize reads them in that order and casts the object back to OperationType.
 */
using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Module
{
    [Serializable]
    public class ExecutionContext : ICompactSerializable
    {
        private bool _allowPartial;

        private OperationType _operationType;

        public ExecutionContext(bool allowPartial, OperationType operationType)
        {
            _allowPartial = allowPartial;
            _operationType = operationType;
        }

        public bool AllowPartialResult
        {
            get { return _allowPartial; }
            set { _allowPartial = value; }
        }
        /// <summary>
        /// Has no setter. After construction, only Deserialize can change the type.
        /// </summary>
        public OperationType OperationType
        {
            get { return _operationType; }
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_allowPartial);
            writer.WriteObject(_operationType);
        }

        public void Deserialize(CompactReader reader)
        {
            _allowPartial = reader.ReadBoolean();
            _operationType = (OperationType)reader.ReadObject();
        }
    }
}
