/*
 * Holds one bridge instance's figures: queue capacity and count, cache count, start time and a
 * list of bridge nodes. It can copy itself and pass through compact serialization. Serialize and
 * Deserialize must keep the same order: name, nodes, capacity, start time, queue count, cache
 * count.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Bridging.Statistics
{
    [Serializable]
    public class BridgeStatistics : ICloneable, ICompactSerializable
    {
        private string _instanceName;
        private long _queueCacpactiy;
        private DateTime _upTime;
        private long _queueCount;
        private long _cacheCount;

        private ArrayList _bridgeNodes = new ArrayList();


        public BridgeStatistics(string instanceName)
        {
            _instanceName = instanceName;
            // The start time is local time, taken when the object is built.
            _upTime = DateTime.Now;
        }

        public string InstanceName
        {
            get { return _instanceName; }
        }

        public ArrayList BridgeNodes
        {
            get { return _bridgeNodes; }
            set { _bridgeNodes = value; }
        }

        public long QueueCapacity
        {
            get { return _queueCacpactiy; }
            set { _queueCacpactiy = value; }
        }

        public DateTime UpTime
        {
            get { return _upTime; }
            set { _upTime = value; }
        }

        public long QueueCount
        {
            get { return _queueCount; }
            set { _queueCount = value; }
        }

        public long CacheCount
        {
            get { return _cacheCount; }
            set { _cacheCount = value; }
        }

        #region ICloneable Members

        /// <summary>
        /// ArrayList.Clone copies only the list, so both objects share the same node entries.
        /// UpTime is overwritten so that the copy keeps the original start time rather than its own
        /// construction time.
        /// </summary>
        public object Clone()
        {
            BridgeStatistics bs = new BridgeStatistics(this.InstanceName);
            bs.BridgeNodes = (ArrayList)this.BridgeNodes.Clone();
            bs.QueueCapacity = this.QueueCapacity;
            bs.UpTime = this.UpTime;
            bs._queueCount = this._queueCount;
            bs._cacheCount = this._cacheCount;
            return bs;
        }

        #endregion

        #region ICompactSerializable Members

        public void Deserialize(CompactReader reader)
        {
            this._instanceName = (string)reader.ReadObject();
            // A stored null gives a null node list here, unlike the empty list a newly built
            // object starts with.
            this._bridgeNodes = (ArrayList)reader.ReadObject();
            this._queueCacpactiy = reader.ReadInt64();
            this._upTime = reader.ReadDateTime();
            this._queueCount = reader.ReadInt64();
            this._cacheCount = reader.ReadInt64();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(this._instanceName);
            writer.WriteObject(this._bridgeNodes);
            writer.Write(this._queueCacpactiy);
            writer.Write(this._upTime);
            writer.Write(this._queueCount);
            writer.Write(this._cacheCount);
        }
        #endregion
    }
}
