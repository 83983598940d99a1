using System;
using System.Collections;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.NetJNIBridge.Util;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Caching;

using System.Linq;


using Alachisoft.NCache.JNIBridge.Util;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    /// <summary>
    /// Wraps a Java DataStructureWriteOperation used for write-behind of data-structure changes,
    /// with its key, retry count, operation type and item.
    /// </summary>
    public class JDataTypeWriteOperation : JObject
    {
        static readonly JClass _jDataTypeWriteOperation = JClass.ForName("com/alachisoft/ncache/runtime/datasourceprovider/DataStructureWriteOperation");
        static readonly JConstructor _ctr = _jDataTypeWriteOperation.GetConstructor();

        private static readonly JMethod _getDataTypeItem = _jDataTypeWriteOperation.GetMethod("getProviderItem", "()Lcom/alachisoft/ncache/runtime/datasourceprovider/ProviderDataStructureItem;");
        private static readonly JMethod _getOperationType = _jDataTypeWriteOperation.GetMethod("getOperationType", "()Lcom/alachisoft/ncache/runtime/datasourceprovider/DataStructureOperationType;");
        private static readonly JMethod _getDataStructureType = _jDataTypeWriteOperation.GetMethod("getDataType", "()Lcom/alachisoft/ncache/runtime/datasourceprovider/DistributedDataStructureType;");
        private static readonly JMethod _setProviderItem = _jDataTypeWriteOperation.GetMethod("setProviderItem", "(Lcom/alachisoft/ncache/runtime/datasourceprovider/ProviderDataStructureItem;)V");
        private static readonly JMethod _setOperationType = _jDataTypeWriteOperation.GetMethod("setOperationType", "(Lcom/alachisoft/ncache/runtime/datasourceprovider/DataStructureOperationType;)V");


        private static readonly JMethod _getKey = _jDataTypeWriteOperation.GetMethod("getKey", "()Ljava/lang/String;");
        private static readonly JMethod _getRetryCount = _jDataTypeWriteOperation.GetMethod("getRetryCount", "()I");
        private static readonly JMethod _setKey = _jDataTypeWriteOperation.GetMethod("setKey", "(Ljava/lang/String;)V");
        private static readonly JMethod _setRetryCount = _jDataTypeWriteOperation.GetMethod("setRetryCount", "(I)V");


        public JDataTypeWriteOperation()
            : base(_ctr)
        {
        }

        /// <summary>
        /// Wraps an existing Java operation rather than building a new one.
        /// </summary>
        public JDataTypeWriteOperation(JObject other)
            : base(other)
        {
        }

        /// <summary>
        /// Get operation type
        /// </summary>
        /// <returns> int value of the operation type</returns>
        public int GetOperationType()
        {
            // The as JObject cast turns a non-JObject result into null, which takes the fallback
            // below.
            JObject type = _getOperationType.CallObject(this);
            if (type != null)
            {
                return JEnumUtil.GetDataTypeWriteOperationTypeValue(type);
            }
            // 0 is returned for a missing type and cannot be told apart from an enum whose value
            // is 0.
            return 0;
        }

        /// <summary>
        /// Get the datatype item
        /// </summary>
        /// <returns></returns>
        public JProviderDataTypeItem GetDataTypeItem()
        {
            JObject jItem = _getDataTypeItem.CallObject(this);
            if (jItem != null)
            {
                return new JProviderDataTypeItem(jItem);
            }
            return null;
        }
        /// <summary>
        /// set the provider collection item.
        /// </summary>
        /// <param name="providerItem"></param>
        internal void SetProviderDatatypeItem(ProviderDataTypeItem<object> providerItem)
        {
            // A null item is ignored, and the Java operation keeps whatever item it had before.
            if (providerItem != null)
            {
               JWriteThruProviderDataTypeItem jProviderDataTypeItem = null;

                ///create a generic wrapper for counter value.
                if (providerItem.Type == DistributedDataType.Counter)
                {
                    jProviderDataTypeItem = new JWriteThruProviderDataTypeItem(providerItem.Counter);
                }
                /// create a generic wrapper for DictionaryEntry
                else if (providerItem.Data is DictionaryEntry)
                {
                    jProviderDataTypeItem = new JWriteThruProviderDataTypeItem(JDataTypeUtil.GetMapEntry((DictionaryEntry)providerItem.Data), providerItem.Type);
                }
                /// create a generic wrapper for normal objects.
                else
                {
                    jProviderDataTypeItem = new JWriteThruProviderDataTypeItem(providerItem.Data, providerItem.Type);
                }

                /// Convert all data from the base item into Jobject of JProvider item base type.
                DotNetJavaUtility.ConvertProviderItemBaseToJProviderItemBase(providerItem, new JProviderItemBase(jProviderDataTypeItem));

                /// Call the underlying function to set the Provider Item.
                _setProviderItem.CallVoid(this, new object[] { jProviderDataTypeItem });
            }
        }

        /// <summary>
        /// Set Operation Type
        /// </summary>
        /// <param name="operationType"></param>
        internal void SetOperationType(DatastructureOperationType operationType)
        {
             // A .NET value with no Java counterpart makes GetDataTypeWriteOperationType return
             // null, and null is passed straight to setOperationType.
             _setOperationType.CallVoid(this, new object[] { JEnumUtil.GetDataTypeWriteOperationType(operationType) });
        }

        /// <summary>
        /// Get Distributed Datatype;
        /// </summary>
        /// <returns></returns>
        internal DistributedDataType GetDistributedDataType()
        {
            JObject distributedDatatype = _getDataStructureType.CallObject(this);
            if (distributedDatatype == null)
            {
                return DistributedDataType.None;
            }
            // The int passes through a byte cast, so a Java value above 255 wraps around instead
            // of failing.
            return (DistributedDataType)(byte)JEnumUtil.GetDataStructureTypeValue(distributedDatatype);
        }

        /// <summary>
        /// Get the key of the object following the bulk operation
        /// </summary>
        /// <returns>string key</returns>
        public string GetKey()
        {
            // The Java String comes back as a raw JObject and is decoded through JUTFString.
            JObject key = _getKey.CallObject(this);
            if (key == null)
            {
                return null;
            }
            return JUTFString.toString(key);
        }

        /// <summary>
        /// Get the retry count of the object that is failed to persist.
        /// </summary>
        /// <returns> int retry count</returns>
        public int GetRetryCount()
        {
            return _getRetryCount.CallInt(this);
        }

        /// <summary>
        /// Set write behind key
        /// </summary>
        /// <param name="key">key</param>
        public void SetKey(string key)
        {
            // A null key is ignored, so the earlier key remains.
            if (key != null)
            {
                 _setKey.CallVoid(this, new object[]{new JUTFString(key)});
            }
        }

        /// <summary>
        /// Set the retry count
        /// </summary>
        /// <param name="count">int count for number of retries</param>
        public void SetRetryCount(int count)
        {
            _setRetryCount.CallVoid(this, new object[] { count });
        }
    }
}
