/*
 * Keeps the shared state behind collection-style cache entries: a running size total, a version
 * counter, change notifications and the items moved between nodes. Operations build a response
 * that carries an idempotent operation stamped with the version from before the change, then raise
 * the version. Replicas replay that operation through ExecuteCollectionIdempotentOperation, and
 * VerifyVersion drops it if the local version has already moved past it. Serialize writes the
 * subclass's items after the base fields, and Deserialize reads them back in the same order. The
 * items are then held in _transferred until a subclass calls ApplyTransferredState.
 */
using System;
using System.Collections.Generic;

using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Common.Transactions;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections;
using Alachisoft.NCache.Caching.DataTypes.IdempotentOperations;
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Serialization.JSON;
using Alachisoft.NCache.Common.DataStructures;

namespace Alachisoft.NCache.Caching.DataTypes.Collection
{
    /// <summary>
    /// Base Class for Collection Entry types
    /// </summary>
    public abstract class CollectionEntry : DataTypeEntry, ICollectionStore
    {
        /// <summary>
        /// Running size total for the collection's items. IncrementSize, DecrementSize and
        /// UpdateSize adjust it, ClearCollection subtracts all of it, and clones, serialization and
        /// transaction rollback copy it.
        /// </summary>
        protected int collectionSize = 0;

        /// <summary>
        /// Gives a new entry a one-byte binary object as its Value, because the items live in the
        /// subclass's store and not in Value.
        /// </summary>
        public CollectionEntry()
            : base()
        {
            Value = UserBinaryObject.CreateUserBinaryObject(new byte[1]);
        }

        /// <summary>
        /// Passes the base the same one-byte binary object, with the given expiration and eviction
        /// hints.
        /// </summary>
        public CollectionEntry(Caching.AutoExpiration.ExpirationHint expiryHint, Caching.EvictionPolicies.EvictionHint evictionHint)
            : base(UserBinaryObject.CreateUserBinaryObject(new byte[1]), expiryHint, evictionHint)
        {
        }

        public CollectionEntry(object value, Caching.AutoExpiration.ExpirationHint expiryHint, Caching.EvictionPolicies.EvictionHint evictionHint)
            : base(value, expiryHint, evictionHint)
        {
        }

        #region ----------------------- Abstract Methods ------------------------------
        /// <summary>
        /// Each concrete collection type supplies counting, chunked reads and state transfer over
        /// its own store.
        /// </summary>
        public abstract int GetCollectionCount(CollectionOperation operation, OperationContext context);
        public abstract GetCollectionChunkResponseBase GetCollectionChunk(GetCollectionChunkOperation operation, OperationContext context);
        /// <summary>
        /// ApplyTransferredState calls this with a null context, so implementations get a null
        /// context on that path.
        /// </summary>
        public abstract void ApplyCollectionState(DataTransferOperation operation, OperationContext context);
        /// <summary>
        /// Serialize enumerates this result under the entry's lock. Items of type
        /// KeyValuePair&lt;string, ExtendedJsonValueBase&gt; are written as key and value, and any
        /// other item is written as a value only.
        /// </summary>
        protected abstract System.Collections.ICollection GetDataState();
        #endregion

        #region  ----------------------- Private Methods -------------------------------

        /// <summary>
        /// Returns true only when the value's JSON type is String; the out value is then the
        /// deserialized form. For any other type it returns false and the out value is the input
        /// itself.
        /// </summary>
        protected bool TryGetDeserializedJsonValue(ExtendedJsonValueBase jsonValue, out ExtendedJsonValueBase deserializedValue, bool isCustomAttributeBase = false)
        {
            bool result = false;
            deserializedValue = jsonValue;
            if (jsonValue.JsonType == JsonValueType.String)
            {
                // Json value is a serialized string of an object.
                deserializedValue = JsonHelper.GetDeserializedJsonValue(jsonValue, jsonValue.Size, jsonValue.InMemorySize, jsonValue.Id, isCustomAttributeBase);
                result = true;
            }

            return result;
        }

