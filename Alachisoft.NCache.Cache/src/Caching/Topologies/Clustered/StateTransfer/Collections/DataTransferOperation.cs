using System.Collections;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections
{
    /// <summary>
    /// A batch of a collection's items carried to another node; each item is a CollectionValue,
    /// or a DictionaryValue for dictionaries.
    /// </summary>
    public class DataTransferOperation
    {
        /// <summary>The data type the items belong to.</summary>
        public string Key { get; set; }

        public IList Data { get; set; }

        /// <summary>The bytes the items take.</summary>
        public int Size { get; set; }
    }
}
