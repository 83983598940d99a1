/*
 * Holds a single long counter as a cache entry and changes it by addition, subtraction or
 * assignment. Each change saves the old value, applies the new one, records an idempotent
 * operation stamped with the version from before the change, and then raises the version. When
 * persistence is enabled, the recorded operation also carries the resulting value. Replicas replay
 * recorded operations through ExecuteIdempotentOperation, which VerifyVersion gates the same way
 * as for collections. The counter value is also carried through cloning, binary serialization and
 * JSON, always after the base entry's fields.
 */
using System;
using Newtonsoft.Json.Linq;
using Alachisoft.NCache.DataPersistence.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Caching.DataTypes.IdempotentOperations;
using Alachisoft.NCache.Common.DataTypes.Counter.Operations;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.AutoExpiration;

using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.FeatureUsageData;
using Alachisoft.NCache.DataPersistence.Util;

namespace Alachisoft.NCache.Caching.DataTypes.Counter
{
    /// <summary>
    /// Counter data type entry
    /// </summary>
    public class CounterEntry : DataTypeEntry, ICounterEntry
    {
        /// <summary>
        /// The counter's current value. Every change method and every serialized form reads or
        /// writes it.
        /// </summary>
        private long _counterValue;
        private Common.FeatureUsageData.Feature _distributedDataTypeFeature;
        private Common.FeatureUsageData.Feature _distributedCounterFeature;

        public long CounterValue
        {
            get
            {
                return _counterValue;
            }
            set
            {
                _counterValue = value;
            }
        }

        public CounterEntry()
        {
        }

        public CounterEntry(long initialValue)
        {
            _counterValue = initialValue;
        }


        public CounterEntry(ExpirationHint expiryHint, EvictionPolicies.EvictionHint evictionHint)
            : base(expiryHint, evictionHint)
        {
        }


        /// <summary>
        /// Uses a one-byte binary object as Value, since the count itself is kept in _counterValue.
        /// </summary>
        public CounterEntry(long initialValue, ExpirationHint expiryHint, EvictionPolicies.EvictionHint evictionHint)
            : base(UserBinaryObject.CreateUserBinaryObject(new byte[1]), expiryHint, evictionHint)
        {
            _counterValue = initialValue;
        }

        public CounterEntry(long initialValue, object value, ExpirationHint expiryHint, EvictionPolicies.EvictionHint evictionHint)
            : base(value, expiryHint, evictionHint)
        {
            _counterValue = initialValue;
        }

        public override Common.Caching.EntryType Type
        {
            get
            {
                return Common.Caching.EntryType.CounterValue;
            }
        }

        /// <summary>
        /// Adds operation.Value. For example, with a counter of 10 and a value of 3, OldValue is
        /// 10, Value is 13, and the version rises by one.
        /// </summary>
        public CounterResponse IncrementBy(CounterOperation operation, OperationContext context)
        {
            bool isPersistenceEnabled = PersistenceStoreUtil.IsPersistenceEnabled(context);
            CounterResponse response = new CounterResponse();

            response.OldValue = _counterValue;
            // The checked arithmetic throws OverflowException when the result leaves the long
            // range, for example long.MaxValue plus 1. The counter and the version then stay
            // unchanged.
            _counterValue = checked(_counterValue + operation.Value);
            response.Value = _counterValue;
            // The operation is stamped with the version from before UpdateVersion runs below. The
            // persistence variant also carries the new value.
            response.IdempotentOperation = isPersistenceEnabled ? new PersistenceCounterIdempotentOperation(CounterOpCodes.IncrementBy, dataTypeVersion, operation, response.Value, context)
                                                               : new CounterIdempotentOperation(CounterOpCodes.IncrementBy, dataTypeVersion, operation, context);
            response.IdempotentOperation.HasExternalDependency = HasExternalDependency;
            response.KeysDependingOnMe = this.KeysDependingOnMe;
            UpdateVersion();
            return response;
        }

        /// <summary>
        /// Subtracts operation.Value under the same overflow check. For example, a counter of 10
        /// with a value of 4 gives 6.
        /// </summary>
        public CounterResponse DecrementBy(CounterOperation operation, OperationContext context)
        {
            bool isPersistenceEnabled = PersistenceStoreUtil.IsPersistenceEnabled(context);
            
            CounterResponse response = new CounterResponse();
           
            response.OldValue = _counterValue;
            _counterValue = checked(_counterValue - operation.Value);
            response.Value = _counterValue;
            // The change is recorded under the increment op code. On replay, Apply then routes it
            // by the operation's own type, so the subtraction is what gets rerun.
            response.IdempotentOperation = isPersistenceEnabled ? new PersistenceCounterIdempotentOperation(CounterOpCodes.IncrementBy, dataTypeVersion, operation, response.Value, context)
                                                                : new CounterIdempotentOperation(CounterOpCodes.IncrementBy, dataTypeVersion, operation, context);

            response.IdempotentOperation.HasExternalDependency = HasExternalDependency;
            response.KeysDependingOnMe = this.KeysDependingOnMe;
            UpdateVersion();
            return response;
        }

        /// <summary>
        /// Reads the counter without raising the version, so replaying this operation leaves the
        /// entry as it was.
        /// </summary>
        public CounterResponse GetValue(CounterGetOperation operation, OperationContext context)
        {
            CounterResponse response = new CounterResponse();
           
            response.Value = _counterValue;
            response.IdempotentOperation = new CounterIdempotentOperation(CounterOpCodes.GetValue, dataTypeVersion, operation, context);
            response.KeysDependingOnMe = this.KeysDependingOnMe;

            response.IdempotentOperation.HasExternalDependency = HasExternalDependency;
       
            return response;
        }