        #endregion

        #region ----------------------- Clone -------------------------
        /// <summary>
        /// Copies the size total before the base copies the rest, so a clone reports the same size
        /// as the source.
        /// </summary>
        protected override void CloneInternal(CacheEntry entry)
        {
            CollectionEntry collectionEntry = entry as CollectionEntry;
            if (collectionEntry != null)
            {
                collectionEntry.collectionSize = this.collectionSize;

            }

            base.CloneInternal(entry);
        }


        /// <summary>
        /// Same size copy as CloneInternal, for clones made without the value.
        /// </summary>
        protected override void CloneWithoutValue(CacheEntry e)
        {


            CollectionEntry entry = e as CollectionEntry;


            if (entry != null)
            {

                entry.collectionSize = this.collectionSize;

            }

            base.CloneWithoutValue(e);

        }
        #endregion

        /// <summary>
        /// The base version only sets the tracked size back by its full amount and raises the
        /// version. The items themselves are left to overrides in the subclasses.
        /// </summary>
        public virtual CollectionResponseBase ClearCollection(CollectionOperation operation, OperationContext context)
        {
            CollectionResponseBase response = new CollectionResponseBase();
            // The operation captures dataTypeVersion before UpdateVersion runs below, so replicas
            // check it against the version the origin had before the clear.
            response.IdempotentOperation = new ClearCollectionIdempotentOperation(CollectionOpCodes.ClearCollection, dataTypeVersion, operation, context);

            response.IdempotentOperation.HasExternalDependency = HasExternalDependency;

            // Subtracting the whole current total brings collectionSize to zero. For example, a
            // size of 120 goes to 0.
            DecrementSize(this.collectionSize);
            this.UpdateVersion();

            return response;
        }

        /// <summary>
        /// Executes IIdempotent operation sent by origin node to update each replica node's collection at cluster level
        /// </summary>
        /// <param name="operation">operation sent by origin node containing details of add collection operation</param>
        public void ExecuteCollectionIdempotentOperation(CollectionIdempotentOperation operation)
        {
            //Revoking the operation if the operation is not idempotent
            if (!this.VerifyVersion(operation.Version))
                return;
            // The replicated operation's payload is treated as a CollectionOperation for every op
            // code.
            var collectionOperation = (CollectionOperation)operation.DataTypeOp;
            // Only ClearCollection is handled here. Any other op code falls through and leaves the
            // entry unchanged.
            switch (operation.OpCode)
            {
                case CollectionOpCodes.ClearCollection:
                    this.ClearCollection(collectionOperation, operation.Context);
                    break;
            }
        }

        /// <summary>
        /// Pairs the subclass's items with a copy of this entry made without its value.
        /// </summary>
        public CollectionState GetCollectionState(string name, OperationContext context)
        {
            return new CollectionState() { Data = this.GetDataState(), Entry = (DataTypeEntry)this.CloneWithoutValue() };
        }


        /// <summary>
        /// Reads fields in exactly the order Serialize writes them: base, size, version,
        /// notifications, key array, value array.
        /// </summary>
        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);

