using System;
using System.Collections.Generic;

using Alachisoft.NCache.Management;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Util;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Collection;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Serialization.JSON;

namespace Alachisoft.NCache.Bridging
{
    /// <summary>
    /// A wrapper for Partitioned Distributed Dictionary.
    /// </summary>
    /// <typeparam name="String">Represents types of key in Distributed Dictionary.</typeparam>
    /// <typeparam name="ReplicatorsKeyVersion">Represents types of value in Distributed Dictionary.</typeparam>
    /// <remarks>
    /// Distributed Dictionary Wrapper preserves the original data types through serialization and deserialization.
    /// </remarks>
    /// <seealso cref="IDictionary&lt;String, Data&gt;"/>
    class DistributedDictionaryWrapper<String, ReplicatorsKeyVersion> : System.Collections.Generic.IDictionary<string, ReplicatorsKeyVersion>
    {
        /// <summary>
        /// Every operation goes through this cache and targets one hash-vector data type stored
        /// under ONLY_KEY, so all wrapper instances on the same cache share one dictionary.
        /// </summary>
        protected Caching.Cache _cacheStore;
        /// <summary>
        /// The single cache key under which the whole dictionary lives; changing it makes existing
        /// entries unreachable through this wrapper.
        /// </summary>
        protected string ONLY_KEY = MiscUtil.SpecialBridgeDictionary;
        /// <summary>
        /// One context instance is reused for every call, marking each as a distributed data type
        /// operation.
        /// </summary>
        protected OperationContext context = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.DistributedCacheOperation);

        internal DistributedDictionaryWrapper(Caching.Cache cache)
        {
            _cacheStore = cache;
        }

        /// <summary>
        /// Creates the hash vector under ONLY_KEY if it is absent; call it before any other member,
        /// because the get, add and remove operations all assume the data type exists.
        /// </summary>
        internal void CreateDistributedDictionary()
        {
            DistributedDictionaryEntry emptyEnty = new DistributedDictionaryEntry();

            // Create-or-get keeps a second call harmless and leaves existing entries in place.
            CreateOrGetOperation createIfAbsent = new CreateOrGetOperation(ONLY_KEY, DistributedDataType.HashVector);
            this._cacheStore.CreateDataType(emptyEnty, createIfAbsent, context);
        }

        /// <summary>
        /// Gets or sets the value associated with the specified key.
        /// </summary>
        /// <param name="key">The key of the value to get or set.</param>
        /// <returns>The value of the key/value pair at the specified index.</returns>
        /// <exception cref="ArgumentNullException"><c>key</c> is <c>null</c>.</exception>
        /// <exception cref="KeyNotFoundException">A value is being retrieved and the property is retrieved and 
        /// key does not exist in the collection.</exception>
        public ReplicatorsKeyVersion this[string key]
        {
            get
            {
                // Empty keys are rejected as well as null, yet the exception type is still
                // ArgumentNullException.
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentNullException("key");
                }

                // The get operation takes a list of keys; a single-key list means at most one
                // value comes back, so First() gives this key's value.
                DictionaryGetOperation operation = new DictionaryGetOperation(ONLY_KEY, null, TimeSpan.Zero);
                operation.Collection = new ClusteredList<string>() { key };
                ICollection<ExtendedJsonValueBase> result = this._cacheStore.DictionaryGet(operation, context);

                // An empty result is the only signal that the key is absent, which is why the
                // getter throws KeyNotFoundException here, matching IDictionary.
                if (result.Count == 0)
                {
                    throw new KeyNotFoundException("Given key was not present in the dictionary");
                }
                else
                {
                    // Values are stored as JSON; deserialization restores the object, and the cast
                    // throws InvalidCastException if the stored type differs.
                    return (ReplicatorsKeyVersion)JsonHelper.GetSafeDeserializeValue(result.First());
                }
            }

            set
            {
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentNullException("key");
                }

