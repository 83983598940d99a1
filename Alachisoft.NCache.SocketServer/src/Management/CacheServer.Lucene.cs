/*
 * Moves Lucene index buckets between nodes for an index import. On the receiving side, chunks
 * arrive through SendLuceneIndexByBucket and are written by one FileManager per bucket folder;
 * each manager stays in _indexClients until its bucket is deleted or its index's clients are
 * disposed. On the sending side, DataPusher collects the main buckets listed in the folder's
 * metadata and works out this node's share of the import percentage. It then registers an
 * IndexPush under the index path and runs PushIndex, which streams each file in chunks to the
 * owner node that the ownership map names for the bucket.
 * GetIndexTransferredPercentageOrDeleteClient reports that push's progress from its byte counter
 * and task state, or drops the push.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Module.Dom;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Extensibility.Module;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls of the Lucene index import.</summary>
    public partial class CacheServer
    {
        /// <summary>The bucket folders being received, each with the file manager writing its chunks.</summary>
        private readonly Dictionary<string, FileManager> _indexClients = new Dictionary<string, FileManager>();

        public DistributionInfo GetDistributionInfo(string cacheId, string indexPath)
        {
            // A null or empty indexPath falls back to the application's default distribution
            // folder.
            return new DistributionMapPersister(string.IsNullOrEmpty(indexPath) ? Common.AppUtil.MapDistributionDir : indexPath, cacheId).LoadDistributionInfo();
        }

        public Node[] GetCacheServers(string cacheId)
        {
            Config.NewDom.CacheServerConfig config = CacheConfigManager.GetConfiguredCache(cacheId);
            Config.NewDom.ServerNode[] servers = config?.CacheDeployment?.Servers?.ServerNodeList;
            // If the cache, its deployment or its server list is missing, the result is an empty
            // array rather than an error.
            if (servers == null) return new Node[0];
            // Each node's name and address both come from the configured IP, and the address also
            // carries the configured port.
            return servers.Select(server => new Node(server.IP, new Address(server.IP, server.Port))).ToArray();
        }

        public long GetDrivesAvailableSpace(string path)
        {
            return new DriveInfomer().GetAvailableSpace(path);
        }

        public void WriteIndexMetaInfo(string metaInfoPath, string indexPath, string indexName, bool isMirror)
        {
            new ModuleMetaDataManager(metaInfoPath).RegisterIndexMetadata(indexName, indexPath, null, isMirror, false);
        }

        public long SendLuceneIndexByBucket(DataChunk chunk)
        {
            // The bucket folder path is the key, so every chunk for the same indexPath and
            // indexName shares one FileManager, which is created on first use.
            string bucketPath = Path.Combine(chunk.indexPath, chunk.indexName);
            FileManager manager;
            // The dictionary lock covers only finding or adding the manager. The write locks the
            // manager itself, so different buckets can be written in parallel while the chunks of
            // one bucket are written one at a time. The value returned is what PushIndex takes as
            // the next offset to read from.
            lock (_indexClients)
            {
                if (!_indexClients.TryGetValue(bucketPath, out manager))
                    _indexClients[bucketPath] = manager = new FileManager();
            }
            lock (manager)
                return manager.WriteChuck(chunk);
        }

        public void DeleteBucket(string path)
        {
            lock (_indexClients)
            {
                // The path must match the key exactly as SendLuceneIndexByBucket built it;
                // otherwise no manager is disposed and only the folder is removed.
                // Directory.Delete removes the folder with everything in it.
                if (_indexClients.Remove(path, out FileManager manager))
                    manager.Dispose();
            }
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        /// <summary>A bucket folder belongs to the index when the index's name is one of its path's folders.</summary>
        public void DisposeIndexClients(string indexName)
        {
            lock (_indexClients)
            {
                // The keys are copied so that entries can be removed while looping. Matching is by
                // whole folder name: "idx" matches ".../idx/idx-3" but not ".../idx2/idx2-3".
                foreach (string bucketPath in _indexClients.Keys.ToList())
                {
                    if (bucketPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains(indexName))
                    {
                        _indexClients[bucketPath].Dispose();
                        _indexClients.Remove(bucketPath);
                    }
                }
            }
        }

        /// <summary>The index pushes of this node, by the index folder they send from.</summary>
        private readonly Dictionary<string, IndexPush> _indexPushes = new Dictionary<string, IndexPush>();

        /// <summary>A push's bytes, those sent, the percent of the import it makes, and its end.</summary>
        private class IndexPush
        {
            /// <summary>
            /// Total is the byte size of all main buckets, computed once; Sent is increased with
            /// Interlocked by the pushing thread and read the same way by progress queries.
            /// </summary>
            public long Total;
            public long Sent;
            /// <summary>
            /// Stays 100 when no configured cache keeps its Lucene index in the pushed folder.
            /// </summary>
            public int Share = 100;
            public Task Task;
        }

        /// <summary>The main buckets (<c>&lt;index&gt;-&lt;id&gt;</c> folders) of the indexes the folder's metadata lists, with their index's name.</summary>
        private static List<(string IndexName, DirectoryInfo Bucket, int Id)> MainIndexBuckets(string indexPath)
        {
            var buckets = new List<(string, DirectoryInfo, int)>();
            // Without the metadata file there are no buckets, so the size is 0, the count is 0 and
            // a push sends nothing.
            if (!File.Exists(Path.Combine(indexPath, "modules-metadata.ncconf")))
                return buckets;
            foreach (Common.Module.Dom.Index index in new ModuleMetaDataManager(indexPath).GetAllConfiguredIndexes() ?? new Common.Module.Dom.Index[0])
            {
                DirectoryInfo folder = new DirectoryInfo(Path.Combine(indexPath, index.Path));
                // Replica indexes and index folders missing on disk are skipped, so only main
                // copies are measured and sent.
                if (index.Type == "replica" || !folder.Exists)
                    continue;
                // Example: for index "books", the folders "books-0" and "books-12" give ids 0 and
                // 12, while "books-x" is dropped because its suffix is not an integer.
                foreach (DirectoryInfo bucket in folder.GetDirectories(index.Name + "-*"))
                    if (int.TryParse(bucket.Name.Substring(index.Name.Length + 1), out int id))
                        buckets.Add((index.Name, bucket, id));
            }
            return buckets;
        }

        public long GetDirectorySize(string indexPath, string topology)
        {
            // Only the top-level files of each bucket folder are counted, because GetFiles with no
            // arguments does not descend into subfolders.
            return MainIndexBuckets(indexPath).Sum(bucket => bucket.Bucket.GetFiles().Sum(file => file.Length));
        }

        public int GetbucketCount(string indexPath, string topology)
        {
            return MainIndexBuckets(indexPath).Count;
        }

        public void DataPusher(string indexPath, string topology, IDictionary<string, List<int>> ownershipMap, string targetCache, string targetServer, bool runInBackground)
        {
            var buckets = MainIndexBuckets(indexPath);
            // Total is computed from the same bucket list that PushIndex is given.
            IndexPush push = new IndexPush { Total = buckets.Sum(bucket => bucket.Bucket.GetFiles().Sum(file => file.Length)) };
            // The source cache is the one whose Lucene module keeps its index in this folder; each of its nodes pushes its own part.
            foreach (Config.NewDom.CacheServerConfig config in CacheConfigManager.GetConfiguredCaches())
                if (LuceneIndexPath(config) is string path && Path.GetFullPath(Path.Combine(path, "data")) == Path.GetFullPath(indexPath))
                {
                    // Whole percents, the first nodes one more, so the import tool's sum of them is exactly 100 once all are done.
                    Config.NewDom.ServerNode[] nodes = config.CacheDeployment?.Servers?.ServerNodeList ?? new Config.NewDom.ServerNode[0];
                    // Example: with three nodes, 100/3 = 33 and 100%3 = 1, so the node at position
                    // 0 gets 34 and the others get 33, a total of 100. A node not found in the
                    // list (position -1) gets 33. count is at least 1, so an empty node list
                    // cannot divide by zero.
                    int count = Math.Max(1, nodes.Length), index = Array.FindIndex(nodes, node => node.IP == GetClusterIP());
                    push.Share = 100 / count + (index >= 0 && index < 100 % count ? 1 : 0);
                }
            // The push is registered before sending starts, so progress queries find it. It
            // replaces any earlier push for the same folder.
            lock (_indexPushes)
                _indexPushes[indexPath] = push;

            // In the foreground case Task is already complete while PushIndex runs, so a query
            // during the push reports the full Share. An exception then reaches the caller of
            // DataPusher instead of faulting the task.
            push.Task = runInBackground ? Task.Run(() => PushIndex(push, buckets, ownershipMap, targetCache, targetServer)) : Task.CompletedTask;
            if (!runInBackground)
                PushIndex(push, buckets, ownershipMap, targetCache, targetServer);
        }

        /// <summary>The IndexPath of the cache's enabled Lucene module; null when it has none.</summary>
        private static string LuceneIndexPath(Config.NewDom.CacheServerConfig config)
        {
            // Only an enabled module with the Lucene module name counts, and the first such module
            // is used. A module without an IndexPath parameter gives null.
            Config.Dom.Module module = config?.CacheSettings?.Modules?.ExternalModules?.FirstOrDefault(m => m.Enable && m.ModuleName == ModuleUtil.LUCENE_MODULE_NAME);
            return module?.Parameters?.FirstOrDefault(p => p.Name == "IndexPath")?.ParamValue;
        }

        private void PushIndex(IndexPush push, List<(string IndexName, DirectoryInfo Bucket, int Id)> buckets, IDictionary<string, List<int>> ownershipMap, string targetCache, string targetServer)
        {
            // One connection is opened per IP and reused for the target server and every owner.
            // The finally block disposes them all, even when a send fails.
            var targets = new Dictionary<string, ICacheServer>();
            ICacheServer Target(string ip)
            {
                if (!targets.TryGetValue(ip, out ICacheServer server))
                    targets[ip] = server = new ServiceControl.NCacheRPCService(ip, ServiceConfiguration.ManagementPort).GetCacheServer(TimeSpan.FromSeconds(30));
                return server;
            }
            try
            {
                Config.NewDom.CacheServerConfig target = Target(targetServer).GetNewConfiguration(targetCache)
                    ?? throw new ManagementException("Cache '" + targetCache + "' is not registered on " + targetServer + ".");
                string targetIndexPath = Path.Combine(LuceneIndexPath(target) ?? throw new ManagementException("Cache '" + targetCache + "' has no Lucene index path."), "data");
                // In the partitioned-replica topology, files go under "<index>/main" inside the
                // target's data folder; otherwise they go straight under the index name.
                bool replicated = target.CacheSettings.CacheTopology.Topology == "partitioned-replica";
                var listed = new HashSet<string>();
                foreach (var (indexName, bucket, id) in buckets)
                {
                    string owner = ownershipMap.FirstOrDefault(pair => pair.Value.Contains(id)).Key
                        ?? throw new ManagementException("Bucket " + id + " has no owner in the ownership map of cache '" + targetCache + "'.");
                    string ownerIp = owner.Split(':')[0];
                    ICacheServer server = Target(ownerIp);
                    string indexFolder = replicated ? Path.Combine(indexName, "main") : indexName;
                    // Index metadata is written once for each owner IP and index name pair, before
                    // that owner's first file.
                    if (listed.Add(ownerIp + "/" + indexName))
                        server.WriteIndexMetaInfo(targetIndexPath, indexFolder, indexName, false);
                    foreach (FileInfo file in bucket.GetFiles())
                    {
                        using (FileHandler reader = new FileHandler(string.Empty))
                        {
                            long offset = 0;
                            // The offset starts at 0 and is replaced each round by the owner's
                            // reply; the loop ends once it reaches the file's length. An empty
                            // file sends a single empty chunk, marked complete, and then exits
                            // because 0 < 0 is false.
                            do
                            {
                                DataChunk chunk = new DataChunk();
                                chunk.InitializeChunk(file.Length == 0 ? new byte[0] : reader.ReadFile(file.FullName, offset), id, file.Name, ownerIp, bucket.Name, Path.Combine(targetIndexPath, indexFolder), offset);
                                chunk.IsFileCompleted = file.Length == 0 || reader.CurrentPosition == file.Length;
                                long sent = chunk.indexData.Length;
                                offset = server.SendLuceneIndexByBucket(chunk);
                                // A chunk's bytes are counted only after the owner has accepted
                                // it.
                                Interlocked.Add(ref push.Sent, sent);
                            }
                            while (offset < file.Length);
                        }
                    }
                }
            }
            finally
            {
                foreach (ICacheServer server in targets.Values)
                    server.Dispose();
            }
        }

        public float GetIndexTransferredPercentageOrDeleteClient(string indexPath, bool deleteClient)
        {
            IndexPush push;
            lock (_indexPushes)
            {
                // With deleteClient, the push is removed and 0 is returned without its task state
                // being looked at.
                _indexPushes.TryGetValue(indexPath, out push);
                if (deleteClient)
                {
                    _indexPushes.Remove(indexPath);
                    return 0;
                }
            }
            if (push == null)
                return 0;
            // A failed push throws on every query until it is removed with deleteClient.
            if (push.Task.IsFaulted)
                throw new ManagementException("The index push from " + indexPath + " failed: " + push.Task.Exception.GetBaseException().Message);
            if (push.Task.IsCompleted)
                return push.Share;
            // Example: Share 34, Total 1000 and Sent 250 give 8.5. A Total of 0 returns 0 instead
            // of dividing by zero.
            return push.Total == 0 ? 0 : Interlocked.Read(ref push.Sent) * (float)push.Share / push.Total;
        }
    }
}
