using System.Collections;

namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>The query indexes of a cache, by the type they index.</summary>
    public class IndexManager
    {
        public IDictionary IndexMap { get; } = new Hashtable();
    }

    /// <summary>The index of one type's attributes.</summary>
    public class AttributeIndex
    {
        /// <summary>Whether a full-data client cache holds all the items of the type.</summary>
        public bool IsDataTypeSynced { get; set; }
    }
}