            this.collectionSize = reader.ReadInt32();
            this.dataTypeVersion = reader.ReadInt32();
            this.collectionNotifications = (CollectionNotifications)reader.ReadObject();
            // The items that came along, which the type applies once its store is new (ApplyTransferredState).
            object[] keys = (object[])reader.ReadObject(), values = (object[])reader.ReadObject();
            // Rebuilds the items from the two arrays by index. A position covered by the keys
            // array becomes a DictionaryValue, and any other position becomes a CollectionValue.
            // For example, with 3 keys and 3 values, all three become DictionaryValue; with 0 keys
            // and 4 values, all four become CollectionValue.
            _transferred = new DataTransferOperation { Data = new System.Collections.ArrayList() };
            for (int i = 0; i < values.Length; i++)
                _transferred.Data.Add(i < keys.Length ? new DictionaryValue { Key = (string)keys[i], Value = (ExtendedJsonValueBase)values[i] } : new CollectionValue { Value = (ExtendedJsonValueBase)values[i] });
        }

        /// <summary>
        /// The base fields come first, then size, version, notifications and the two item arrays,
        /// matching Deserialize.
        /// </summary>
        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);

            writer.Write(collectionSize);
            writer.Write(this.dataTypeVersion);
            writer.WriteObject(collectionNotifications);
            // The items travel with the entry, so a partition's replica and a member that takes the bucket keep them.
            System.Collections.ArrayList keys = new System.Collections.ArrayList(), values = new System.Collections.ArrayList();
            // The entry's lock is held while the store is enumerated, so the key and value arrays
            // are collected in a single pass.
            lock (this)
                foreach (object item in GetDataState())
                {
                    // A dictionary item adds to both arrays, so its key and its value end up at
                    // the same index.
                    if (item is KeyValuePair<string, ExtendedJsonValueBase> pair)
                    {
                        keys.Add(pair.Key);
                        values.Add(pair.Value);
                    }
                    else values.Add(item);
                }
            writer.WriteObject(keys.ToArray());
            writer.WriteObject(values.ToArray());
        }

        /// <summary>
        /// Items read by Deserialize that are waiting to be applied. It is null once applied, or
        /// before any Deserialize.
        /// </summary>
        private DataTransferOperation _transferred;

        /// <summary>Fills the entry read from a stream with the items that came along, through ApplyCollectionState.</summary>
        protected void ApplyTransferredState()
        {
            // Hands the items to the subclass, then drops them, so a second call does nothing.
            if (_transferred != null) ApplyCollectionState(_transferred, null);
            _transferred = null;
        }



        /// <summary>
        /// Creates the transaction on first use. Each call adds a rollback step that captures the
        /// current size and version.
        /// </summary>
        public override bool BeginTransaction()
        {
            if (this.transaction == null)
                this.transaction = new Transaction();

            this.transaction.AddRollbackOperation(new DataTypeRollbackOperartion(this, this.collectionSize, this.dataTypeVersion));


            return true;
        }

        /// <summary>
        /// Raises the version by one after each change. VerifyVersion compares incoming operations
        /// against this value.
        /// </summary>
        protected override void UpdateVersion()
        {
            this.dataTypeVersion = this.dataTypeVersion + 1;
        }

        internal override void SetVersion(int oldVersion)
        {
            dataTypeVersion = oldVersion;
        }

        /// <summary>
        /// An operation is accepted when its version is at least the local one. For example, an
        /// origin at version 5 sends an operation stamped 5. A replica at 5 accepts it and moves to
        /// 6. A second delivery stamped 5 is then rejected, because 5 is less than 6.
        /// </summary>
        protected override bool VerifyVersion(int version)
        {
            //Revoking the collection operation if the generated version due to
            //transfer operation are more than the normally incremented versions.
            //That is, the state of the collection at this node is more recent than
            //the collection operation state.
            return (version >= this.dataTypeVersion);
        }

        protected void IncrementSize(int size)
        {
            this.collectionSize += size;
        }

        protected void DecrementSize(int size)
        {
            this.collectionSize -= size;
        }

        /// <summary>
        /// Applies the difference between an item's old and new size. For example, old 10 and new
        /// 25 raise the total by 15.
        /// </summary>
        protected void UpdateSize(int oldSize, int newSize)
        {
            this.collectionSize -= oldSize;
            this.collectionSize += newSize;
        }

        /// <summary>
        /// Overwrites the total outright, in contrast to the relative updates above.
        /// </summary>
        internal void SetSize(int oldSize)
        {
            this.collectionSize = oldSize;
        }
    }

    /// <summary>
    /// Carries a collection's items together with a copy of its entry made without its value, as
    /// built by GetCollectionState.
    /// </summary>
    public class CollectionState
    {
        public DataTypeEntry Entry { get; set; }
        public System.Collections.IEnumerable Data { get; set; }
    }
}