                // The setter uses the Insert op type, so it overwrites an existing key, unlike
                // Add.
                Insert(key, value);
            }
        }

        /// <summary>
        /// Gets an <see cref="T:System.Collections.Generic.ICollection`1"/> containing the keys of the 
        /// <see cref="Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;"/> .
        /// </summary>
        /// <value>An <see cref="System.Collections.Generic.ICollection&lt;string&gt;"/> containing the keys of the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;</value>
        public ICollection<string> Keys
        {
            get
            {
                List<string> retVal = new List<string>();
                // Keys are pulled through a server-side enumerator and copied into a local list,
                // so the result is a snapshot that later changes do not update.
                ServerSideDistributedPairedCollectionEnumerator<string, ReplicatorsKeyVersion> enumerator = new ServerSideDistributedPairedCollectionEnumerator<string, ReplicatorsKeyVersion>(this._cacheStore, ONLY_KEY, DistributedDataType.HashVector, KeyValuePairedEnumerationFilter.Keys);
                while (enumerator.MoveNext())
                {
                    retVal.Add(enumerator.Current.Key);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Gets an <see cref="System.Collections.Generic.ICollection&lt;Data&gt;"/> containing the values in the 
        /// <see cref="Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;"/>.
        /// </summary>
        public ICollection<ReplicatorsKeyVersion> Values
        {
            get
            {
                List<ReplicatorsKeyVersion> retVal = new List<ReplicatorsKeyVersion>();
                // Like Keys, this builds a local snapshot of all values with one pass of the
                // server-side enumerator.
                ServerSideDistributedPairedCollectionEnumerator<string, ReplicatorsKeyVersion> enumerator = new ServerSideDistributedPairedCollectionEnumerator<string, ReplicatorsKeyVersion>(this._cacheStore, ONLY_KEY, DistributedDataType.HashVector, KeyValuePairedEnumerationFilter.Values);
                while (enumerator.MoveNext())
                {
                    retVal.Add(enumerator.Current.Value);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Gets the number of key/value pairs contained in the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data
        /// </summary>
        /// <value>The number of key/value pairs contained in the <see cref="Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;"/></value>
        public int Count
        {
            get
            {
                // The count is asked of the cache on every read, so it can change between two
                // reads when other nodes write.
                CollectionOperation operation = new CollectionOperation(ONLY_KEY, DistributedDataType.HashVector, null, TimeSpan.Zero);
                return _cacheStore.GetCollectionCount(operation, context);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this dictionary is currently in read-only state.
        /// </summary>
        /// <exception cref="NotSupportedException">This dictionary does not support this property.</exception>
        public bool IsReadOnly
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Adds the key/Data pair to the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;.
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value">The value of the element to add.</param>
        /// <exception cref="System.ArgumentException">An element with the same key already exists in the </exception>
        public void Add(string key, ReplicatorsKeyVersion value)
        {
            // The Add op type is used here, as opposed to Insert, so that an existing key is not
            // silently overwritten.
            DictionaryAddOperation operation = new DictionaryAddOperation(ONLY_KEY, null, TimeSpan.Zero);
            operation.OperationType = DictionaryAddOperation.OpType.Add;
            operation.Collection = new HashVector<string, ExtendedJsonValueBase>();
            // The value is wrapped as JSON before it is sent, which keeps its type through the
            // round trip.
            operation.Collection.Add(key, JsonHelper.GetJsonValue(value));
            this._cacheStore.DictionaryAdd(operation, context);
        }


        /// <summary>
        /// Only the key/value overload of Add is supported; the pair form always throws.
        /// </summary>
        public void Add(KeyValuePair<string, ReplicatorsKeyVersion> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes all elements from the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;.
        /// </summary>
        public void Clear()
        {
            // Empties the shared dictionary for every user of ONLY_KEY on this cache.
            CollectionOperation operation = new CollectionOperation(ONLY_KEY, DistributedDataType.HashVector, null, TimeSpan.Zero);
            _cacheStore.ClearCollection(operation, context);
        }

        /// <summary>
        /// Determines whether the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt; 
        /// contains a specific key and value.
        /// </summary>
        /// <param name="item"><see cref="KeyValuePair&lt;string,Data&gt;"/> containting key and value.</param>
        /// <returns>true if the <c>item</c> is found in the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;; otherwise, false.</returns>
        public bool Contains(KeyValuePair<string, ReplicatorsKeyVersion> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Determines whether the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt; 
        /// contains a specific key.
        /// </summary>
        /// <param name="key">The key to locate.</param>
        /// <returns>true if the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt; contains an element 
        /// with the specified key; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException"><c>key</c> is <c>null</c>.</exception>
        public bool ContainsKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            // Only presence of the key is checked; no value is fetched or deserialized.
            DictionaryContainsOperation operation = new DictionaryContainsOperation(ONLY_KEY, null, TimeSpan.Zero);
            operation.Key = key;
            operation.OperationType = DictionaryContainsOperation.OpType.ContainsKey;
            return _cacheStore.DictionaryContains(operation, context);
        }

        /// <summary>
        /// Copies the elements of the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt; to an System.Array, 
        /// starting at a particular System.Array index.
        /// </summary>
        /// <param name="array">The one-dimensional System.Array that is the destination of the elements copied from 
        /// Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;. The System.Array must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        public void CopyTo(KeyValuePair<string, ReplicatorsKeyVersion>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns an enumerator that iterates through <see cref="Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;"/>.
        /// </summary>
        /// <returns>An IEnumerator&lt;KeyValuePair&lt;string, Data&gt;&gt; object that can be used to iterate through the 
        /// Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;.</returns>
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Return", Justification = "In line with IDictionary.")]
        public IEnumerator<KeyValuePair<string, ReplicatorsKeyVersion>> GetEnumerator()
        {
            // This enumerator reads from the cache as it advances and does not take a local
            // snapshot.
            return new ServerSideDistributedPairedCollectionEnumerator<string, ReplicatorsKeyVersion>(this._cacheStore, ONLY_KEY, DistributedDataType.HashVector, KeyValuePairedEnumerationFilter.All);
        }

        /// <summary>
        /// Removes the element with the specified key from the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;.
        /// </summary>
        /// <param name="key">The key of the element to remove.</param>
        /// <returns>true if the element is successfully removed; otherwise, false.</returns>
        public bool Remove(string key)
        {
            // Unlike the other key-based members, this one does not reject a null or empty key
            // before calling the cache.
            DictionaryRemoveOperation operation = new DictionaryRemoveOperation(ONLY_KEY, null, TimeSpan.Zero);
            operation.Collection = new ClusteredList<string>() { key };
            operation.OperationType = DictionaryRemoveOperation.OpType.RemoveKeys;
            // The cache returns the number of keys removed, so a missing key gives 0 and the
            // method returns false.
            return this._cacheStore.DictionaryRemove(operation, context) > 0;
        }


        /// <summary>
        /// Removes the element with the specified key and value from the Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;.
        /// </summary>
        /// <param name="item"><see cref="KeyValuePair&lt;string,Data&gt;"/> containting key and value.</param>
        /// <returns>true if the element is successfully removed; otherwise, false.</returns>
        public bool Remove(KeyValuePair<string, ReplicatorsKeyVersion> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the value associated with the specified key.
        /// </summary>
        /// <param name="key">The key whose value to get.</param>
        /// <param name="value">When this method returns, the value associated with the <c>key</c>, if the key is found; 
        /// otherwise, the default value for the type of the value parameter. This parameter is passed uninitialized.</param>
        /// <returns>true if the <see cref="Alachisoft.NCache.Bridging.DistributedDictionaryWrapper&lt;String,Data&gt;"/> contains an element 
        /// with the specified key; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException"><c>key</c> is <c>null</c>.</exception>
        public bool TryGetValue(string key, out ReplicatorsKeyVersion value)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            bool retVal = false;
         
             // This repeats the indexer's lookup but returns false instead of throwing on an empty
             // result.
             DictionaryGetOperation operation = new DictionaryGetOperation(ONLY_KEY, null, TimeSpan.Zero);
                operation.Collection = new ClusteredList<string>() { key };
                ICollection<ExtendedJsonValueBase> result = this._cacheStore.DictionaryGet(operation, context);

                if (result.Count == 0)
                {
                    retVal = false;
                    value = default(ReplicatorsKeyVersion);
                }
                else
                {
                    retVal = true;
                    value = (ReplicatorsKeyVersion)JsonHelper.GetSafeDeserializeValue(result.First());
                }
            
            return retVal;
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator reads through the same server-side enumerator as the
            // generic one.
            return new ServerSideDistributedPairedCollectionEnumerator<string, ReplicatorsKeyVersion>(this._cacheStore, ONLY_KEY, DistributedDataType.HashVector, KeyValuePairedEnumerationFilter.All);
        }

        /// <summary>
        /// This method inserts a key/data pair into the hashtable.
        /// </summary>
        /// <param name="key">key to use</param>
        /// <param name="value">data to use</param>
        private void Insert(string key, ReplicatorsKeyVersion value)
        {
            DictionaryAddOperation operation = new DictionaryAddOperation(ONLY_KEY, null, TimeSpan.Zero);
            // The Insert op type adds the key or replaces its value; the indexer setter depends on
            // this.
            operation.OperationType = DictionaryAddOperation.OpType.Insert;
            operation.Collection = new HashVector<string, ExtendedJsonValueBase>();
            operation.Collection.Add(key, JsonHelper.GetJsonValue(value));
            this._cacheStore.DictionaryAdd(operation, context);
        }
    }
}
