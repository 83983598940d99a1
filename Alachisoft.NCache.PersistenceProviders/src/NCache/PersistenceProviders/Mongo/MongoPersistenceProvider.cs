using Alachisoft.NCache.Runtime.DataPersistence;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using MongoDB.Driver.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Alachisoft.NCache.PersistenceProviders.Mongo
{
    /// <summary>
    /// Stores each dataset as one MongoDB collection of MongoItem documents holding a Key and a
    /// Value string. Initialize must run before any other member, since every member reaches the
    /// server through the client it builds.
    /// </summary>
    public class MongoPersistenceProvider : IDataPersistenceProvider
    {
        #region | Fields |

        private MongoClient _mongoClient;
        private object _collectionConcurrencyLock = new object();
        private string connString;
        private IMongoDatabase _mongoDatabase;
        private string _databaseName = string.Empty;
        /// <summary>
        /// Holds the collection names seen by the last TestConnection, CreateStore or VerifyStore.
        /// Collections created later by TryGetCollection are not in it.
        /// </summary>
        private List<string> collList = new List<string>();
        /// <summary>
        /// Caches collection handles by dataset ID, so each collection is only listed, created and
        /// indexed the first time it is asked for. Reads and writes of this map happen only under
        /// _collectionConcurrencyLock.
        /// </summary>
        private Dictionary<string, IMongoCollection<MongoItem>> _mongoCollections = new Dictionary<string, IMongoCollection<MongoItem>>();

        #endregion


        /// <summary>
        /// Should be called immediately after the constructor.
        /// </summary>
        public void Initialize(string databaseName, IDictionary parameters)
        {
            _databaseName = databaseName;

            string connectionStringKey = "ConnectionString";

            // With no parameters, or no "ConnectionString" entry, connString stays unset and the
            // settings parse below gets no string to read.
            if (parameters != null && parameters.Contains(connectionStringKey))
                connString = parameters[connectionStringKey] as string;

            var connectionObject = MongoClientSettings.FromConnectionString(connString);
            _mongoClient = new MongoClient(connectionObject);          
        }

        #region | Public Methods |


        /// <summary>
        /// Tests the connection with Mongo given the credentials.
        /// </summary>
        public void TestConnection()
        {
            _mongoDatabase = _mongoClient.GetDatabase(_databaseName);
            try
            {
                // A ping is the lightest command that proves the server is reachable and that the
                // credentials are accepted.
                var task = _mongoDatabase.RunCommandAsync((Command<BsonDocument>)"{ping:1}");
                // Waits at most 90000 ms, which is 90 seconds, and a timeout is reported as the
                // same connection failure as a faulted task.
                if (!task.Wait(90000))
                {
                    throw new Exception("Connection with database failed.");
                }
            }
            catch (Exception ex)
            {
                // A faulted Wait surfaces as an AggregateException with this generic message, so
                // it is rewrapped with a clearer message while the original is kept as the inner
                // exception.
                if (ex.Message.Contains("One or more errors occurred"))
                {
                    throw new Exception("Connection with database failed.", ex);
                }

                throw ex;
            }

            collList = _mongoDatabase.ListCollectionNames().ToList();
        }


        /// <summary>
        /// Create a new blank Store
        /// </summary>
        public void CreateStore()
        {
            // Fails if the database already exists, so an existing store is never adopted as a new
            // one.
            if (CheckIfDatabaseExists(_databaseName))
            {
                throw new Exception("Database '" + _databaseName + "' Already Exists");
            }

            // Getting a database handle does not create it on the server. It appears there only
            // once a collection is created in it.
            _mongoDatabase = _mongoClient.GetDatabase(_databaseName);

            collList = _mongoDatabase.ListCollectionNames().ToList();
        }

        /// <summary>
        /// Check if the store has a compatible schema
        /// </summary>
        public void VerifyStore()
        {
            // Verification only checks that the database exists. It does not inspect collections
            // or documents.
            if (!CheckIfDatabaseExists(_databaseName))
            {
                throw new Exception("Database '" + _databaseName + "' Does Not Exist");
            }

            _mongoDatabase = _mongoClient.GetDatabase(_databaseName);

            collList = _mongoDatabase.ListCollectionNames().ToList();
        }


        /// <summary>
        /// Gets the reader for the dataset sent by user. Returns null if not found.
        /// </summary>
        /// <param name="datasetId">The dataset ID of the table or equivalent, the reader has to be built on</param>
        /// <returns>MongoDataReader object</returns>
        public IDataReader<string, string> GetDatasetReader(DatasetIdentifier dataSetIdentifier)
        {
            var datasetId = dataSetIdentifier.DatasetId;

            if (string.IsNullOrEmpty(datasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            // A missing collection gives an empty reader instead of an error, and no collection is
            // created here.
            if (DatasetExists(datasetId) == false)
            {
                return MongoDataReader.GetEmptyReader();
            }


            IClientSessionHandle session = null;
            try
            {
                var collection = _mongoDatabase.GetCollection<MongoItem>(datasetId);
                // Disposing the session at the end of the using block ends it, and any transaction
                // still open is rolled back.
                using (session = _mongoClient.StartSession())
                {
                    StartMongoTransaction(session);
                    var dataset = new MongoDataset(collection.Find(new BsonDocument()));
                    CommitMongoTransaction(session);

                    return dataset.GetDataReader();
                }
            }
            catch (Exception ex)
            {
                // The session may still be null if StartSession itself threw.
                // AbortMongoTransaction tolerates a null session.
                AbortMongoTransaction(session);
                throw;
            }

        }

        /// <summary>
        /// Check if database already exists
        /// </summary>
        /// <param name="database">Database name</param>
        /// <returns>True if Database already Exists</returns>

        private bool CheckIfDatabaseExists(string database)
        {
            try
            {
                var dbs = _mongoClient.ListDatabaseNames().ToList();
                // The match is an exact, case-sensitive ordinal comparison with the database names
                // returned by the server.
                return dbs.Where(x => x.Equals(database)).Any();
            }
            catch (MongoAuthenticationException ex)
            {
                throw new Exception("Invalid Authentication provided.");
            }
            catch (TimeoutException ex)
            {
                throw new Exception("Could not communicate with server.");
            }
        }

        /// <summary>
        /// Store a given data item in store against the specific tag and dataset ID
        /// </summary>
        /// <param name="datasetId">The dataset ID of the table or equivalent, the data has to be stored in</param>
        /// <param name="key">The key to be stored.</param>
        /// <param name="storageEntryInfo">StorageDataInfo object</param>
        public void StoreData(DatasetIdentifier dataSetIdentifier, string key, StorageEntryInfo storageEntryInfo)
        {
            var datasetId = dataSetIdentifier.DatasetId;

            if (datasetId == null)
            {
                throw new ArgumentNullException("datasetId");
            }

            // Equals(null) is an instance call, so a null storageEntryInfo throws
            // NullReferenceException here rather than ArgumentNullException.
            if (storageEntryInfo.Equals(null))
            {
                throw new ArgumentNullException("storageEntryInfo");
            }

            var collection = TryGetCollection(dataSetIdentifier);
            var item = new MongoItem { Key = key, Value = storageEntryInfo.Data };
            using (IClientSessionHandle session = _mongoClient.StartSession())
            {
                try
                {
                    StartMongoTransaction(session);
                    // Insert adds a new document, or overwrites the Value of the document that
                    // already has the same Key, so no duplicate keys are created. Any other
                    // operation type updates the first matching document and does nothing when
                    // the key is absent.
                    if (storageEntryInfo.StoreOperationType == StoreOperationType.Insert)
                    {
                        var insertFilter = CreateSingleKeyFilter(key);
                        var insertUpdater = Builders<MongoItem>.Update.Set("Value", item.Value);
                        collection.UpdateOne(session, insertFilter, insertUpdater, new UpdateOptions { IsUpsert = true });
                    }
                    else
                    {
                        var filter = CreateSingleKeyFilter(key);
                        var updater = Builders<MongoItem>.Update.Set("Value", storageEntryInfo.Data);
                        collection.UpdateOne(session, filter, updater);
                    }
                    CommitMongoTransaction(session);
                }
                catch (Exception)
                {
                    AbortMongoTransaction(session);
                    throw;
                }
            }   
        }

        /// <summary>
        /// Store given data items in store against the specific tags and dataset ID
        /// </summary>
        /// <param name="datasetId">The dataset ID of the table or equivalent, the data has to be stored in</param>
        /// <param name="keyValuePairs">The dictionary containing the key(key) and the StorageDataInfo object of data to be stored</param>
        public void StoreData(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> keyValuePairs)
        {
            var datasetId = dataSetIdentifier.DatasetId;

            if (datasetId == null)
            {
                throw new ArgumentNullException("datasetId");
            }

            if (keyValuePairs == null)
            {
                throw new ArgumentNullException("value");
            }

            // An empty batch returns before anything else, since BulkWrite rejects an empty list
            // of requests.
            if (keyValuePairs.Count == 0)
            {
                return;
            }

            var collection = TryGetCollection(dataSetIdentifier);
            var mongoItems = new List<WriteModel<MongoItem>>();

            foreach (var keyValuePair in keyValuePairs)
            {
                var item = new MongoItem { Key = keyValuePair.Key, Value = keyValuePair.Value.Data };
                var filter = CreateSingleKeyFilter(keyValuePair.Key);
                var updater = Builders<MongoItem>.Update.Set("Value", item.Value);

                // Every entry is an upsert, whatever its StoreOperationType. An existing key gets
                // its Value overwritten and a missing key is inserted. For example, with keys {a,
                // b} and only a stored, a is updated and b is added.
                mongoItems.Add(new UpdateOneModel<MongoItem>(filter, updater) { IsUpsert = true });
            }

            using (var session = _mongoClient.StartSession())
            {
                try
                {
                    StartMongoTransaction(session);
                    // All the writes go in a single BulkWrite call, and on a non-standalone server
                    // they commit or abort together.
                    collection.BulkWrite(session, mongoItems.AsEnumerable());
                    CommitMongoTransaction(session);
                }
                catch (Exception)
                {
                    AbortMongoTransaction(session);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets a data item from store given the tag and dataset ID
        /// </summary>
        /// <param name="datasetId">The dataset ID of the table or equivalent, the data has to be retrieved from</param>
        /// <param name="key">The key to be retrieved.</param>
        /// <returns>Key againt value pair</returns>
        public KeyValuePair<string, string> LoadData(DatasetIdentifier dataSetIdentifier, string key)
        {
            var collection = TryGetCollection(dataSetIdentifier);
            var filter = CreateSingleKeyFilter(key);
            // Only the first match is returned when duplicate keys exist. A miss gives the key
            // paired with a null value instead of throwing.
            var result = collection.Find(filter).FirstOrDefault();

            if (result != null)
            {
                return new KeyValuePair<string, string>(key, result.Value);
            }
            else
            {
                return new KeyValuePair<string, string>(key, null);
            }
        }

        /// <summary>
        /// Gets a set of data matching given the tag and dataset ID
        /// </summary>
        /// <param name="datasetId">The dataset ID of the table or equivalent, the data has to be retrieved from</param>
        /// <param name="keys">All data that maps to one or more tags in this collection has to be retrieved.</param>
        /// <returns>Returns a matching dictionary</returns>
        public IDictionary<string, string> LoadData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            IDictionary<string, string> returnCollection = new Dictionary<string, string>();

            var collection = TryGetCollection(dataSetIdentifier);
            var filter = CreateManyKeyFilter(keys);
            var results = collection.Find(filter).ToList();

            if (results.Count > 0)
            {
                foreach (MongoItem item in results)
                {
                    // Dictionary.Add throws on a duplicate key, so two documents sharing a Key
                    // make this load fail. Keys not found are simply absent from the result.
                    returnCollection.Add(item.Key, item.Value);
                }
                return returnCollection;
            }

            return returnCollection;
        }

        public IDictionary<string, string> LoadDataset(DatasetIdentifier dataSetIdentifier)
        {

            IDictionary<string, string> returnCollection = new Dictionary<string, string>();

            var collection = TryGetCollection(dataSetIdentifier);
            var results = collection.Find(new BsonDocument()).ToList();

            if (results.Count > 0)
            {
                foreach (MongoItem item in results)
                {
                    returnCollection.Add(item.Key, item.Value);
                }
                return returnCollection;
            }

            return returnCollection;
        }

        /// <summary>
        /// Removes a data item given the tag and dataset ID
        /// </summary>
        /// <param name="datasetId">The dataset ID of the table or equivalent, the data has to be removed from</param>
        /// <param name="key">The keys to be removed.</param>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, string key)
        {
            var datasetId = dataSetIdentifier.DatasetId;

            // A null key is reported under the name "datasetId" as well.
            if (datasetId == null || key == null)
            {
                throw new ArgumentNullException("datasetId");
            }
            var collection = TryGetCollection(dataSetIdentifier);
            var filter = CreateSingleKeyFilter(key);

            using (IClientSessionHandle session = _mongoClient.StartSession())
            {
                try
                {
                    StartMongoTransaction(session);
                    collection.DeleteOne(session, filter);
                    CommitMongoTransaction(session);
                }
                catch (Exception)
                {
                    AbortMongoTransaction(session);
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes a set of data items matching given the tag and dataset ID
        /// </summary>
        /// <param name="datasetId">The dataset ID of the table or equivalent, the data has to be removed from</param>
        /// <param name="tags">The tags associated with deleting data. All data that maps to one or more tags in this collection has to be removed.</param>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            var datasetId = dataSetIdentifier.DatasetId;

            if (datasetId == null)
            {
                throw new ArgumentNullException("datasetId");
            }

            // A null keys collection throws NullReferenceException here, while an empty one
            // returns without touching the store.
            if (keys.Count == 0)
            {
                return;
            }
            var collection = TryGetCollection(dataSetIdentifier);
            var filter = CreateManyKeyFilter(keys);

            using (IClientSessionHandle session = _mongoClient.StartSession())
            {
                try
                {
                    StartMongoTransaction(session);
                    collection.DeleteMany(session, filter);
                    CommitMongoTransaction(session);
                }
                catch
                {
                    AbortMongoTransaction(session);
                    throw;
                }
            }
        }

        #endregion
        #region | Private methods |

        /// <summary>
        /// Creates a filter for searching a single key
        /// </summary>
        private FilterDefinition<MongoItem> CreateSingleKeyFilter(string key)
        {
            return Builders<MongoItem>.Filter.Eq(x => x.Key, key);
        }

        /// <summary>
        /// Creates a filter for searching multiple keys
        /// </summary>
        private FilterDefinition<MongoItem> CreateManyKeyFilter(ICollection<string> keys)
        {
            return Builders<MongoItem>.Filter.In("Key", keys);
        }

        /// <summary>
        /// Attemps to get or create collection
        /// </summary>
        /// <param name="datasetId">Name of collection to be create if doesn't exits</param>
        /// <returns>Found or newly created collection</returns>
        private IMongoCollection<MongoItem> TryGetCollection(DatasetIdentifier dataSetIdentifier)
        {
            try
            {
                IMongoCollection<MongoItem> mongoCollection = null;
                string datasetId = dataSetIdentifier.DatasetId;

                // Lets data calls work without an earlier TestConnection, CreateStore or
                // VerifyStore, as long as the database already exists.
                if (_mongoDatabase == null)
                {
                    if (CheckIfDatabaseExists(_databaseName))
                    {
                        _mongoDatabase = _mongoClient.GetDatabase(_databaseName);
                    }
                    else
                    {
                        throw new Exception("Could not communicate with server.");
                    }
                }

                lock (_collectionConcurrencyLock)
                {
                    IMongoCollection<MongoItem> collection;

                    // Only the lookup, create and register steps are serialized. The index
                    // creation below runs outside the lock.
                    if (_mongoCollections.TryGetValue(datasetId, out collection))
                    {
                        return collection;
                    }

                    if (_mongoDatabase.ListCollectionNames().ToList().Contains(datasetId) == false)
                    {
                        // The name check and CreateCollection run under the same lock, so two
                        // threads here cannot both try to create the collection.
                        _mongoDatabase.CreateCollection(datasetId);
                    }

                    mongoCollection = _mongoDatabase.GetCollection<MongoItem>(datasetId);
                    _mongoCollections.Add(datasetId, mongoCollection);
                }

                var keys = Builders<MongoItem>.IndexKeys.Ascending(item => item.Key);
                // Runs on every first-time lookup. Creating an index that already exists with the
                // same keys completes without error on the server. The index is ascending on Key
                // and not unique.
                mongoCollection.Indexes.CreateOne(new CreateIndexModel<MongoItem>(keys));

                return mongoCollection;
            }
            catch (Exception)
            {

                throw;
            }

        }

        private bool DatasetExists(string dataserId)
        {

            var dbList = _mongoDatabase.ListCollectionNames().ToList();
            return dbList.Contains(dataserId);
        }

        #endregion

        public void RemoveSafeDeletedRows()
        {
            // Not required as there is no counter tables in Mongo as well.
        }

        public void ClearDataset(DatasetIdentifier dataSetIdentifier)
        {
            var datasetId = dataSetIdentifier.DatasetId;
            // Drops the whole collection, but the handle cached in _mongoCollections is kept and
            // still points to the dropped name.
            _mongoDatabase.DropCollection(datasetId);
        }

        public void Destroy()
        {
            // Drops the whole database with every dataset in it. This cannot be undone.
            _mongoClient.DropDatabase(_databaseName);
        }

        public void Dispose()
        {

        }

        public void DisposeDataset(DatasetIdentifier datasetId)
        {
        }

        public long GetDatasetItemsCount(DatasetIdentifier dataSetIdentifier)
        {
            string datasetId = dataSetIdentifier.DatasetId;
            // Decides by the current collection names on the server, so a missing dataset counts
            // as 0.
            if (!DatasetExists(datasetId))
            {
                return 0;
            }
            IMongoCollection<MongoItem> mongoCollection = _mongoDatabase.GetCollection<MongoItem>(datasetId);
            return mongoCollection.CountDocuments(new BsonDocument());
        }
        // Starts a transaction if the server type is compatible i.e. not a standalone server
        private void StartMongoTransaction(IClientSessionHandle session)
        {
            // Standalone servers do not support multi-document transactions, so there the
            // operations run without a transaction. Start, commit and abort use the same check so
            // they stay paired.
            if (_mongoClient?.Cluster?.Description?.Type != ClusterType.Standalone)
            {
                var txOptions = new TransactionOptions(readConcern: ReadConcern.Local,
                                                       readPreference: ReadPreference.Primary,
                                                       writeConcern: WriteConcern.WMajority);
                session.StartTransaction(txOptions);
            }
        }
        private void CommitMongoTransaction(IClientSessionHandle session)
        {
            if (_mongoClient?.Cluster?.Description?.Type != ClusterType.Standalone)
            {
                session.CommitTransaction();
            }
        }
        private void AbortMongoTransaction(IClientSessionHandle session)
        {
            if (_mongoClient?.Cluster?.Description?.Type != ClusterType.Standalone
                && session != null)
            {
                session.AbortTransaction();
            }
        }
    }
}
