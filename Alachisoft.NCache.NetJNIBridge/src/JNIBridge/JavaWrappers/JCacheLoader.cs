/*
 * Bridges a Java cache loader class into the .NET ICacheLoader contract over JNI. The constructor
 * resolves the Java class, looks up its init, loadNext and dispose methods by signature, and
 * creates one Java instance held as a global reference. Init passes startup parameters as a Java
 * HashMap. Repeated LoadNext calls pull batches into a caller-supplied OrderedDictionary, sharing
 * one JLoaderState created on the first call. Dispose calls the Java dispose before releasing the
 * reference.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.NetJNIBridge.JavaWrappers;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.Runtime.Caching;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers
{
    public class JCacheLoader : JObject, Runtime.CacheLoader.ICacheLoader, IDisposable
    {
        private JClass _cacheLoader;
        private JConstructor _ctr;
        private JMethod _init, _loadNext,_dispose;
        JLoaderState _loaderState;

        public JCacheLoader(string className)
        {
            // JNI looks classes up by slash-separated names, so "a.b.MyLoader" becomes
            // "a/b/MyLoader".
            className = className.Replace(".", "/");
            _cacheLoader = Alachisoft.NCache.JNIBridge.Net.JClass.ForName(className);
            _ctr = _cacheLoader.GetConstructor();
            _init = _cacheLoader.GetMethod("init", "(Ljava/util/HashMap;)V");
            // The trailing Z means loadNext returns a Java boolean, which LoadNext reads back as
            // an int.
            _loadNext = _cacheLoader.GetMethod("loadNext", "(Ljava/util/LinkedHashMap;Lcom/alachisoft/ncache/runtime/cacheloader/LoaderState;)Z");
            _dispose = _cacheLoader.GetMethod("dispose", "()V");

            Handle = JObject.NewObject(_ctr.DeclaringClass.Handle, _ctr.Handle);
            // A zero handle means construction failed; CheckAndThrow surfaces any pending Java
            // exception as a .NET one.
            if (Handle == IntPtr.Zero)
            {
                Alachisoft.NCache.JNIBridge.Net.JThrowable.CheckAndThrow();
            }
            IntPtr deleteRef = Handle;
            // The local reference from NewObject is valid only within the current JNI frame, so it
            // is promoted to a global reference usable by later calls, and the local one is freed.
            Handle = Alachisoft.NCache.JNIBridge.Net.JObject.NewGlobalRef(Handle);
            Alachisoft.NCache.JNIBridge.Net.JObject.DeleteLocalRef(deleteRef);
            _ctr.AvoidDelete = true;
            this._init.AvoidDelete = true;
            this._loadNext.AvoidDelete = true;
            this._dispose.AvoidDelete = true;
            AvoidDelete = true;
        }

        public void Init(IDictionary startupparams)
        {
            // Keys and values cross to Java as strings via ToString; a null dictionary still calls
            // init, with an empty map.
            JHashMap parameterMap = new JHashMap();
            if (startupparams != null)
            {
                System.Collections.IDictionaryEnumerator enumerator = startupparams.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    parameterMap.Put(new JUTFString(enumerator.Key.ToString()), new JUTFString(enumerator.Value.ToString()));
                }
            }
            this._init.CallVoid(this, parameterMap);
        }

        public bool LoadNext(ref OrderedDictionary orderedDictionary, ref object index, ref bool hasKeyDependency)
        {
            // Created once and passed on every call, so anything the Java loader records in the
            // state carries over to the next batch.
            if(_loaderState == null)
            { 
                _loaderState = new JLoaderState();
            }
            JLinkedHashMap javaHashMap = new JLinkedHashMap();
            bool canLoadMore;
            // The Java loader fills the empty map in place; a returned 0 (false) means no further
            // batches.
            if (_loadNext.CallInt(this, javaHashMap, _loaderState) == 0)
                canLoadMore = false;
            else 
                canLoadMore = true;
          
            try
            {
                JSet setEntries =  javaHashMap.keySet();
                // With no key set nothing is read and false is returned, even if loadNext reported
                // more data.
                if (setEntries == null)
                    return false;

                int size = setEntries.Size();

                JIterator iterator = setEntries.Iterator();
                while (iterator.HasNext())
                {
                    JObject key = iterator.Next();
                    JObject jProviderItemBase = javaHashMap.get(key);
                    // Null values are skipped; otherwise the value becomes the ProviderCacheItem
                    // payload and ConvertJProviderItemBaseToProviderItemBase copies the remaining
                    // metadata.
                    if (jProviderItemBase != null)
                    {
                        Net.JavaWrappers.JProviderCacheItem cacheItem = new Net.JavaWrappers.JProviderCacheItem(jProviderItemBase);
                        ProviderCacheItem item = new ProviderCacheItem(cacheItem.GetValue());
                        DotNetJavaUtility.ConvertJProviderItemBaseToProviderItemBase(new JProviderItemBase(cacheItem), item);

                        // OrderedDictionary.Add throws if the caller's dictionary already holds
                        // this key, for example from an earlier batch.
                        orderedDictionary.Add(JUTFString.toString(key), item);
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return canLoadMore;
        }
      
        public void Dispose()
        {
            // The Java dispose runs first, while the global reference is still valid.
            _dispose.CallVoid(this);
            JObject.DeleteGlobalRef(Handle);
        }

        public void Init(IDictionary<string, string> parameters, string cacheName)
        {
            throw new NotImplementedException();
        }

        IDictionary<string, RefreshPreference> ICacheLoader.GetDatasetsToRefresh(IDictionary<string, object> userContexts)
        {
            throw new NotImplementedException();
        }

        public object LoadDatasetOnStartup(string dataset)
        {
            throw new NotImplementedException();
        }

        public object RefreshDataset(string dataset, object userContext)
        {
            throw new NotImplementedException();
        }
    }
}
