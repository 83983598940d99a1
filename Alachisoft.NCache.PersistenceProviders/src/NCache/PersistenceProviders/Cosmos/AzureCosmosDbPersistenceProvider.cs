/*
 * Persists cache datasets in Azure Cosmos DB, storing every entry as a CosmosItem in one container
 * whose partition key is the dataset id, so each dataset maps to one partition. Initialize builds
 * the CosmosClient from the ConnectionString parameter and must run before anything else. The
 * database and container are resolved lazily by InitializeDBIfNull on the first data call and then
 * cached in fields for later calls. Store, load and remove calls block on the SDK's async methods,
 * and reads and deletes turn a NotFound response into a missing result instead of an error.
 */
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.DataPersistence;
using Microsoft.Azure.Cosmos;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;

namespace Alachisoft.NCache.PersistenceProviders.Cosmos
{
    public class AzureCosmosDbPersistenceProvider : IDataPersistenceProvider
    {
        #region [ Fields ]

        private CosmosClient _cosmosClient;
        /// <summary>
        /// _database and _container stay null until InitializeDBIfNull first succeeds, and are
        /// reused after that.
        /// </summary>
        private Database _database;
        private Container _container;
        string _databaseName = string.Empty;
        string _connectionString = string.Empty;
        /// <summary>
        /// The container name and partition path are fixed. The path must match the JSON name that
        /// CosmosItem gives DatasetId, so the partition key passed on each call matches the value
        /// stored in the document.
        /// </summary>
        private string _containerId = "CacheItemsContainer";
        private string _containerPartitionPath = "/datasetId";

        #endregion

        #region [ Interface Implementation ]
        public void Initialize(string databaseName, IDictionary parameters)
        {
            this._databaseName = databaseName;
            if (parameters != null)
            {
                // If parameters is null or has no ConnectionString entry, the field keeps its
                // current value. A non-string value becomes null through the as cast.
                if (parameters.Contains("ConnectionString"))
                    _connectionString = parameters["ConnectionString"] as string;
            }

            _cosmosClient = new CosmosClient(_connectionString, new CosmosClientOptions() { ApplicationName = "AzureCosmosDbPersistenceProvider" });
        }

        /// <summary>
        /// Checks that the account is reachable by creating or opening a throwaway database named
        /// TestDb and then issuing its delete.
        /// </summary>
        public void TestConnection()
        {
            string dbId = "TestDb";

            var db = CreateDatabase(dbId);

            db.DeleteAsync();
        }

        /// <summary>
        /// Fails if the database already exists. When the name is free, GetExistingDatabase creates
        /// the database and deletes it again, and CreateDatabase then makes it for good.
        /// </summary>
        public void CreateStore()
        {
            var db = GetExistingDatabase(_databaseName);
            if (db != null)
                throw new ConfigurationErrorsException("Database already exists");

            CreateDatabase(_databaseName);
        }

        /// <summary>
        /// When the database is missing, GetExistingDatabase's probe creates it and then deletes
        /// it, so nothing is left behind before this throws.
        /// </summary>
        public void VerifyStore()
        {
            var db = GetExistingDatabase(_databaseName);

            if (db == null)
                throw new ConfigurationErrorsException("Database does not exist OR is not accessible");
        }



        /// <summary>
        /// Upserts, so storing an existing key replaces its value instead of failing. The key
        /// becomes the Cosmos id, and the dataset id both fills the document's datasetId field and
        /// selects the partition.
        /// </summary>
        public void StoreData(DatasetIdentifier dataSetIdentifier, string key, StorageEntryInfo entryInfo)
        {
            string datasetId = dataSetIdentifier.DatasetId;

            if (string.IsNullOrEmpty(datasetId))
                throw new ArgumentNullException("datasetId");

            if (entryInfo.Data == null)
                throw new ArgumentException(nameof(entryInfo.Data));

            var partitionkey = GetPartitionKey(datasetId);

            CosmosItem cosmosItem = new CosmosItem()
            {
                Key = key,
                Value = entryInfo.Data,
                DatasetId = datasetId
            };

            // Arguments are validated before this call, so bad input throws without touching the
            // database.
            InitializeDBIfNull();

            _container.UpsertItemAsync(cosmosItem, partitionkey).Wait();
        }

