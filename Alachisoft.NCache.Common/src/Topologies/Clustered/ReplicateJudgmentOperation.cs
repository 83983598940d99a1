/*
 * Wraps a merge judgment with an operation type so both can be sent as one compact-serialized
 * message. The enum is written as its int value and cast back on read.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
namespace Alachisoft.NCache.Common.Topologies.Clustered
    {
        public class ReplicateJudgmentOperation : ICompactSerializable
    {
        public MergeJudgment MergeJudgment { get; set;}

        public OperationType OperationType { get; set;}

        public void Deserialize(CompactReader reader)
        {
            this.MergeJudgment = reader.ReadObject() as MergeJudgment;
            this.OperationType = (OperationType)reader.ReadInt32();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(this.MergeJudgment);
            writer.Write((int)this.OperationType);
        }
    }
    }
