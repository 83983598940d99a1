/*
 * Declares what a persistence store implements: it gets a database name and parameters through
 * Initialize, can test, create, verify or destroy the store, and reads, writes and removes entries
 * by dataset and key. Writes take StorageEntryInfo while reads return plain strings, and each
 * single-key call has a batch overload over a collection or dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.Runtime.DataPersistence
{
    /// <summary>
    /// A store that keeps cache data as string values under string keys, grouped in datasets.
    /// </summary>
    public interface IDataPersistenceProvider : IDisposable
    {
        void Initialize(string databaseName, IDictionary parameters);

        void TestConnection();

        void CreateStore();

        void VerifyStore();

        void StoreData(DatasetIdentifier dataSetIdentifier, string key, StorageEntryInfo entryInfo);

        void StoreData(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> keyValuePairs);

        KeyValuePair<string, string> LoadData(DatasetIdentifier dataSetIdentifier, string key);

        IDictionary<string, string> LoadData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys);

        IDictionary<string, string> LoadDataset(DatasetIdentifier dataSetIdentifier);

        /// <summary>
        /// Returns a reader rather than a dictionary, so the caller moves through the dataset pair
        /// by pair and disposes the reader to release what it holds.
        /// </summary>
        IDataReader<string, string> GetDatasetReader(DatasetIdentifier dataSetIdentifier);

        void RemoveData(DatasetIdentifier dataSetIdentifier, string key);

        void RemoveData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys);

        void RemoveSafeDeletedRows();

        void ClearDataset(DatasetIdentifier dataSetIdentifier);

        void DisposeDataset(DatasetIdentifier dataSetIdentifier);

        void Destroy();

        long GetDatasetItemsCount(DatasetIdentifier dataSetIdentifier);
    }
}
