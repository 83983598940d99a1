/*
 * Exposes a Java read-through provider class to .NET as an IReadThruProvider over JNI. The
 * constructor resolves the Java class and looks up init, both loadFromSource overloads,
 * loadDataStructureFromSource and close by signature. It keeps one Java instance behind a global
 * reference. Init forwards parameters and the cache id to the Java init, and each load call
 * converts the Java ProviderCacheItem or ProviderDataStructureItem it receives into the .NET type,
 * copying metadata through DotNetJavaUtility. Dispose calls close, then frees the reference.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.JNIBridge.Net.JavaWrappers
{
	public class JReadThruProvider : JObject, IReadThruProvider
	{
		private JClass _readThruProvider;
		private JConstructor _ctr;
		private JMethod _start, _loadFromSource, _loadhashFromSource,_loadDataTypeFromSource,_stop;

		public JReadThruProvider(string className)
		{
			// Dotted names are turned into the slash form JNI expects, e.g. "a.b.Reader" becomes
			// "a/b/Reader".
			className = className.Replace(".", "/");
			_readThruProvider = Alachisoft.NCache.JNIBridge.Net.JClass.ForName(className);
			_ctr = this._readThruProvider.GetConstructor();
			this._start = this._readThruProvider.GetMethod("init", "(Ljava/util/Map;Ljava/lang/String;)V");
			this._loadFromSource = this._readThruProvider.GetMethod("loadFromSource", "(Ljava/lang/String;)Lcom/alachisoft/ncache/runtime/datasourceprovider/ProviderCacheItem;");
			// Same Java name as the previous lookup; the JNI signature selects the overload that
			// takes a Collection and returns a Map.
			this._loadhashFromSource = this._readThruProvider.GetMethod("loadFromSource", "(Ljava/util/Collection;)Ljava/util/Map;");
            this._loadDataTypeFromSource = _readThruProvider.GetMethod("loadDataStructureFromSource", "(Ljava/lang/String;Lcom/alachisoft/ncache/runtime/datasourceprovider/DistributedDataStructureType;)Lcom/alachisoft/ncache/runtime/datasourceprovider/ProviderDataStructureItem;");
            this._stop = this._readThruProvider.GetMethod("close", "()V");

            // Any failure while creating the Java instance is rethrown to the caller.
            try
			{
				Handle = JObject.NewObject(_ctr.DeclaringClass.Handle, _ctr.Handle);
				if (Handle == IntPtr.Zero)
				{
					Alachisoft.NCache.JNIBridge.Net.JThrowable.CheckAndThrow();
				}
				IntPtr deleteRef = Handle;
				// Promotes the local reference so the instance outlives the constructor's JNI
				// frame; the local one is then released.
				Handle = Alachisoft.NCache.JNIBridge.Net.JObject.NewGlobalRef(Handle);
				Alachisoft.NCache.JNIBridge.Net.JObject.DeleteLocalRef(deleteRef);
				_ctr.AvoidDelete = true;
				this._start.AvoidDelete = true;
				this._loadFromSource.AvoidDelete = true;
				this._loadhashFromSource.AvoidDelete = true;
                this._loadDataTypeFromSource.AvoidDelete = true;
                this._stop.AvoidDelete = true;
				AvoidDelete = true;
			}
			catch (Exception)
			{
				throw;
			}
		}

		public void Init(IDictionary startupparams, string cacheId)
		{
			JHashMap parameterMap = new JHashMap();
			// A null dictionary still calls init with an empty map; keys and values are passed as
			// strings via ToString.
			if (startupparams != null)
			{
				System.Collections.IDictionaryEnumerator enumerator = startupparams.GetEnumerator();

				while (enumerator.MoveNext())
				{
					parameterMap.Put(new JUTFString(enumerator.Key.ToString()), new JUTFString(enumerator.Value.ToString()));
				}
			}
			this._start.CallVoid(this, parameterMap, new JUTFString(cacheId));
		}

		public ProviderCacheItem LoadFromSource(string key)
		{
			ProviderCacheItem item = null;
			JObject jProviderItemBase = _loadFromSource.CallObject(this, new JUTFString(key));
			// Returns null when Java returns nothing or the item's value is null; otherwise the
			// value is the payload and ConvertJProviderItemBaseToProviderItemBase copies the other
			// fields.
			if(jProviderItemBase != null)
			{
                JProviderCacheItem jCacheItem = new JProviderCacheItem(jProviderItemBase);
				if(jCacheItem.GetValue() != null)
				{
					item = new ProviderCacheItem(jCacheItem.GetValue());
					DotNetJavaUtility.ConvertJProviderItemBaseToProviderItemBase(new NetJNIBridge.JavaWrappers.JProviderItemBase(jCacheItem), item);
                }
			}
			return item;
		}

        public IDictionary<string, ProviderCacheItem> LoadFromSource(ICollection<string> keys)
        {
            System.Collections.Generic.Dictionary<string, ProviderCacheItem> loadedEntries = new System.Collections.Generic.Dictionary<string, ProviderCacheItem>();
            // Keys go to Java as an ArrayList; the result comes back as a map from key to
            // ProviderCacheItem.
            Alachisoft.NCache.NetJNIBridge.Net.JArrayList arrList = DotNetJavaUtility.ConvertCollectionToJArrayList(keys);
            JHashMap map =  _loadhashFromSource.CallHashMap(this, arrList);
            // A null map or key set yields null rather than an empty dictionary.
            if (map == null)
                return null;

            JSet keySet = map.KeySet();
            if (keySet == null)
                return null;

            JIterator iterator = keySet.Iterator();
            while (iterator.HasNext())
            {
                JObject key = iterator.Next();
               
                JProviderCacheItem cacheItem = new JProviderCacheItem(map.Get(key));
                JObject value = cacheItem.GetValue();

                // Entries with a null value are left out, so the result can hold fewer keys than
                // were requested.
                if (value != null)
                {
                    ProviderCacheItem item = new ProviderCacheItem(value);
                    DotNetJavaUtility.ConvertJProviderItemBaseToProviderItemBase(new NetJNIBridge.JavaWrappers.JProviderItemBase(cacheItem), item);
                    loadedEntries.Add(JUTFString.toString(key), item);
                }
            }

            return loadedEntries;
        }

        public ProviderDataTypeItem<IEnumerable> LoadDataTypeFromSource(string name, DistributedDataType dataType)
        {
            // Always returned; when Java gives back nothing, Data stays null and no metadata is
            // copied.
            ProviderDataTypeItem<IEnumerable> loadedDataItem = new ProviderDataTypeItem<IEnumerable>(null);
            // Translates the .NET enum into the matching Java DistributedDataStructureType value
            // passed as the second argument.
            JObject distType = Alachisoft.NCache.NetJNIBridge.Util.JEnumUtil.GetDataStructureType(dataType);
            JObject jProviderItemBase = _loadDataTypeFromSource.CallObject(this, new JUTFString(name), distType);
            if (jProviderItemBase != null)
            {
                NetJNIBridge.JavaWrappers.JProviderDataTypeItem jCacheItem = new NetJNIBridge.JavaWrappers.JProviderDataTypeItem(jProviderItemBase);
                JObject jvalue = jCacheItem.GetData();
                if (jvalue != null)
                {
                    IEnumerable value = null;
                    // List, Queue and Set share one list conversion that is told the type;
                    // Dictionary uses the map conversion; any other type leaves value null.
                    switch (dataType)
                    {
                        case DistributedDataType.List:
                        case DistributedDataType.Queue:
                        case DistributedDataType.Set:
                            DotNetJavaUtility.ConvertJListToIEnumerable(jvalue, out value, dataType);
                            break;
                        case DistributedDataType.Dictionary:
                            DotNetJavaUtility.ConvertJHashMapToIEnumerable(jvalue, out value);
                            break;
                    }
                    loadedDataItem.Data = value; 
                }
                else if(dataType == DistributedDataType.Counter)
                {
                    loadedDataItem.Counter = jCacheItem.GetCounter();
                }
                DotNetJavaUtility.ConvertJProviderItemBaseToProviderItemBase(new NetJNIBridge.JavaWrappers.JProviderItemBase(jCacheItem), loadedDataItem);
            }
            return loadedDataItem;
        }

        public void Dispose()
		{
			// close runs before the global reference is deleted, so the call still reaches a live
			// object.
			_stop.CallVoid(this);
			JObject.DeleteGlobalRef(Handle);
		}
	}
}
