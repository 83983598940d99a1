/*
 * Wraps a Java provider item for distributed data structures, exposing its data, counter and
 * structure type to .NET through JNI. The handles are resolved once in the static constructor.
 * Getters return Java values with null or fixed defaults, and setters convert .NET values before
 * calling Java.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.NetJNIBridge.Util;
using Alachisoft.NCache.Runtime.Caching;
using System;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    public class JProviderDataTypeItem : JObject
    {
        private static readonly JClass _providerDataTypeItem = JClass.ForName("com/alachisoft/ncache/runtime/datasourceprovider/ProviderDataStructureItem");

        private static readonly JConstructor _ctr;

        private static readonly JMethod _getData, _getCounter, _getDistributedDataType,
                                    _setData, _setDataInternal, _setCounter, _setDistributedDataType;

        static JProviderDataTypeItem()
        {
            _ctr = _providerDataTypeItem.GetConstructor("(Ljava/lang/Object;)V");

            _getData = _providerDataTypeItem.GetMethod("getData", "()Ljava/lang/Object;");
            _getCounter = _providerDataTypeItem.GetMethod("getCounter", "()J");
            _getDistributedDataType = _providerDataTypeItem.GetMethod("getType", "()Lcom/alachisoft/ncache/runtime/datasourceprovider/DistributedDataStructureType;");

            _setData = _providerDataTypeItem.GetMethod("setData", "(Ljava/lang/Object;)V");
            _setDataInternal = _providerDataTypeItem.GetMethod("setDataInternal", "(Ljava/lang/Object;)V");
            _setCounter = _providerDataTypeItem.GetMethod("setCounter", "(J)V");
            _setDistributedDataType = _providerDataTypeItem.GetMethod("setType", "(Lcom/alachisoft/ncache/runtime/datasourceprovider/DistributedDataStructureType;)V");
        }

        /// <summary>
        /// The Java constructor takes an Object argument, so a newly built JObject is passed as the
        /// initial data.
        /// </summary>
        public JProviderDataTypeItem()
            : base(_ctr, new object[] { new JObject() })
        {

        }

        public JProviderDataTypeItem(JObject other) : base(other) { }

        public JObject GetData()
        {
            JObject data = _getData.CallObject(this);
            if (data == null)
                return null;

            return data;
        }

        /// <summary>
        /// The "J" descriptor means the Java method returns a 64-bit long, read here with CallLong.
        /// </summary>
        public long GetCounter()
        {
            return _getCounter.CallLong(this);
        }

        /// <summary>
        /// Converts the Java enum to an int through JEnumUtil. If Java returns null, the method
        /// returns 1 instead.
        /// </summary>
        public int GetDistributedDataType()
        {
            JObject jDataType = _getDistributedDataType.CallObject(this);

            if (jDataType != null)
                return JEnumUtil.GetDataStructureTypeValue(jDataType);

            return 1;
        }

        /// <summary>
        /// Null data makes no call and leaves the existing data in place. Non-null data goes
        /// through the Java setDataInternal method, not setData.
        /// </summary>
        public void SetData(object data)
        {
            if (data != null)
                _setDataInternal.CallVoid(this, data);
        }

        public void SetCounter(long value)
        {
            _setCounter.CallVoid(this, value);
        }

        /// <summary>
        /// JEnumUtil converts the .NET enum to its Java enum counterpart before the call.
        /// </summary>
        public void SetDistributedDataType(DistributedDataType type)
        {
            _setDistributedDataType.CallVoid(this, JEnumUtil.GetDataStructureType(type));
        }
    }
}
