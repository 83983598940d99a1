/*
 * Carries out the calls of the data tools: access checks on a path, export and import of persisted
 * cache data, migration-job progress and stop, and reading topics for backup. Export and import
 * hand the work to PersistenceProvidersHandler and then record, under the cache name, the job key
 * that handler uses. Later progress and stop calls look that key up and fall back to the cache
 * name itself when this instance recorded none. The byte-array overloads decrypt the credentials
 * and forward them to the string versions.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Messaging;
using Alachisoft.NCache.Common.Pooling.Stats;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Config.NewDom.Persistence;
using Alachisoft.NCache.DataPersistence.PersistenceProvider;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls of the diagnostics and data tools.</summary>
    public partial class CacheServer
    {
        /// <summary>The key of each cache's last export or import job: the persistence providers key exports "&lt;cache&gt;-ExportPersistenceData" and imports by the cache's name.</summary>
        private readonly ConcurrentDictionary<string, string> _migrationJobs = new ConcurrentDictionary<string, string>();

        public void ValidateWriteAccess(string userName, string password, string path)
        {
            PersistenceProvidersHandler.ValidateWriteAccess(userName, password, path);
        }

        /// <summary>The check's own error, not the reflective call's wrapper of it.</summary>
        public EXIMFormat ValidateReadAccess(string userName, string password, string path)
        {
            try
            {
                return PersistenceProvidersHandler.ValidateReadAccess(userName, password, path);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // The when filter means a TargetInvocationException with no inner exception
                // propagates unchanged.
                throw e.InnerException;
            }
        }

        public EXIMFormat ValidateReadAccess(byte[] userName, byte[] password, string path)
        {
            // The credentials arrive encrypted; they are decrypted here and passed on to the
            // string overload.
            return ValidateReadAccess(EncryptionUtil.Decrypt(userName), EncryptionUtil.Decrypt(password), path);
        }

        /// <summary>The export job writes JSON whatever the format asked for.</summary>
        public void ExportPersistenceData(string userName, string password, string cacheId, CacheDataPersistence dataPersistence, string path, EXIMFormat format, CSVConfig csvConfig)
        {
            PersistanceProviderSettings provider = dataPersistence.PersistanceProviderSetting;
            PersistenceProvidersHandler.ExportPersistenceData(userName, password, cacheId, PersistenceProviderTypeUtil.GetPersistenceProvider(provider.ProviderType),
                dataPersistence.StoreName, provider.ConnectionString, path, null, false, true);
            // The key is recorded only after the handler returns. A handler that throws therefore
            // leaves this cache's previous key in place.
            _migrationJobs[cacheId] = cacheId + "-ExportPersistenceData";
        }

        public void ImportPersistenceData(EncryptionConfiguration cacheEncryptionConfig, string userName, string password, string cacheId, CacheDataPersistence dataPersistence, string path, EXIMFormat format, CSVConfig csvConfig)
        {
            PersistanceProviderSettings provider = dataPersistence.PersistanceProviderSetting;
            PersistenceProvidersHandler.ImportPersistenceData(cacheEncryptionConfig, userName, password, cacheId, PersistenceProviderTypeUtil.GetPersistenceProvider(provider.ProviderType),
                dataPersistence.StoreName, provider.ConnectionString, path, format, csvConfig);
            // An import key equals the cache name, which is the lookup's own fallback. Storing it
            // still replaces an earlier export key, so progress calls follow the newest job.
            _migrationJobs[cacheId] = cacheId;
        }

        public void ImportPersistenceData(EncryptionConfiguration cacheEncryptionConfig, byte[] userName, byte[] password, string cacheId, CacheDataPersistence dataPersistence, string path, EXIMFormat format, CSVConfig csvConfig)
        {
            ImportPersistenceData(cacheEncryptionConfig, EncryptionUtil.Decrypt(userName), EncryptionUtil.Decrypt(password), cacheId, dataPersistence, path, format, csvConfig);
        }

        /// <summary>A failed job's own error, not the reflective call's wrapper of it.</summary>
        public ProgressBarResult GetMigrationJobPercentage(string cacheId)
        {
            try
            {
                // Example: after an export of "orders", progress is read for
                // "orders-ExportPersistenceData". For a cache with no job recorded by this
                // instance, "orders" itself is used.
                return PersistenceProvidersHandler.GetMigrationJobPercentage(_migrationJobs.GetValueOrDefault(cacheId, cacheId));
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
        }

        public void StopMigrationJob(string cacheId)
        {
            // Uses the same key lookup as the progress call, so a stop targets the cache's most
            // recently recorded job.
            PersistenceProvidersHandler.StopMigrationJob(_migrationJobs.GetValueOrDefault(cacheId, cacheId));
        }

        /// <summary>
        /// The engine's pool managers (Common.Pooling.PoolManager) keep no pool: they hand out new
        /// objects and take none back, so a cache has no pool whose stats could be read.
        /// </summary>
        public PoolStats GetPoolStats(PoolStatsRequest request)
        {
            // Throws for every request; the only part of the request used is the cache name in the
            // message.
            throw new ManagementException("Cache '" + request.CacheId + "' keeps no object, array or string pools on this node: its pool managers hand out new objects and take none back.");
        }

        public List<TopicBackupItem> GetTopicsForBackup(string cacheId, byte[] userId, byte[] password)
        {
            // The topic calls resolve the cache through RunningCache and return the cache's own
            // result directly.
            return RunningCache(cacheId).GetTopicsForBackup();
        }

        public string[] GetTopicMessageIds(string cacheId, string topic, byte[] userId, byte[] password)
        {
            return RunningCache(cacheId).GetTopicMessageIds(topic);
        }

        public TopicMessageChunk GetTopicMessages(string cacheId, string topic, string[] messageIds, byte[] userId, byte[] password)
        {
            return RunningCache(cacheId).GetTopicMessages(topic, messageIds);
        }
    }
}
