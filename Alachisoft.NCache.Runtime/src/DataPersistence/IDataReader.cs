using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Runtime.DataPersistence
{
    /// <summary>
    /// Forward reader over the key-value pairs of a dataset; disposing it releases what it holds.
    /// </summary>
    public interface IDataReader<K, V> : IDisposable
    {
        KeyValuePair<K, V> Current { get; }

        bool MoveNext();

        void Reset();
    }
}
