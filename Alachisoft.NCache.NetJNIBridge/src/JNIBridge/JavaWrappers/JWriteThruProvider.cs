/*
 * Adapts a Java write-through provider, named at runtime, to the .NET IWriteThruProvider
 * interface. The constructor loads the class, resolves its init, write and close methods, and
 * holds one Java instance through a global reference. Init passes startup parameters, the write
 * methods convert .NET operations into Java operation objects and convert the Java results back,
 * and Dispose calls close and releases the global reference. The serialization context given to
 * the constructor is passed into each cache item built by the single and batch writes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataSource;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.NetJNIBridge.JavaWrappers;
using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers
{
    public class JWriteThruProvider : JObject, IWriteThruProvider
    {
        private string _serializationContext;
        private JClass _writeThruProvider;

        private JConstructor _ctr;
        private JMethod _start;
        private JMethod _writeToDataSource;
        private JMethod _writeCollectionToDataSource;
        private JMethod _writeDataTypeToDataSource;
        private JMethod _stop;

        public JWriteThruProvider(string classname,string serializationContext)
        {
            _serializationContext = serializationContext;
            // JNI class lookup expects internal names with slashes, so a name such as
            // com.example.MyProvider becomes com/example/MyProvider.
            classname = classname.Replace(".", "/");
            _writeThruProvider = JClass.ForName(classname);

            _ctr = _writeThruProvider.GetConstructor();
            _start = _writeThruProvider.GetMethod("init", "(Ljava/util/Map;Ljava/lang/String;)V");
            _writeToDataSource = _writeThruProvider.GetMethod("writeToDataSource", "(Lcom/alachisoft/ncache/runtime/datasourceprovider/WriteOperation;)Lcom/alachisoft/ncache/runtime/datasourceprovider/OperationResult;");
            // Both write overloads share the Java name writeToDataSource and are told apart only
            // by their signatures; the collection variant takes and returns a
            // java.util.Collection.
            _writeCollectionToDataSource = _writeThruProvider.GetMethod("writeToDataSource", "(Ljava/util/Collection;)Ljava/util/Collection;");
            _writeDataTypeToDataSource = _writeThruProvider.GetMethod("writeDataStructureToDataSource", "(Ljava/util/Collection;)Ljava/util/Collection;");
            _stop = _writeThruProvider.GetMethod("close", "()V");

            // Creates the Java provider through its no-argument constructor; a zero handle means
            // construction failed, and CheckAndThrow surfaces the pending Java exception.
            Handle = NewObject(_ctr.DeclaringClass.Handle, _ctr.Handle, null);

            if (Handle == IntPtr.Zero)
                JThrowable.CheckAndThrow();
            IntPtr localRef = Handle;

            // A local reference is only valid within the current native frame, so it is promoted
            // to a global reference that survives across later calls, and the local one is deleted
            // to free its slot.
            Handle = NewGlobalRef(Handle);
            DeleteLocalRef(localRef);

            // The method handles and this instance are all flagged AvoidDelete; the instance's
            // global reference is instead released explicitly in Dispose.
            _ctr.AvoidDelete = true;
            _start.AvoidDelete = true;
            _writeToDataSource.AvoidDelete = true;
            _writeCollectionToDataSource.AvoidDelete = true;
            _writeDataTypeToDataSource.AvoidDelete = true;
            _stop.AvoidDelete = true;
            AvoidDelete = true;
        }

        /// <summary>
        /// Keys and values are turned into Java strings with ToString, so a null value throws; a
        /// null dictionary sends an empty map rather than null.
        /// </summary>
        public void Init(IDictionary startupparams, string cacheId)
        {
            JHashMap startupParam = new JHashMap();
            if (startupparams != null)
            {
                IDictionaryEnumerator enumerator = startupparams.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    startupParam.Put(new JUTFString(enumerator.Key.ToString()), new JUTFString(enumerator.Value.ToString()));
                }
            }
            _start.CallVoid(this,
               new object[]
               {
                    startupParam,
                    new JUTFString(cacheId)
               });
        }

        /// <summary>
        /// close is called before the global reference is deleted, since the Java call needs the
        /// reference still valid.
        /// </summary>
        public void Dispose()
        {
            _stop.CallVoid(this);
            JObject.DeleteGlobalRef(this.Handle);
        }

        /// <summary>
        /// Copies key, retry count, item and operation type into a new Java WriteOperation; the
        /// item's value is wrapped together with the serialization context and its serialization
        /// flags. A null Java result leaves the returned OperationResult null.
        /// </summary>
        public OperationResult WriteToDataSource(WriteOperation operation)
        {
            OperationResult operationResult = null;
            JWriteOperation jWriteOp = new JWriteOperation();

            jWriteOp.SetKey(operation.Key);
            jWriteOp.SetRetryCount(operation.RetryCount);
            BitSet bitset = GetBitSet(operation.ProviderItem);
            JWriteThruProviderCacheItem providerCacheItem = new JWriteThruProviderCacheItem(operation.ProviderItem.GetValue<Object>(), this._serializationContext, bitset);
            jWriteOp.SetProviderCacheItem(operation.ProviderItem, providerCacheItem);
            jWriteOp.SetOperationType(operation.OperationType);
            JObject mapping = _writeToDataSource.CallObject(this, new Object[] { jWriteOp });
            if (mapping != null)
            {
                DotNetJavaUtility.GetOperationResultForCacheItem(new JOperationResult(mapping), out operationResult);
            }

            return operationResult;
        }

        /// <summary>
        /// Builds one Java list so the whole batch goes through a single Java call. Results are
        /// added in the Java collection's iteration order and are not matched back to inputs by
        /// key; a null Java result gives an empty list, not null.
        /// </summary>
        public ICollection<OperationResult> WriteToDataSource(ICollection<WriteOperation> operations)
        {
            ICollection<OperationResult> operationResults = new List<OperationResult>();
            JArrayList list = new JArrayList();
            foreach (WriteOperation operation in operations)
            {
                JWriteOperation jWriteOp = new JWriteOperation();
                jWriteOp.SetKey(operation.Key);
                jWriteOp.SetRetryCount(operation.RetryCount);
                BitSet bitset = GetBitSet(operation.ProviderItem);
                JWriteThruProviderCacheItem providerCacheItem =
                    new JWriteThruProviderCacheItem(operation.ProviderItem.GetValue<Object>(),
                                                    this._serializationContext, bitset);
                jWriteOp.SetProviderCacheItem(operation.ProviderItem, providerCacheItem);
                jWriteOp.SetOperationType(operation.OperationType);
                list.Add(jWriteOp);
            }

            JObject jOperationResults = _writeCollectionToDataSource.CallObject(this, list);
            if (jOperationResults != null)
            {
                JArrayList jOperationResultList = new JArrayList(jOperationResults);
                JIterator iterator = jOperationResultList.Iterator();

                while (iterator.HasNext())
                {
                    OperationResult result;
                    DotNetJavaUtility.GetOperationResultForCacheItem(new JOperationResult(iterator.Next()), out result);
                    operationResults.Add(result);
                }
            }
            return operationResults;
        }

        /// <summary>
        /// Data structure writes go to writeDataStructureToDataSource. Each ProviderItem is cast to
        /// ProviderDataTypeItem&lt;object&gt;, so an item of any other type throws
        /// InvalidCastException before anything reaches Java; results are converted with the data
        /// type variant of the result helper.
        /// </summary>
        public ICollection<OperationResult> WriteToDataSource(ICollection<DataTypeWriteOperation> operations)
        {
            ICollection<OperationResult> operationResults = new List<OperationResult>();
            JArrayList list = new JArrayList();
            foreach (DataTypeWriteOperation operation in operations)
            {
                JDataTypeWriteOperation jWriteOp = new JDataTypeWriteOperation();
                jWriteOp.SetKey(operation.Key);
                jWriteOp.SetRetryCount(operation.RetryCount);
                jWriteOp.SetProviderDatatypeItem((ProviderDataTypeItem<object>)operation.ProviderItem);
                jWriteOp.SetOperationType(operation.OperationType);
                list.Add(jWriteOp);
            }

            JObject jOperationResults = _writeDataTypeToDataSource.CallObject(this, list);
            if (jOperationResults != null)
            {
                JArrayList jOperationResultList = new JArrayList(jOperationResults);
                JIterator iterator = jOperationResultList.Iterator();

                while (iterator.HasNext())
                {
                    OperationResult result;
                    DotNetJavaUtility.GetOperationResultForDataType(new JOperationResult(iterator.Next()), out result);
                    operationResults.Add(result);
                }
            }
            return operationResults;
        }

        /// <summary>
        /// Items implementing IProviderItemSerializationFlag supply their flags; any other item
        /// yields null, which is passed on to the cache item wrapper.
        /// </summary>
        private BitSet GetBitSet(ProviderCacheItem providerCacheItem)
        {
            IProviderItemSerializationFlag serializationFlag = providerCacheItem as IProviderItemSerializationFlag;
            if (serializationFlag != null)
            {
                return serializationFlag.Flags;
            }
            return null;
        }
    }
}
