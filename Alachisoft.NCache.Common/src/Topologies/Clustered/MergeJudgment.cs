/*
 * Records the outcome of a merge decision between cluster splits: which split managers won and
 * which lost, each side's score, whether this node is on the winning side, and the merge lock the
 * decision belongs to. The first manager on each side is that side's coordinator. Two judgments
 * count as equal when their lock and both scores match. Serialization carries AmIWinner, the
 * scores, the lock and both manager lists. IsSuccessfull and CancelTokenSource stay local.
 */
using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCache.Common.Topologies.Clustered
{
    public class MergeJudgment : ICompactSerializable
    {
        private List<IClusterSplitManager> _winnerSplitManagers = new List<IClusterSplitManager>();
        private List<IClusterSplitManager> _loserSplitManagers = new List<IClusterSplitManager>();

        public MergeJudgment()
        {
            WinnerScore = LoserScore = -1;
        }

        public bool IsSuccessfull { get; set; }
        public bool AmIWinner { get; set; }
        public double LoserScore { get; set; }
        public double WinnerScore { get; set; }
        public MergeLock ActiveLock { get; set; }
        public CancellationTokenSource CancelTokenSource { get; set; }


        public IClusterSplitManager WinnerCoordSplitManager
        {
            get
            {
                if (_winnerSplitManagers.Count <= 0)
                {
                    return null;
                }

                return _winnerSplitManagers[0];
            }
        }

        public IClusterSplitManager LoserCoordSplitManager
        {
            get
            {
                if (_loserSplitManagers.Count <= 0)
                {
                    return null;
                }

                return _loserSplitManagers[0];
            }
        }
        
        public IEnumerable<IClusterSplitManager> WinnerClusterSplitManagers { get { return _winnerSplitManagers; } }
        public IEnumerable<IClusterSplitManager> LoserClusterSplitManagers { get { return _loserSplitManagers; } }

        public void AddWinnerSplitManagers(IEnumerable<IClusterSplitManager> winners)
        {
            _winnerSplitManagers.AddRange(winners);
        }

        public void AddLoserSplitManagers(IEnumerable<IClusterSplitManager> loser)
        {
            _loserSplitManagers.AddRange(loser);
        }

        /// <summary>
        /// AmIWinner, IsSuccessfull and the manager lists are ignored here. Scores are compared as
        /// exact doubles, so 0.5 and 0.5000001 are different.
        /// </summary>
        public override bool Equals(object obj)
        {
            MergeJudgment other = obj as MergeJudgment;
            if (other == null)
                return false;
            if (!object.Equals(ActiveLock, other.ActiveLock))
                return false;
            else if (LoserScore != other.LoserScore)
                return false;
            else if (WinnerScore != other.WinnerScore)
                return false;
            return true;
        }

        /// <summary>
        /// Hashing only the lock keeps this consistent with Equals, because equal judgments always
        /// have equal locks. With no lock the hash is 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (ActiveLock == null)
                return 0;
            return ActiveLock.GetHashCode();
        }

        public void Deserialize(CompactReader reader)
        {
            // The read order must match Serialize: flag, winner score, loser score, lock, winners,
            // losers.
            AmIWinner = reader.ReadBoolean();
            WinnerScore = reader.ReadDouble();
            LoserScore = reader.ReadDouble();
            ActiveLock = reader.ReadObject() as MergeLock;

            _winnerSplitManagers = SerializationUtility.DeserializeList<IClusterSplitManager>(reader);
            _loserSplitManagers = SerializationUtility.DeserializeList<IClusterSplitManager>(reader);
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(AmIWinner);
            writer.Write(WinnerScore);
            writer.Write(LoserScore);
            writer.WriteObject(ActiveLock);

            SerializationUtility.SerializeList<IClusterSplitManager>(_winnerSplitManagers, writer);
            SerializationUtility.SerializeList<IClusterSplitManager>(_loserSplitManagers, writer);
        }
    }
}
