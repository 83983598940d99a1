/*
 * Carries the result of checking whether two cluster splits can merge. It holds a mergeability
 * flag, a weighted score for each side, the merge lock in force, and the split managers on each
 * side, where the first one added to a side is that side's coordinator. The whole report is sent
 * as a compact-serialized object, so Serialize and Deserialize must keep the same field order.
 */
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Topologies.Clustered
{
    public class FeasibilityReport : ICompactSerializable
    {
        private IList<IClusterSplitManager> _ownSplitManagers = new List<IClusterSplitManager>();
        private IList<IClusterSplitManager> _otherSplitManagers = new List<IClusterSplitManager>();

        public FeasibilityReport()
        {
            // Both scores start at -1 rather than 0 until a caller assigns them.
            OwnWeightedScore = OtherWeightedScore = -1;
        }

        public bool IsMergable { get; set; }
        public double OwnWeightedScore { get; set; }
        public double OtherWeightedScore { get; set; }
        public MergeLock ActiveLock { get; set; }

        public IClusterSplitManager OwnCoordSplitManager
        {
            get
            {
                if (_ownSplitManagers.Count <= 0)
                {
                    return null;
                }

                return _ownSplitManagers[0];
            }

        }

        public IClusterSplitManager OtherCoordSplitManager
        {
            get
            {
                if (_otherSplitManagers.Count <= 0)
                {
                    return null;
                }

                return _otherSplitManagers[0];
            }
        }

        public IEnumerable<IClusterSplitManager> OwnSplitManagers { get { return _ownSplitManagers; } }

        public IEnumerable<IClusterSplitManager> OtherSplitManagers { get { return _otherSplitManagers; } }

        public void AddOwnSplitManager(IClusterSplitManager splitManager)
        {
            _ownSplitManagers.Add(splitManager);
        }

        public void AddOtherSplitManager(IClusterSplitManager splitManager)
        {
            _otherSplitManagers.Add(splitManager);
        }

        public void Deserialize(CompactReader reader)
        {
            IsMergable = reader.ReadBoolean();
            OwnWeightedScore = reader.ReadDouble();
            OtherWeightedScore = reader.ReadDouble();
            // The lock may be null. The "as" cast also yields null if the stream holds some other
            // type.
            ActiveLock = reader.ReadObject() as MergeLock;

            // Deserialize replaces both lists outright instead of appending to them.
            _ownSplitManagers = SerializationUtility.DeserializeList<IClusterSplitManager>(reader);
            _otherSplitManagers = SerializationUtility.DeserializeList<IClusterSplitManager>(reader);
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(IsMergable);
            writer.Write(OwnWeightedScore);
            writer.Write(OtherWeightedScore);
            writer.WriteObject(ActiveLock);

            SerializationUtility.SerializeList<IClusterSplitManager>(_ownSplitManagers, writer);
            SerializationUtility.SerializeList<IClusterSplitManager>(_otherSplitManagers, writer);
        }
    }
}
