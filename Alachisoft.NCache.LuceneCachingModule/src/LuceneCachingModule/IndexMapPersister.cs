/*
 * Saves and loads an IndexMap as a file named after the index with the ".modulemap" extension,
 * using the base class's Load and StoreOrOverWrite. For example, index path "idx" and file name
 * "books" give idx/books.modulemap. Maps pass through IndexMapUtil, which holds the buckets as a
 * typed list.
 */
using System;
using System.Linq;

using Alachisoft.NCache.Extensibility.Module;

namespace LuceneCachingModule
{
    public class IndexMapPersister : DistributionMapPersisterBase
    {
        public IndexMapPersister(string indexPath, string fileName)
        {
            this.PersistedFilePath = System.IO.Path.Combine(indexPath, fileName + ".modulemap");
        }

        public IndexMap LaodIndexMap()
        {

            string path = this.PersistedFilePath;
            try
            {
                // If Load yields null, the null-conditional returns null instead of a map.
                return Load<IndexMapUtil>(path)?.GetIndexMap();
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        public bool PersistIndexMap(IndexMap indexMap)
        {
            try
            {
                IndexMapUtil iUtil = GetIndexMapUtil(indexMap);
                // Writes a new file or replaces an existing one at PersistedFilePath; the result
                // is whatever StoreOrOverWrite returns.
                return StoreOrOverWrite<IndexMapUtil>(iUtil);
            }
            catch (Exception exc)
            {
                throw exc;
            }

        }

        private IndexMapUtil GetIndexMapUtil(IndexMap indexMap)
        {

            try
            {
                // Cast throws InvalidCastException if any entry in InstalledHashMap is not a
                // HashMapBucket. LastGeneratedTime is stored along with the buckets.
                return new IndexMapUtil()
                {
                    BucketsMap = indexMap.InstalledHashMap.Cast<Alachisoft.NCache.Common.DataStructures.HashMapBucket>().ToList(),
                    MapId = indexMap.MapId,
                    MapVersion = indexMap.MapVersion,
                    IndexName = indexMap.IndexName,
                    LastGeneratedTime = indexMap.LastGeneratedTime
                };

            }
            catch (Exception exc)
            {
                throw exc;
            }
        }
    }
}
