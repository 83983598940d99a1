using System;
using System.IO;
using static System.IO.File;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Serialization;
using System.Linq;

namespace Alachisoft.NCache.Extensibility.Module
{
    /// <summary>
    /// Handles persistence of hash map in a specified location.
    /// </summary>
    public class DistributionMapPersister : DistributionMapPersisterBase
    {
        /// <summary>
        /// Static, so loads and saves of every persister, for every cache and folder, share this
        /// one lock.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Create an instance of hash map persister.
        /// </summary>
        /// <param name="indexPath">path where the map is to be persisted.</param>
        /// <param name="cacheName">Name of the cache</param>
        public DistributionMapPersister(string indexPath, string cacheName)
        {
            // One file per cache. For example, cache "c1" is stored as c1.modulemap inside
            // indexPath. The folder is created if missing.
            string fileName = cacheName + FILE_EXTENSION;
            PersistedFilePath = Path.Combine(indexPath, fileName);

            if (!Directory.Exists(indexPath))
            {
                Directory.CreateDirectory(indexPath);
            }

        }

        /// <summary>
        /// Loads the saved hash map from file system.
        /// </summary>
        public DistributionInfo LoadDistributionInfo()
        {
            string filePath = PersistedFilePath;
            try
            {
                lock (_lock)
                {
                    // Throws when the file is missing. Returns null when the file is empty.
                    return Load<DistributionInfoMapper>(filePath)?.GetDistributionInfo();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Saves the hash map in file system.
        /// </summary>
        /// <param name="distributionInfo">distribution info which is to be persisted</param>
        public bool PersistDistributionInfo(DistributionInfo distributionInfo)
        {
            try
            {
                lock (_lock)
                {
                    // Conversion happens inside the lock so the saved map and the write are not
                    // interleaved with another save.
                    DistributionInfoMapper mapper = GetDistributionInfoMapper(distributionInfo);
                    return StoreOrOverWrite(mapper);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Helper method for getting DistributionInfoMapper from DistributionInfo
        /// </summary>
        /// <param name="distributionInfo">distribution info whose mapper is to be created</param>
        /// <returns>mapper corresponding to distribution info</returns>
        private DistributionInfoMapper GetDistributionInfoMapper(DistributionInfo distributionInfo)
        {
            try
            {
                // DistributionMaps must be non-null, and every Hashmap entry must be a
                // HashMapBucket or Cast throws.
                return new DistributionInfoMapper()
                {
                    BucketsMap = distributionInfo.DistributionMaps.Hashmap.Cast<HashMapBucket>().ToList(),
                    BucketOwnershipMap = HashtableArrayListToDictionary<HashMapBucket>(distributionInfo.DistributionMaps.BucketsOwnershipMap),
                    BucketsStats = HashtableToDictionary<int, Caching.Statistics.BucketStatistics>(distributionInfo.BucketsStats),
                    PartitionNodesInfo = HashtableArrayListToDictionary<string,PartNodeInfo>(distributionInfo.PartitionNodesInfo),
                    CacheNodes = distributionInfo.CacheNodes,
                    CacheName = distributionInfo.CacheName,
                    MapId = distributionInfo.MapId,
                    MapVersion = distributionInfo.MapVersion,
                    TotalBuckets = distributionInfo.TotalBuckets
                };
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Loads the persisted data in given filepath and converts to corresponding hash map.
        /// </summary>
        /// <param name="filePath">file path from where data is to be loaded</param>
        /// <returns>hash map loaded from specified file path</returns>
        private T Load<T>(string filePath)
        {
            T result = default(T);
            if (System.IO.File.Exists(filePath))
            {
                string json = System.IO.File.ReadAllText(filePath);
                if (string.IsNullOrEmpty(json))
                {
                    return result;
                }
                try
                {
                    result = PersistenceModuleJsonFormatter.DeserializeObject<T>(json);
                }
                catch (Exception ex)
                {
                    throw new Exception("An error occurred while reading distribution file " + filePath, ex);
                }
            }
            else
            {
                throw new Exception("Could not find Lucene distribution map file at '" + filePath + "'.");
            }
            return result;
        }

        /// <summary>
        /// Stores the given hash map to the file system specified.
        /// If previous copy already exists in the file system it is overwritten.
        /// </summary>
        /// <param name="distributioninfo">hash map mapper to be saved</param>
        private bool StoreOrOverWrite<T>(T distributioninfo)
        {
            bool isStored = false;
            FileStream fsWriter = null;
            string tempPersistedFilePath = PersistedFilePath + ".tmp";
            // FileMode.Create truncates any .tmp left over from an earlier failed save.
            fsWriter = new FileStream(tempPersistedFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            using (StreamWriter fileWriter = new StreamWriter(fsWriter))
            {
                string json = PersistenceModuleJsonFormatter.SerializeObject(distributioninfo);
                fileWriter.Write(string.Empty);
                fileWriter.Write(json);
                fileWriter.Flush();
                // Closing the writer also closes fsWriter, so the later Close is a no-op.
                fileWriter.Close();

                if (System.IO.File.Exists(PersistedFilePath))
                {
                    System.IO.File.Delete(PersistedFilePath);
                }
                System.IO.File.Move(tempPersistedFilePath, PersistedFilePath);

                isStored = true;
            }
            if (fsWriter != null)
            {
                fsWriter.Close();
            }

            return isStored;
        }

        /// <summary>
        /// Checks if the specified file exists at the location
        /// </summary>
        /// <returns>true if file exists at the given path</returns>
        private bool IsExists()
        {
            return File.Exists(PersistedFilePath);
        }
    }
}