        /// <summary>
        /// Runs the change the operation's type names: a subtraction, a set, or else an addition.
        /// </summary>
        public CounterResponse Apply(CounterOperation operation, OperationContext context)
        {
            // Any operation type other than Subtract or Set is treated as an addition.
            switch (operation.OperationType)
            {
                case CounterOperation.OpType.Subtract:
                    return DecrementBy(operation, context);
                case CounterOperation.OpType.Set:
                    return SetValue(operation, context);
                default:
                    return IncrementBy(operation, context);
            }
        }

        /// <summary>
        /// Replaces the counter with operation.Value. This involves no arithmetic, so no overflow
        /// check applies.
        /// </summary>
        public CounterResponse SetValue(CounterOperation operation, OperationContext context)
        {
            bool isPersistenceEnabled = PersistenceStoreUtil.IsPersistenceEnabled(context);

            CounterResponse response = new CounterResponse();

            response.OldValue = _counterValue;
            _counterValue = operation.Value;
            response.Value = _counterValue;
            response.IdempotentOperation = isPersistenceEnabled ? new PersistenceCounterIdempotentOperation(CounterOpCodes.IncrementBy, dataTypeVersion, operation, response.Value, context)
                                                                : new CounterIdempotentOperation(CounterOpCodes.IncrementBy, dataTypeVersion, operation, context);
            response.IdempotentOperation.HasExternalDependency = HasExternalDependency;
            response.KeysDependingOnMe = this.KeysDependingOnMe;
            UpdateVersion();
            return response;
        }

        /// <summary>
        /// The rollback step captures only the version. The counter value itself is not recorded in
        /// it.
        /// </summary>
        public override bool BeginTransaction()
        {
            if (this.transaction == null)
                this.transaction = new Common.Transactions.Transaction();
            this.transaction.AddRollbackOperation(new DataTypeRollbackOperartion(this, dataTypeVersion));

            return true;
        }

        protected override void UpdateVersion()
        {
            this.dataTypeVersion = this.dataTypeVersion + 1;
        }

        internal override void SetVersion(int oldVersion)
        {
            dataTypeVersion = oldVersion;
        }

        /// <summary>
        /// Accepts an operation whose version is equal to or higher than the local version, and
        /// rejects an older one.
        /// </summary>
        protected override bool VerifyVersion(int version)
        {
            //Revoking the collection operation if the generated version due to
            //transfer operation are more than the normally incremented versions.
            //That is, the state of the collection at this node is more recent than
            //the collection operation state.
            if (version >= this.dataTypeVersion)
                return true;
            return false;
        }

        /// <summary>
        /// Executes IIdempotent operation sent by origin node to update each replica node's collection at cluster level
        /// </summary>
        /// <param name="operation">operation sent by origin node containing details of add collection operation</param>
        public void ExecuteIdempotentOperation(CounterIdempotentOperation operation)
        {
            //Revoking the operation if the operation is not idempotent
            if (!this.VerifyVersion(operation.Version))
                return;

            // Increment codes go through Apply, because subtractions and sets are also recorded
            // under that code. The other codes call their methods directly.
            switch (operation.OpCode)
            {
                case CounterOpCodes.IncrementBy:
                    // Subtractions and sets are recorded under the increment code as well, so the
                    // operation's own type decides which change is rerun.
                    Apply((CounterOperation)operation.DataTypeOp, operation.Context);
                    break;
                case CounterOpCodes.DecrementBy:
                    DecrementBy((CounterOperation)operation.DataTypeOp, operation.Context);
                    break;
                case CounterOpCodes.GetValue:
                    GetValue((CounterGetOperation)operation.DataTypeOp, operation.Context);
                    break;
                case CounterOpCodes.SetValue:
                    SetValue((CounterOperation)operation.DataTypeOp, operation.Context);
                    break;
                default:
                    // Throws for any op code without a case, so an unknown code stops the replay
                    // and is not ignored.
                    throw new Exception("Unhandled Case for" + operation.OpCode.ToString() + " in ExecuteCounterIdempotentOperation on Performing Replication");
            }
        }
        /// <summary>
        /// Builds the copy with the same count and hints, then lets CloneInternal copy the
        /// remaining entry state.
        /// </summary>
        public override object Clone()
        {
            CounterEntry cloned = new CounterEntry(_counterValue, _exh, _evh);
            CloneInternal(cloned);
            return cloned;
        }

        public override CacheEntry CloneWithoutValue()
        {
            CounterEntry cloned = new CounterEntry(this._counterValue, this._exh, this._evh);
            base.CloneWithoutValue(cloned);
            return cloned;
        }

        /// <summary>
        /// The counter is written as an Int64 after the base fields. Deserialize reads it back in
        /// the same position.
        /// </summary>
        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(_counterValue);
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _counterValue = reader.ReadInt64();
        }

        /// <summary>
        /// A counter reports no affected data ids.
        /// </summary>
        public override System.Collections.ArrayList GetAffectedDataIds()
        {
            return null;
        }

        #region JSON
        /// <summary>
        /// Adds the counter as one extra property after the base entry's properties. ReadJson reads
        /// it back by the same name.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, Newtonsoft.Json.JsonSerializer serializer)
        {
            base.WriteJson(writer, serializer);
            writer.WritePropertyName(CacheEntryAttributes.CacheCounter.ToString());
            writer.WriteValue(_counterValue);
        }

        public override void ReadJson(Newtonsoft.Json.Linq.JObject propertiesMap, Newtonsoft.Json.JsonSerializer serializer)
        {
            base.ReadJson(propertiesMap, serializer);
            _counterValue = propertiesMap.GetValue(CacheEntryAttributes.CacheCounter.ToString()).Value<long>();

        }
        #endregion
    }
}
