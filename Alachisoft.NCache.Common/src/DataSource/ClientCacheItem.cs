using System;
using System.Collections;

namespace Alachisoft.NCache.Common.DataSource
{
    /// <summary>
    /// A value travelling between a client cache and the cache behind it, with the query
    /// information, flags and type name that go with it.
    /// </summary>
    [Serializable]
    public class ClientCacheItem
    {
        public object Value { get; set; }

        public Hashtable QueryInfo { get; set; }

        public BitSet Flags { get; set; }

        public string GroupDataType { get; set; }
    }
}
