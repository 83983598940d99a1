/*
 * Creates or wraps a Java WriteOperation and moves its fields between .NET and Java. Strings go
 * through JUTFString, the operation type goes through JEnumUtil as an int, and the item goes
 * through JProviderCacheItem. Setting the item first copies the .NET item's shared attributes onto
 * the Java item via JProviderItemBase.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.NetJNIBridge.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    /// <summary>
    /// Wraps a Java WriteOperation: the key, retry count, operation type and item a Java
    /// write-through provider writes.
    /// </summary>
    public class JWriteOperation : JObject
    {
        static readonly JClass _jWriteOperation = JClass.ForName("com/alachisoft/ncache/runtime/datasourceprovider/WriteOperation");
        static readonly JConstructor _ctr = _jWriteOperation.GetConstructor();
        static readonly JMethod _getKey = _jWriteOperation.GetMethod("getKey", "()Ljava/lang/String;");
        static readonly JMethod _getRetryCount = _jWriteOperation.GetMethod("getRetryCount", "()I");
        static readonly JMethod _getOperationType = _jWriteOperation.GetMethod("getOperationType", "()Lcom/alachisoft/ncache/runtime/datasourceprovider/WriteOperationType;");
        static readonly JMethod _getProviderItem = _jWriteOperation.GetMethod("getProviderItem", "()Lcom/alachisoft/ncache/runtime/datasourceprovider/ProviderCacheItem;");
        static readonly JMethod _setKey = _jWriteOperation.GetMethod("setKey", "(Ljava/lang/String;)V");
        static readonly JMethod _setRetryCount = _jWriteOperation.GetMethod("setRetryCount", "(I)V");
        static readonly JMethod _setOperationType = _jWriteOperation.GetMethod("setOperationType", "(Lcom/alachisoft/ncache/runtime/datasourceprovider/WriteOperationType;)V");
        static readonly JMethod _setProviderItem = _jWriteOperation.GetMethod("setProviderItem", "(Lcom/alachisoft/ncache/runtime/datasourceprovider/ProviderCacheItem;)V");

        public JWriteOperation() : base(_ctr)
        {
        }

        public JWriteOperation(JObject other) : base(other)
        {
        }

        public string GetKey()
        {
            JObject key = _getKey.CallObject(this);
            return key == null ? null : JUTFString.toString(key);
        }

        public int GetRetryCount()
        {
            return _getRetryCount.CallInt(this);
        }

        public int GetOperationType()
        {
            JObject type = _getOperationType.CallObject(this);
            // A Java null type maps to 0, which cannot be told apart from the enum member numbered
            // 0.
            return type == null ? 0 : JEnumUtil.GetWriteOperationTypeValue(type);
        }

        public JProviderCacheItem GetProviderCacheItem()
        {
            JObject item = _getProviderItem.CallObject(this);
            // Returns null when no item is set; otherwise the reference is wrapped, not converted.
            return item == null ? null : new JProviderCacheItem(item);
        }

        public void SetKey(string key)
        {
            // The key is wrapped with no null branch, unlike GetKey's handling of a Java null.
            _setKey.CallVoid(this, new JUTFString(key));
        }

        public void SetRetryCount(int count)
        {
            // The int goes as a Java primitive, matching the (I)V signature.
            _setRetryCount.CallVoid(this, count);
        }

        public void SetOperationType(WriteOperationType type)
        {
            // The .NET enum is turned into its Java enum object by number through JEnumUtil.
            _setOperationType.CallVoid(this, JEnumUtil.GetWriteOperationType(type));
        }

        /// <summary>
        /// Copies the .NET item's group, tags, expiration and the rest onto the Java item, then
        /// sets it on the operation.
        /// </summary>
        public void SetProviderCacheItem(ProviderCacheItem item, JProviderCacheItem jItem)
        {
            // With a null .NET item nothing is copied, and jItem is still set on the operation as
            // given.
            if (item != null)
                DotNetJavaUtility.ConvertProviderItemBaseToJProviderItemBase(item, new JProviderItemBase(jItem));
            // The copy runs before this call, so the item's attributes are already in place when
            // the operation receives it.
            _setProviderItem.CallVoid(this, jItem);
        }
    }
}
