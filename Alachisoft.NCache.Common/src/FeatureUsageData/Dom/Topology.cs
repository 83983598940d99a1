using System;
namespace Alachisoft.NCache.Common.FeatureUsageData.Dom
{
    /// <summary>
    /// Usage record for a cache topology; the name, cache count, largest cluster size and store
    /// type are bound to configuration attributes and carried through compact serialization.
    /// </summary>
    [Serializable]
    public class Topology : ICloneable,
        Runtime.Serialization.ICompactSerializable
    {
        private string _name;

        private int _noOfCaches;

        private int _maxClusterSize;

        private string _storeType;
        public Topology()
        {
        }

        [Configuration.ConfigurationAttribute("name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [Configuration.ConfigurationAttribute("store-type")]
        public string StoreType
        {
            get { return _storeType; }
            set { _storeType = value; }
        }


        [Configuration.ConfigurationAttribute("no-of-caches")]
        public int NoOfCaches
        {
            get { return _noOfCaches; }
            set { _noOfCaches = value; }
        }

        [Configuration.ConfigurationAttribute("max-cluster-size")]
        public int MaxClusterSize
        {
            get { return _maxClusterSize; }
            set { _maxClusterSize = value; }
        }


        /// <summary>
        /// Shallow copy; strings are immutable, so the clone shares no mutable state with the
        /// source.
        /// </summary>
        public object Clone()
        {
            return new Topology()
            {
                Name = Name,
                NoOfCaches = NoOfCaches,
                MaxClusterSize = MaxClusterSize,
                StoreType = StoreType
            };
        }

        /// <summary>
        /// Deserializes state of <see cref="Topology"/>
        /// </summary>
        /// <param name="reader"><see cref="CompactReader"/> containing serialized state</param>
        public void Deserialize(Runtime.Serialization.IO.CompactReader reader)
        {
            // Fields are read back in the same order Serialize writes them; reordering either side
            // breaks existing payloads.
            _name = reader.ReadObject() as string;
            _noOfCaches = (int)reader.ReadObject();
            _maxClusterSize = (int)reader.ReadObject();
            _storeType = reader.ReadObject() as string;
        }

        /// <summary>
        /// Serializes state of <see cref="Topology"/>
        /// </summary>
        /// <param name="writer"><see cref="CompactWriter"/> writer for serialization</param>
        public void Serialize(Runtime.Serialization.IO.CompactWriter writer)
        {
            writer.WriteObject(_name);
            // The integers are written with WriteObject and read back with ReadObject, so the two
            // sides must agree on how a boxed int is encoded.
            writer.WriteObject(_noOfCaches);
            writer.WriteObject(_maxClusterSize);
            writer.WriteObject(_storeType);
        }
    }
}