        /// <summary>
        /// Sends one upsert per pair concurrently and waits for all of them. An empty dictionary
        /// yields no tasks and returns at once. A failed upsert surfaces as an AggregateException
        /// from Wait, and by then other items may already have been written.
        /// </summary>
        public void StoreData(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> keyValuePairs)
        {
            InitializeDBIfNull();

            string datasetId = dataSetIdentifier.DatasetId;

            if (string.IsNullOrEmpty(datasetId))
                throw new ArgumentNullException("datasetId");

            if (keyValuePairs == null)
                throw new ArgumentException(nameof(keyValuePairs));



            var partitionkey = GetPartitionKey(datasetId);

            List<System.Threading.Tasks.Task> tasks = new List<System.Threading.Tasks.Task>();

            foreach (var pair in keyValuePairs)
            {
                CosmosItem cosmosItem = new CosmosItem()
                {
                    Key = pair.Key,
                    Value = pair.Value.Data,
                    DatasetId = datasetId,
                };
                tasks.Add(_container.UpsertItemAsync(cosmosItem, partitionkey));
            }

            System.Threading.Tasks.Task.WhenAll(tasks).Wait();
        }

        public KeyValuePair<string, string> LoadData(DatasetIdentifier dataSetIdentifier, string key)
        {
            try
            {
                InitializeDBIfNull();
                string datasetId = dataSetIdentifier.DatasetId;
                // .Result wraps a failure in an AggregateException, which is why the catch block
                // looks at InnerException for the CosmosException.
                var response = _container.ReadItemAsync<CosmosItem>(key, GetPartitionKey(datasetId)).Result;

                CosmosItem cosmosItem = response.Resource;

                return new KeyValuePair<string, string>(key, cosmosItem.Value);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    CosmosException cex = ex.InnerException as CosmosException;

                    // A 404 means the key is not in this dataset's partition. It is reported as
                    // the key paired with a null value instead of an exception.
                    if (cex != null && cex.StatusCode == HttpStatusCode.NotFound)
                    {
                        return new KeyValuePair<string, string>(key, null);
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Reads keys one at a time through the single-key LoadData, so missing keys map to null. A
        /// key repeated in the collection makes Dictionary.Add throw.
        /// </summary>
        public IDictionary<string, string> LoadData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            InitializeDBIfNull();
            Dictionary<string, string> counters = new Dictionary<string, string>();
            foreach (string key in keys)
            {
                counters.Add(key, LoadData(dataSetIdentifier, key).Value);
            }
            return counters;
        }

        /// <summary>
        /// Pages through every document in the dataset's partition. The partition key in the
        /// request options scopes the SELECT * query, which has no WHERE clause of its own.
        /// </summary>
        public IDictionary<string, string> LoadDataset(DatasetIdentifier dataSetIdentifier)
        {
            InitializeDBIfNull();

            string datasetId = dataSetIdentifier.DatasetId;

            var feedIterator = _container.GetItemQueryIterator<CosmosItem>(new QueryDefinition("SELECT * FROM c"),
            requestOptions: new QueryRequestOptions { PartitionKey = GetPartitionKey(datasetId) });

            Dictionary<string, string> results = new Dictionary<string, string>();
            // Each ReadNextAsync returns one page, and looping until HasMoreResults is false
            // collects every page.
            while (feedIterator.HasMoreResults)
            {
                var batchResponse = feedIterator.ReadNextAsync().Result;

                foreach (var item in batchResponse.Resource)
                {
                    results.Add(item.Key, item.Value);
                }
            }

            return results;
        }

        /// <summary>
        /// Deleting a key that is not present does nothing: the service's 404 is swallowed and any
        /// other failure is rethrown.
        /// </summary>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, string key)
        {
            try
            {
                InitializeDBIfNull();
                string datasetId = dataSetIdentifier.DatasetId;
                _container.DeleteItemAsync<CosmosItem>(key, GetPartitionKey(datasetId)).Wait();
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    CosmosException cex = ex.InnerException as CosmosException;

                    if (cex != null && cex.StatusCode == HttpStatusCode.NotFound)
                    {
                        return;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Deletes run concurrently, and Wait throws one AggregateException. The catch inspects
        /// only that exception's InnerException, and a NotFound there ends the method without
        /// rethrowing.
        /// </summary>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            try
            {
                InitializeDBIfNull();

                var partitionkey = GetPartitionKey(dataSetIdentifier.DatasetId);

                List<System.Threading.Tasks.Task> tasks = new List<System.Threading.Tasks.Task>();

                foreach (var key in keys)
                {
                    tasks.Add(_container.DeleteItemAsync<CosmosItem>(key, partitionkey));

                }

                System.Threading.Tasks.Task.WhenAll(tasks).Wait();
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    CosmosException cex = ex.InnerException as CosmosException;

                    if (cex != null && cex.StatusCode == HttpStatusCode.NotFound)
                    {
                        return;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Clears by loading every item of the dataset and deleting their keys, which costs one
        /// full read plus one delete per item.
        /// </summary>
        public void ClearDataset(DatasetIdentifier dataSetIdentifier)
        {
            InitializeDBIfNull();

            var items = LoadDataset(dataSetIdentifier);

            RemoveData(dataSetIdentifier, items.Keys);
        }

        /// <summary>
        /// Deletes the whole database, taking the container and every dataset with it.
        /// </summary>
        public void Destroy()
        {
            InitializeDBIfNull();
            _database.DeleteAsync().Wait();
        }

        public void Dispose()
        {
            _cosmosClient.Dispose();
        }

        public void DisposeDataset(DatasetIdentifier dataSetIdentifier)
        {
            // NO DISPOSE REQUIRED
        }

        /// <summary>
        /// Counts with a LINQ Count scoped to the dataset's partition.
        /// allowSynchronousQueryExecution must be true for Count to run synchronously on this
        /// queryable.
        /// </summary>
        public long GetDatasetItemsCount(DatasetIdentifier dataSetIdentifier)
        {
            InitializeDBIfNull();
            string datasetId = dataSetIdentifier.DatasetId;
            if (string.IsNullOrEmpty(datasetId))
                throw new ArgumentNullException("datasetId");

            return _container.GetItemLinqQueryable<CosmosItem>(allowSynchronousQueryExecution: true,
                requestOptions: new QueryRequestOptions()
                {
                    PartitionKey = GetPartitionKey(datasetId)
                }).Count();
        }

        /// <summary>
        /// Loads the whole partition into a list before returning. The reader therefore never calls
        /// Cosmos again and shows the data as it was at this call.
        /// </summary>
        public IDataReader<string, string> GetDatasetReader(DatasetIdentifier dataSetIdentifier)
        {
            InitializeDBIfNull();

            string datasetId = dataSetIdentifier.DatasetId;

            var feedIterator = _container.GetItemQueryIterator<CosmosItem>(new QueryDefinition("SELECT * FROM c"),
            requestOptions: new QueryRequestOptions { PartitionKey = GetPartitionKey(datasetId) });

            List<CosmosItem> items = new List<CosmosItem>();
            while (feedIterator.HasMoreResults)
            {
                var batchResponse = feedIterator.ReadNextAsync().Result;

                foreach (var item in batchResponse.Resource)
                {
                    items.Add(item);
                }
            }

            return new AzureCosmosDbDataReader(items.GetEnumerator());
        }

        #endregion

        #region [ Private Methods ]

        /// <summary>
        /// Creates the database if it is absent and returns it in either case.
        /// </summary>
        private Database CreateDatabase(string databaseName)
        {
            return _cosmosClient.CreateDatabaseIfNotExistsAsync(databaseName).Result.Database;
        }

        /// <summary>
        /// Uses CreateDatabaseIfNotExistsAsync to tell whether the database exists. A 200 OK means
        /// it already existed and is returned. Any other status, such as 201 Created, means this
        /// call just created it, so it is deleted again and null is returned.
        /// </summary>
        private Database GetExistingDatabase(string databaseName)
        {
            var db = _cosmosClient.CreateDatabaseIfNotExistsAsync(databaseName).Result;
            if (db.StatusCode == HttpStatusCode.OK)
                return db.Database;
            
            db.Database.DeleteAsync().Wait();
            
            return null;
        }

        /// <summary>
        /// Binds _database and _container on first use. It throws if the database does not exist,
        /// and creates the fixed container inside it when the container is missing.
        /// </summary>
        void InitializeDBIfNull()
        {
            if (_database == null)
            {
                _database = GetExistingDatabase(_databaseName);

                if (_database == null)
                    throw new ConfigurationErrorsException("Database does not exist OR is not accessible");

                _container = _database.CreateContainerIfNotExistsAsync(_containerId, _containerPartitionPath).Result.Container;
            }
        }

        public void RemoveSafeDeletedRows()
        {
            
        }
        #endregion

        /// <summary>
        /// Wraps the dataset id as the Cosmos partition key that every data operation uses.
        /// </summary>
        static PartitionKey GetPartitionKey(string datasetId)
        {
            return new PartitionKey(datasetId);
        }
    }
}
