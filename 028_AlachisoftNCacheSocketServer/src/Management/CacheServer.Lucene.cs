using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            return new DistributionMapPersister(string.IsNullOrEmpty(indexPath) ? Common.AppUtil.MapDistributionDir : indexPath, cacheId).LoadDistributionInfo();
        }

        public Node[] GetCacheServers(string cacheId)
        {
            Config.NewDom.CacheServerConfig config = CacheConfigManager.GetConfiguredCache(cacheId);
            Config.NewDom.ServerNode[] servers = config?.CacheDeployment?.Servers?.ServerNodeList;
            if (servers == null) return new Node[0];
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
            string bucketPath = Path.Combine(chunk.indexPath, chunk.indexName);
            FileManager manager;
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
    }
}
