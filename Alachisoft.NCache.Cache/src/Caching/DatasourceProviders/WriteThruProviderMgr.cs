/*
 * Wraps one configured write-through provider and turns the cache's writes into operations it can
 * take. The user's class is loaded through ReadThruProviderMgr.LoadDotNetProvider and started with
 * the configured parameters. Each write becomes an InternalWriteOperation that carries the entry's
 * value, flags, version, type and expiration. A single write returns the provider's own result. A
 * batch is written in one call, and its results are matched back to the keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;

namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>
    /// One write-through provider of a cache, the user's .NET class from the cache's deploy folder
    /// (or an assembly by name), started with the configured parameters.
    /// </summary>
    public class WriteThruProviderMgr : IDisposable
    {
        public WriteThruProviderMgr(string cacheName, Provider provider)
        {
            ProviderName = provider.ProviderName;
            DSWriter = ReadThruProviderMgr.LoadDotNetProvider<IWriteThruProvider>(cacheName, provider, "Write-through");

            Hashtable parameters = new Hashtable();
            // Parameter names become the keys, so a name that appears twice keeps its last value.
            foreach (Parameter parameter in provider.Parameters)
                parameters[parameter.Name] = parameter.ParamValue;
            DSWriter.Init(parameters, cacheName);
        }

        public string ProviderName { get; }

        public IWriteThruProvider DSWriter { get; }

        public OperationResult WriteThru(string key, CacheEntry entry, OpCode opCode)
        {
            return DSWriter.WriteToDataSource(NewOperation(key, entry, opCode));
        }

        /// <summary>The results of the writes, in the order of the keys.</summary>
        public OperationResult[] WriteThru(string[] keys, CacheEntry[] entries, OpCode opCode)
        {
            List<WriteOperation> operations = new List<WriteOperation>();
            for (int i = 0; i < keys.Length; i++)
                operations.Add(NewOperation(keys[i], entries[i], opCode));

            // Results are matched by key, not by position, so the provider may return them in any
            // order. A key with no result gets null, and repeated keys all get the last result
            // given for that key.
            Dictionary<string, OperationResult> byKey = new Dictionary<string, OperationResult>();
            foreach (OperationResult result in DSWriter.WriteToDataSource(operations))
                byKey[result.Operation.Key] = result;

            OperationResult[] results = new OperationResult[keys.Length];
            for (int i = 0; i < keys.Length; i++)
                byKey.TryGetValue(keys[i], out results[i]);
            return results;
        }

        private InternalWriteOperation NewOperation(string key, CacheEntry entry, OpCode opCode)
        {
            InternalProviderCacheItem item = null;
            // A null entry, as for a remove, hands the provider an operation with no item.
            if (entry != null)
            {
                // A value the cache keeps as a UserBinaryObject is handed over as what
                // GetFullObject returns; any other value goes as it is.
                object value = entry.Value is UserBinaryObject binary ? binary.GetFullObject() : entry.Value;
                item = new InternalProviderCacheItem(value)
                {
                    Flags = entry.Flag,
                    Version = entry.Version,
                    Type = entry.ObjectType,
                    Expiration = ExpirationOf(entry.ExpirationHint)
                };
            }
            // The retry count starts at zero, and the operation is marked write-through under this
            // provider's name.
            return new InternalWriteOperation(key, item, OperationType(opCode), 0, InternalWriteOperation.WriteOption.WriteThru, ProviderName);
        }

        private static WriteOperationType OperationType(OpCode opCode)
        {
            switch (opCode)
            {
                case OpCode.Add:
                    return WriteOperationType.Add;
                case OpCode.Insert:
                    return WriteOperationType.Update;
                case OpCode.Remove:
                case OpCode.RemoveRange:
                    return WriteOperationType.Delete;
                default:
                    // The collection op codes are not writes of a whole item, so they throw here.
                    throw new ArgumentException("A write of '" + opCode + "' is not one of an item.", "opCode");
            }
        }

        private static Expiration ExpirationOf(ExpirationHint hint)
        {
            if (hint is FixedExpiration fixedExpiration)
                return new Expiration(ExpirationType.Absolute, fixedExpiration.AbsoluteTime.ToUniversalTime() - DateTime.UtcNow);
            if (hint is IdleExpiration idle)
                return new Expiration(ExpirationType.Sliding, idle.SlidingTime);
            // Any other hint, a null one included, gives no expiration.
            return null;
        }

        public void Dispose()
        {
            DSWriter.Dispose();
        }
    }
}
