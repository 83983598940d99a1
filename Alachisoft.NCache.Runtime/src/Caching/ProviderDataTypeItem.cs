using System;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// A distributed data type (list, queue, set, dictionary or counter) a provider loads or
    /// writes: its content, or its value for a counter.
    /// </summary>
    [Serializable]
    public class ProviderDataTypeItem<T> : ProviderItemBase
    {
        public ProviderDataTypeItem(T data)
        {
            Data = data;
        }

        public T Data { get; set; }

        public long Counter { get; set; }

        public DistributedDataType Type { get; set; }
    }
}
