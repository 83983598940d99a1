using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    /// <summary>
    /// The Java ProviderDataStructureItem handed to a Java write-through provider: a counter
    /// value, or the data of a list, queue, set or dictionary change.
    /// </summary>
    public class JWriteThruProviderDataTypeItem : JProviderDataTypeItem
    {
        public JWriteThruProviderDataTypeItem(long counter)
        {
            SetCounter(counter);
            SetDistributedDataType(DistributedDataType.Counter);
        }

        public JWriteThruProviderDataTypeItem(object data, DistributedDataType type)
        {
            SetData(data);
            SetDistributedDataType(type);
        }
    }
}
