using Alachisoft.NCache.Common.DataPersistence;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Messaging;
using Alachisoft.NCache.Common.Pooling.Stats;
using Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls of the diagnostics and data tools: export and import of a cache's persisted data.</summary>
    public partial interface ICacheServer
    {
        /// <summary>Throws when the node cannot write to the folder.</summary>
        void ValidateWriteAccess(string userName, string password, string path);

        /// <summary>Throws when the node cannot read the folder; the format it holds.</summary>
        EXIMFormat ValidateReadAccess(string userName, string password, string path);

        /// <summary>As the other overload, with the caller's credentials encrypted (EncryptionUtil); for the import of a persistent cache's data.</summary>
        EXIMFormat ValidateReadAccess(byte[] userName, byte[] password, string path);

        /// <summary>Starts a job on the node that exports the cache's persistence store into a new folder under the path.</summary>
        void ExportPersistenceData(string userName, string password, string cacheId, CacheDataPersistence dataPersistence, string path, EXIMFormat format, CSVConfig csvConfig);

        /// <summary>Starts a job on the node that imports exported data at the path into the cache's persistence store.</summary>
        void ImportPersistenceData(EncryptionConfiguration cacheEncryptionConfig, string userName, string password, string cacheId, CacheDataPersistence dataPersistence, string path, EXIMFormat format, CSVConfig csvConfig);

        /// <summary>As the other overload, with the caller's credentials encrypted (EncryptionUtil): imports into the persistence store of a persistent cache (store distributed-cache-persistence).</summary>
        void ImportPersistenceData(EncryptionConfiguration cacheEncryptionConfig, byte[] userName, byte[] password, string cacheId, CacheDataPersistence dataPersistence, string path, EXIMFormat format, CSVConfig csvConfig);

        /// <summary>How far the cache's export or import job is, in percent.</summary>
        Common.ProgressBarResult GetMigrationJobPercentage(string cacheId);

        void StopMigrationJob(string cacheId);

        /// <summary>The stats of the pools the running cache keeps on the node.</summary>
        PoolStats GetPoolStats(PoolStatsRequest request);

        /// <summary>The running cache's topics with their subscriptions, for a backup of its data.</summary>
        List<TopicBackupItem> GetTopicsForBackup(string cacheId, byte[] userId, byte[] password);

        /// <summary>The ids of the topic's messages the running cache still holds.</summary>
        string[] GetTopicMessageIds(string cacheId, string topic, byte[] userId, byte[] password);

        /// <summary>The topic's messages of these ids the running cache still holds.</summary>
        TopicMessageChunk GetTopicMessages(string cacheId, string topic, string[] messageIds, byte[] userId, byte[] password);
    }
}
