/*
 * Base for cache entries that hold a distributed data type. Besides the data, it keeps a change
 * counter in dataTypeVersion, per-event lists of collection callbacks, and an optional transaction
 * whose rollback restores earlier state. Derived entries supply the type, the cloning and the
 * version logic. The base copies shared metadata in CloneInternal and writes the value and entry
 * Version for compact and JSON persistence. Callbacks are registered through
 * SetCollectionNotifications and read back by event type as array snapshots.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Transactions;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.Caching.DataTypes
{
    /// <summary>
    /// Cache entry of a distributed data type (list, queue, set, dictionary, counter). Its
    /// version counts the changes made to the data, so replicated changes apply only once.
    /// </summary>
    public abstract class DataTypeEntry : CacheEntry, ICloneable, ICompactSerializable, IPersistenceStoreJsonSerializable
    {
        /// <summary>
        /// This counter is separate from the cache entry's Version; derived classes move it through
        /// UpdateVersion and SetVersion.
        /// </summary>
        protected int dataTypeVersion;

        /// <summary>The number of changes made to the data (it changes in place).</summary>
        internal int DataTypeVersion => dataTypeVersion;
        protected CollectionNotifications collectionNotifications;
        protected Transaction transaction;
        private EvictionHint _evictionHint;

        protected DataTypeEntry()
        {
            // Reading the abstract Type here, from the base constructor, runs the derived override
            // before the derived constructor body, so that override must not rely on fields the
            // body sets.
            base.Type = Type;
            // Each new entry gets its own flag set rather than a null Flag.
            Flag = new BitSet();
        }

        protected DataTypeEntry(ExpirationHint expiryHint, EvictionHint evictionHint)
            : this()
        {
            ExpirationHint = expiryHint;
            // The eviction hint is held only in this private field and is reached through _evh.
            _evictionHint = evictionHint;
        }

        protected DataTypeEntry(object value, ExpirationHint expiryHint, EvictionHint evictionHint)
            : this(expiryHint, evictionHint)
        {
            Value = value;
        }

        /// <summary>
        /// This hides the base Type so each data type reports its own kind; the constructor copies
        /// it into the base property.
        /// </summary>
        public new abstract EntryType Type { get; }

        protected ExpirationHint _exh
        {
            get { return ExpirationHint; }
        }

        protected EvictionHint _evh
        {
            get { return _evictionHint; }
        }

        public virtual int InMemorySize
        {
            // Reports the entry's DataSize narrowed to int.
            get { return (int)DataSize; }
        }

        public bool HasExternalDependency { get; set; }

        /// <summary>The read-through provider that reloads the data type when it expires.</summary>
        public string ResyncProviderName { get; set; }

        /// <summary>The tags and named tags the data type is found by.</summary>
        public Hashtable QueryInfo { get; set; }

        /// <summary>The callbacks a client asked for on the data type as a whole.</summary>
        public Notifications Notifications { get; set; }

        /// <summary>Adds (or, with <paramref name="unregister"/>, drops) the callbacks of a client; a null one is left out.</summary>
        public void SetCollectionNotifications(CollectionCallbackInfo addCallback, CollectionCallbackInfo updateCallback, CollectionCallbackInfo removeCallback, bool unregister)
        {
            // The notifications object is created on first registration. Until then, every
            // Has*Notifiers property is false and GetCollectionNotifiers returns an empty list.
            if (collectionNotifications == null)
                collectionNotifications = new CollectionNotifications();
            Set(collectionNotifications.AddNotifiers, addCallback, unregister);
            Set(collectionNotifications.UpdateNotifiers, updateCallback, unregister);
            Set(collectionNotifications.RemoveNotifiers, removeCallback, unregister);
        }

        /// <summary>The callbacks registered for the change (added, updated or removed items).</summary>
        public IList GetCollectionNotifiers(Runtime.Events.EventType eventType)
        {
            if (collectionNotifications == null)
                return new ArrayList();
            switch (eventType)
            {
                // Array copies are returned, so callers can iterate while callbacks are added or
                // dropped.
                case Runtime.Events.EventType.ItemAdded: return collectionNotifications.AddNotifiers.ToArray();
                case Runtime.Events.EventType.ItemUpdated: return collectionNotifications.UpdateNotifiers.ToArray();
                // Any event other than added or updated, not only removal, gets the remove
                // notifiers.
                default: return collectionNotifications.RemoveNotifiers.ToArray();
            }
        }

        private static void Set(System.Collections.Generic.List<object> notifiers, CollectionCallbackInfo callback, bool unregister)
        {
            // A null callback, or one with a negative id, leaves the list unchanged, whether
            // registering or unregistering.
            if (callback == null || callback.CallbackId < 0)
                return;
            // Removing first means that registering the same callback twice keeps one copy, judged
            // by the callback's equality, and moves it to the end of the list.
            notifiers.Remove(callback);
            if (!unregister)
                notifiers.Add(callback);
        }

        public bool HasAddNotifiers
        {
            get { return collectionNotifications != null && collectionNotifications.AddNotifiers.Count > 0; }
        }

        public bool HasUpdateNotifiers
        {
            get { return collectionNotifications != null && collectionNotifications.UpdateNotifiers.Count > 0; }
        }

        public bool HasRemoveNotifiers
        {
            get { return collectionNotifications != null && collectionNotifications.RemoveNotifiers.Count > 0; }
        }

        public new abstract object Clone();

        public abstract override CacheEntry CloneWithoutValue();

        /// <summary>Copies what the entry carries besides its data onto a new entry.</summary>
        protected virtual void CloneInternal(CacheEntry entry)
        {
            // A new BitSet is built from the flag data, so the clone does not share the original's
            // flag object.
            entry.Flag = Flag == null ? null : new BitSet(Flag.Data);
            entry.Version = Version;
            entry.CreationTime = CreationTime;
            entry.LastModifiedTime = LastModifiedTime;

            DataTypeEntry dataTypeEntry = entry as DataTypeEntry;
            if (dataTypeEntry != null)
            {
                dataTypeEntry.dataTypeVersion = dataTypeVersion;
                // This is assigned by reference, so the clone and the original share the same
                // notifier lists and a registration on one shows on the other.
                dataTypeEntry.collectionNotifications = collectionNotifications;
                dataTypeEntry.KeysDependingOnMe = KeysDependingOnMe;
                dataTypeEntry.HasExternalDependency = HasExternalDependency;
            }
        }

        protected virtual void CloneWithoutValue(CacheEntry entry)
        {
            CloneInternal(entry);
        }

        protected abstract void UpdateVersion();

        /// <summary>
        /// DataTypeRollbackOperartion calls this to put the version back to the value saved when a
        /// transaction began.
        /// </summary>
        internal abstract void SetVersion(int oldVersion);

        protected abstract bool VerifyVersion(int version);

        /// <summary>Ids of the items the data type holds, for the persistence store.</summary>
        public abstract ArrayList GetAffectedDataIds();

        #region Transactions

        public virtual bool BeginTransaction()
        {
            // An open transaction is reused, so repeated begins record into one transaction; the
            // method always reports success.
            if (transaction == null)
                transaction = new Transaction();
            return true;
        }

        public virtual void CommitTransaction()
        {
            // Commit only drops the transaction and its recorded rollbacks; changes already made
            // stay in place.
            transaction = null;
        }

        /// <summary>Puts size and version back to what they were when the transaction began.</summary>
        public virtual void RollbackTransaction()
        {
            if (transaction != null)
                transaction.Rollback();
            // The transaction is cleared even when none was open, so a later BeginTransaction
            // starts fresh.
            transaction = null;
        }

        #endregion

        public virtual void Serialize(CompactWriter writer)
        {
            // Only the value and the entry Version are written, in the order Deserialize reads
            // them back; derived entries can override this to add more.
            writer.WriteObject(Value);
            writer.Write(Version);
        }

        public virtual void Deserialize(CompactReader reader)
        {
            Value = reader.ReadObject();
            Version = reader.ReadUInt64();
        }

        public virtual void WriteJson(JsonWriter writer, JsonSerializer serializer)
        {
            // Property names are the CacheEntryAttributes member names, such as "Version" and
            // "Value".
            writer.WritePropertyName(CacheEntryAttributes.Version.ToString());
            writer.WriteValue(Version);
            writer.WritePropertyName(CacheEntryAttributes.Value.ToString());
            serializer.Serialize(writer, Value, typeof(object));
        }

        public virtual void ReadJson(JObject propertiesMap, JsonSerializer serializer)
        {
            Version = propertiesMap.GetValue(CacheEntryAttributes.Version.ToString()).Value<ulong>();
            // A missing Value property leaves Value null instead of throwing.
            Value = propertiesMap.GetValue(CacheEntryAttributes.Value.ToString())?.ToObject<object>(serializer);
        }
    }
}
