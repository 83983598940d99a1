/*
 * Keeps NCache's persisted key/value strings in LiteDB databases on disk, one LiteDataset per
 * dataset id, held in a dictionary that is only touched under a shared lock. The constructor fixes
 * the database open mode and checkpoint size, Initialize reads the storage path and test settings,
 * and CreateStore or VerifyStore then check the directories and run TestConnection before data is
 * used. Every data operation follows the same path: validate the id, fetch or create the dataset
 * through GetOrCreateDataset, take that dataset's read or write lock, open its database, and wrap
 * writes in a transaction. An IOException marks the dataset for reinitialization before being
 * rethrown, and DisposeDataset, Dispose and Destroy release datasets, with Destroy also deleting
 * the store directory.
 */
using System.IO;
using System;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Runtime.DataPersistence;
using System.Collections.Generic;
using LiteDB;
using Alachisoft.NCache.Runtime.Exceptions;
using System.Collections.Concurrent;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using System.Threading;

namespace Alachisoft.NCache.PersistenceProviders.LiteDB
{
    /// <summary>
    /// File System persistence provider class.
    /// </summary>
    internal class LiteDBProvider : IDataPersistenceProvider, IDisposable
    {
        const string EXTENSION = ".ncdb";
        /// <summary>
        /// Every read, write, count and clear in this class goes to this one collection inside each
        /// dataset's database.
        /// </summary>
        const string COLLECTION_NAME = "NCacheCollection";
        /// <summary>
        /// Key written before "=" in the shared test file by TestConnection, and searched for when
        /// the file is read back.
        /// </summary>
        const string TEST_CONNECTION_INFO = "TestConnectionInfo";
        /// <summary>
        /// Store directory, built in Initialize as the base path combined with the database name;
        /// metadata datasets are created directly in it.
        /// </summary>
        private string _cacheFilesStoragePath = string.Empty;
        /// <summary>
        /// The "data" subdirectory of the store directory; every dataset that is not a metadata
        /// dataset is created here.
        /// </summary>
        private string _cacheentriesFilesStoragePath = string.Empty;
        /// <summary>
        /// Directory that must already exist for TestConnection to pass; the shared test file is
        /// placed directly in it.
        /// </summary>
        private string _baseDirectoryPath = string.Empty;
        /// <summary>
        /// Chooses the branch TestConnection runs; if Initialize gets no "ConnectionOption"
        /// parameter it keeps the enum's default value.
        /// </summary>
        private PersistenceProviderTestConnection _connectionOption;
        private object _datasetsLock = new object(); //Lock to prevent multiple threads from creating same dataset multiple times.
        /// <summary>
        /// Maps a dataset id to its open LiteDataset; every read or change of this table happens
        /// under _datasetsLock.
        /// </summary>
        private Dictionary<string, LiteDataset> _datasetsTable = new Dictionary<string, LiteDataset>();
        private string _cacheName = string.Empty;
        private string STORE_OWNER_FILE_NAME = "storeownerinfo";
        private string CACHE_NAME = "CacheName";
        private ILogger _logger;
        /// <summary>
        /// Filled from the "CacheServerCount" parameter; TestConnection writes it to the test file
        /// or compares it with the value found there.
        /// </summary>
        private string _testConnectionInfo = string.Empty;
        /// <summary>
        /// Passed to GetDatabase on every operation, so all datasets of one provider open their
        /// databases the same way.
        /// </summary>
        private OpenDatabaseMode _dbAccessMode = OpenDatabaseMode.None;
        private int CheckpointSize
        {
            get
            {
                // Values outside 10..10000 fall back to 200: a setting of 5 gives 200, while 500
                // is used as is.
                int checkpointSize = ServiceConfiguration.LiteDBCheckpointSize;
                if (checkpointSize < 10 || checkpointSize > 10000)
                    return 200;
                else
                    return checkpointSize;
            }
        }
        /// <summary>
        /// Overwritten in the constructor with the validated CheckpointSize, then handed to each
        /// LiteDataset created in CreateDataset.
        /// </summary>
        int _checkpointSize = 200;

        public LiteDBProvider(OpenDatabaseMode databaseMode, ILogger logger)
        {
            _logger = logger;
            _dbAccessMode = databaseMode;
            _checkpointSize = CheckpointSize;
            // The logger may be null; the null-conditional call then skips logging.
            _logger?.CriticalInfo(nameof(LiteDBProvider), string.Format("Checkpointing Settings: [ Checkpoint Size: {0}]", _checkpointSize));
        }

        /// <summary>
        /// Initialize the database provider with optional configuration parameters.
        /// </summary>
        /// <param name="databaseName">name of the database</param>
        /// <param name="paramaters">config parameters</param>
        public void Initialize(string databaseName, System.Collections.IDictionary paramaters)
        {
            // With null parameters nothing is set, the paths stay empty, and the check below
            // throws a ConfigurationException.
            if (paramaters != null)
            {
                if (paramaters.Contains("Path"))
                {
                    // A value that is not a string becomes null here, and Path.Combine then throws
                    // ArgumentNullException.
                    string path = paramaters["Path"] as String;

                    this._baseDirectoryPath = path;
                    // For example, Path "/srv/store" and databaseName "mycache" give
                    // "/srv/store/mycache", and the entries path becomes
                    // "/srv/store/mycache/data".
                    _cacheFilesStoragePath = System.IO.Path.Combine(path, databaseName);

                    _cacheentriesFilesStoragePath = System.IO.Path.Combine(_cacheFilesStoragePath, "data");
                }

                // CACHE_NAME holds the parameter key "CacheName"; the value is stored only as a
                // field and is not used elsewhere in this class.
                if (paramaters.Contains(CACHE_NAME))
                {
                    this._cacheName = paramaters[CACHE_NAME] as string;
                }

                if (paramaters.Contains("CacheServerCount"))
                {
                    this._testConnectionInfo = paramaters["CacheServerCount"] as string;
                }

                if (paramaters.Contains("ConnectionOption"))
                {
                    // Parses the option by name from the value's text; a name that matches no enum
                    // member makes Enum.Parse throw ArgumentException.
                    this._connectionOption = (PersistenceProviderTestConnection)System.Enum.Parse(typeof(PersistenceProviderTestConnection), paramaters["ConnectionOption"].ToString());
                }
            }

            // Initialize rejects a missing or blank path, so later methods can rely on both paths
            // being set.
            if (string.IsNullOrWhiteSpace(_baseDirectoryPath))
            {
                throw new ConfigurationException("Path not specified for NCache's File System persistence store.");
            }

            if (string.IsNullOrWhiteSpace(_cacheFilesStoragePath))
            {
                throw new ConfigurationException("Path not specified for NCache's File System persistence store.");
            }
        }

        /// <summary>
        /// Tests the (read/write) availability of the persistent store.
        /// A write operation is done first if _connectionOption == 1 and the contents are
        /// stored in a file and then a read operation is done.
        /// </summary>
        public void TestConnection()
        {
            // The base directory must exist before any branch runs; it is not created here.
            if (!System.IO.Directory.Exists(_baseDirectoryPath))
            {
                throw new ConfigurationException("The specified path '" + _baseDirectoryPath + "' does not exist");
            }
            // Fixed shared file name, so that separate nodes pointing at the same directory can
            // write and read the same file.
            string testFile = System.IO.Path.Combine(_baseDirectoryPath, "testFile");
            switch (_connectionOption)
            {
                case PersistenceProviderTestConnection.NONREPLICATED:
                    // Non-replicated case: creating and deleting a file under a random name shows
                    // the directory accepts creation and deletion without touching any existing
                    // file.
                    testFile = System.IO.Path.Combine(_baseDirectoryPath, System.IO.Path.GetRandomFileName());
                    if (!System.IO.File.Exists(testFile))
                    {
                        // Close releases the handle returned by Create, so the Delete on the next
                        // step can succeed.
                        System.IO.File.Create(testFile).Close();
                    }
                    System.IO.File.Delete(testFile);
                    break;
                case PersistenceProviderTestConnection.REPLICATED_READABLE:
                    // Skipped entirely when no connection info was given, so nothing is written in
                    // that case.
                    if (!string.IsNullOrWhiteSpace(_testConnectionInfo))
                    {
                        if (!System.IO.File.Exists(testFile))
                        {
                            System.IO.File.Delete(testFile);
                        }
                        try
                        {
                            // CreateText overwrites any existing content, leaving the single line
                            // "TestConnectionInfo=<value>", for instance "TestConnectionInfo=3".
                            using (StreamWriter sw = System.IO.File.CreateText(testFile))
                            {
                                sw.WriteLine((TEST_CONNECTION_INFO + "=" + _testConnectionInfo));
                            }
                        }
                        catch (System.UnauthorizedAccessException)
                        {
                            // Permission failures get their own message; every other failure is
                            // reported as the store not being reachable from all nodes.
                            throw new ConfigurationException("Access to the path " + this._baseDirectoryPath + " is denied.");
                        }
                        catch (Exception)
                        {
                            throw new ConfigurationException("Persistence store is not accessible from all server nodes.");
                        }
                    }
                    break;
                // Reads back the shared file that another node wrote in the readable case and
                // compares its value with this node's own.
                case PersistenceProviderTestConnection.REPLICATED_READ_WRITABLE:
                    string connectionString = String.Empty;
                    try
                    {
                        using (StreamReader sr = System.IO.File.OpenText(testFile))
                        {
                            // Stops at the first line containing the key; if no line has it, the
                            // loop ends with connectionString null, and the comparison below
                            // passes.
                            while ((connectionString = sr.ReadLine()) != null)
                            {
                                if (connectionString.Contains(TEST_CONNECTION_INFO))
                                {
                                    // Takes the text after the first "=": "TestConnectionInfo=3"
                                    // gives "3"; anything after a second "=" is dropped.
                                    connectionString = connectionString.Split(new char[] { '=' })[1];
                                    break;
                                }
                            }
                        }
                    }
                    catch (System.UnauthorizedAccessException)
                    {
                        throw new ConfigurationException("Access to the path " + this._baseDirectoryPath + " is denied.");
                    }
                    catch (Exception)
                    {
                        throw new ConfigurationException("Persistence store is not accessible from all server nodes.");
                    }
                    // Throws only when both values are present and differ, e.g. local "3" against
                    // file "2"; a missing value on either side passes.
                    if (!string.IsNullOrWhiteSpace(this._testConnectionInfo) && !string.IsNullOrWhiteSpace(connectionString) && !this._testConnectionInfo.Equals(connectionString))
                    {
                        throw new ConfigurationException("Persistence store is not accessible from all server nodes.");
                    }
                    break;
                // File.Delete does not throw for a missing file, so this branch fails only when an
                // existing test file cannot be removed.
                case PersistenceProviderTestConnection.NONE:
                    try
                    {
                        System.IO.File.Delete(testFile);
                    }
                    catch (Exception)
                    {
                        throw new ConfigurationException("Persistence store is not accessible from all server nodes.");
                    }

                    break;
            }
        }

        /// <summary>
        /// Creating a new store fails if its directory already exists; on success both the store
        /// and data directories exist before the access test runs.
        /// </summary>
        public void CreateStore()
        {
            if (System.IO.Directory.Exists(_cacheFilesStoragePath))
            {
                throw new ConfigurationException("Persistence store already exists");
            }

            System.IO.Directory.CreateDirectory(_cacheFilesStoragePath);
            System.IO.Directory.CreateDirectory(_cacheentriesFilesStoragePath);
            //to check if we can create a file / read from in this directory
            TestConnection();
        }

        /// <summary>
        /// Opposite of CreateStore: the store directory must already exist, and then the same
        /// access test runs.
        /// </summary>
        public void VerifyStore()
        {
            if (!System.IO.Directory.Exists(_cacheFilesStoragePath))
            {
                throw new ConfigurationException("Could not access persistence store with the given connection string. Please make sure that persistence store already exists and is accessible from all cache servers.");
            }

            TestConnection();
        }

        /// <summary>
        /// Save a new value against the key. If the key does not exists, a new entry is made.
        /// If the key already exists, its value gets updated.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">One of the input parameters is null.</exception>
        public void StoreData(DatasetIdentifier dataSetIdentifier, string key, StorageEntryInfo entryInfo)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                throw new System.ArgumentNullException("datasetId");
            // Only the single-entry overload rejects null data; the batch overload below does not
            // check each value.
            if (entryInfo.Data == null)
                throw new System.ArgumentException("Data");

            LiteDataset dataset = GetOrCreateDataset(dataSetIdentifier);
            if (dataset == null)
                throw new Exception("Failed to initialize dataset: " + dataSetIdentifier.DatasetId);

            // The flag makes the finally block release only a lock that was actually taken, so a
            // failed acquire never leads to a release.
            bool lockAcquired = false;
            try
            {
                lockAcquired = dataset.AcquireWriteLock();
                var db = dataset.GetDatabase(_dbAccessMode);
                // The write runs inside a transaction that is committed only after the upsert
                // succeeds.
                db.BeginTrans();
                // The key becomes LiteDB's _id primary key, so Upsert replaces an existing
                // document with the same key or inserts a new one.
                LiteDBEntry entry = new LiteDBEntry() { _id = key, Value = entryInfo.Data };
                db.GetCollection<LiteDBEntry>(COLLECTION_NAME).Upsert(entry);
                db.Commit();
            }
            catch (IOException)
            {
                // Only IOException marks the dataset for reinitialization; other exceptions
                // propagate without changing the dataset's state.
                dataset?.MarkDBforReinitialization();
                throw;
            }
            finally
            {
                if (lockAcquired)
                {
                    dataset?.ReleaseWriteLock();
                }
            }
        }

        /// <summary>
        /// Save a new value against the key. If the key does not exists, a new entry is made.
        /// If the key already exists, its value gets updated.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">One of the input parameters is null.</exception>
        public void StoreData(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> keyValuePairs)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                throw new System.ArgumentNullException("datasetId");
            // A null dictionary is rejected, but an empty one goes through and commits a
            // transaction with nothing in it.
            if (keyValuePairs == null)
                throw new System.ArgumentException("keyValuePairs");

            LiteDataset dataset = GetOrCreateDataset(dataSetIdentifier);
            if (dataset == null)
                throw new Exception("Failed to initialize dataset: " + dataSetIdentifier.DatasetId);

            bool lockAcquired = false;
            try
            {
                lockAcquired = dataset.AcquireWriteLock();
                var db = dataset.GetDatabase(_dbAccessMode);
                db.BeginTrans();

                IList<LiteDBEntry> entryList = new List<LiteDBEntry>();
                //Enumerating over all of the data
                foreach (KeyValuePair<string, StorageEntryInfo> keyValue in keyValuePairs)
                {
                    // Values are copied without a null check on Data, unlike the single-entry
                    // StoreData.
                    entryList.Add(new LiteDBEntry() { _id = keyValue.Key, Value = keyValue.Value.Data });
                }

                // All pairs go to LiteDB in one Upsert call inside one transaction, so the whole
                // batch is committed together.
                db.GetCollection<LiteDBEntry>(COLLECTION_NAME).Upsert(entryList);

                db.Commit();
            }
            catch (IOException)
            {
                dataset?.MarkDBforReinitialization();
                throw;
            }
            finally
            {
                if (lockAcquired)
                {
                    dataset?.ReleaseWriteLock();
                }
            }
        }

        /// <summary>
        /// Loads the value of a key, stored in the file system.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">One of the input parameters is null.
        /// </exception>
        /// <exception cref="System.ApplicationException">When an unhandled database error occurs.</exception>
        public KeyValuePair<string, string> LoadData(DatasetIdentifier dataSetIdentifier, string key)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                throw new System.ArgumentNullException("datasetId");

            LiteDataset dataset = GetOrCreateDataset(dataSetIdentifier);
            if (dataset == null)
                throw new Exception("Failed to initialize dataset: " + dataSetIdentifier.DatasetId);

            // A dataset with no database yet returns a null value straight away, without taking a
            // lock.
            if (!dataset.Exists)
                return new KeyValuePair<string, string>(key, null);

            bool lockAcquired = false;
            try
            {
                lockAcquired = dataset.AcquireReadLock();

                global::LiteDB.ILiteDatabase db = dataset.GetDatabase(_dbAccessMode);

                // FindById returns null for a missing key, so a missing key and an absent entry
                // both come back as a null value.
                LiteDBEntry entry = db.GetCollection<LiteDBEntry>(COLLECTION_NAME).FindById(key);

                return new KeyValuePair<string, string>(key, entry?.Value);
            }
            catch (FileNotFoundException)
            {
                return new KeyValuePair<string, string>(key, null);
            }
            catch (IOException)
            {
                dataset?.MarkDBforReinitialization();
                throw;
            }
            finally
            {
                if (lockAcquired)
                {
                    dataset?.ReleaseReadLock();
                }
            }
        }

        /// <summary>
        /// Loads the values of all the provided keys.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">One of the input parameters is null.
        /// </exception>
        /// <exception cref="System.ApplicationException">When an unhandled database error occurs.</exception>
        public IDictionary<string, string> LoadData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            // The result is created before validation so the early returns and the
            // FileNotFoundException handler can return it.
            IDictionary<string, string> nameValuePairs = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                throw new System.ArgumentNullException("datasetId");

            LiteDataset dataset = GetOrCreateDataset(dataSetIdentifier);
            if (dataset == null)
                throw new Exception("Failed to initialize dataset: " + dataSetIdentifier.DatasetId);
            if (!dataset.Exists)
                return nameValuePairs;

            bool lockAcquired = false;
            try
            {
                lockAcquired = dataset.AcquireReadLock();

                global::LiteDB.ILiteDatabase db = dataset.GetDatabase(_dbAccessMode);

                // A key repeated in the keys collection makes Dictionary.Add throw
                // ArgumentException on the second occurrence.
                foreach (var key in keys)
                {
                    var entry = db.GetCollection<LiteDBEntry>(COLLECTION_NAME).FindById(key);
                    // Keys that are not found are still added, mapped to null, so the result has
                    // one entry per distinct requested key.
                    nameValuePairs.Add(key, entry?.Value);
                }
                return nameValuePairs;
            }
            catch (FileNotFoundException)
            {
                // Returns whatever was collected before the file went missing, which may be a
                // partial result.
                return nameValuePairs;
            }
            catch (IOException)
            {
                dataset?.MarkDBforReinitialization();
                throw;
            }
            finally
            {
                if (lockAcquired)
                {
                    dataset?.ReleaseReadLock();
                }
            }
        }

        /// <summary>
        /// Loads all data stored in the file system container.
        /// </summary>
        /// <exception cref="System.ApplicationException">When an unhandled database error occurs.</exception>
        public IDictionary<string, string> LoadDataset(DatasetIdentifier dataSetIdentifier)
        {
            IDictionary<string, string> nameValuePairs = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                throw new System.ArgumentNullException("datasetId");

            LiteDataset dataset = GetOrCreateDataset(dataSetIdentifier);

            if (dataset == null)
                throw new Exception("Failed to initialize dataset: " + dataSetIdentifier.DatasetId);

            if (!dataset.Exists)
                return nameValuePairs;

            bool lockAcquired = false;
            try
            {
                lockAcquired = dataset.AcquireReadLock();

                global::LiteDB.ILiteDatabase db = dataset.GetDatabase(_dbAccessMode);

                var col = db.GetCollection<LiteDBEntry>(COLLECTION_NAME);
                foreach (var entry in col.FindAll())
                {
                    // The _id values are unique within the collection, so Add cannot meet a
                    // duplicate here.
                    nameValuePairs.Add(entry._id, entry.Value);
                }
                return nameValuePairs;
            }
            catch (FileNotFoundException)
            {
                return nameValuePairs;
            }
            catch (IOException)
            {
                dataset?.MarkDBforReinitialization();
                throw;
            }
            finally
            {
                if (lockAcquired)
                {
                    dataset?.ReleaseReadLock();
                }
            }
        }

        /// <summary>
        /// Retrieves the dataset reader.
        /// </summary>
        /// <param name="dataSetIdentifier">The dataset identifier.</param>
        public IDataReader<string, string> GetDatasetReader(DatasetIdentifier dataSetIdentifier)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                throw new System.ArgumentNullException("datasetId");

            LiteDataset dataset = GetOrCreateDataset(dataSetIdentifier);

            if (dataset == null)
                throw new Exception("Failed to initialize dataset: " + dataSetIdentifier.DatasetId);

            if (!dataset.Exists)
                return LiteDBDataReader.GetEmptyReader();

            bool lockAcquired = false;
            // Stays true until the reader has been built, so the finally block releases the read
            // lock only on a failure path.
            bool throwing = true;
            try
            {
                lockAcquired = dataset.AcquireReadLock();

                global::LiteDB.ILiteDatabase db = dataset.GetDatabase(_dbAccessMode);

                // On success the read lock stays held when the method returns, and the dataset and
                // the live enumerator are handed to the reader together.
                var resultReader = new LiteDBDataReader(dataset, db.GetCollection<LiteDBEntry>(COLLECTION_NAME).FindAll().GetEnumerator(), true);
                throwing = false;
                return resultReader;
            }
            catch (FileNotFoundException)
            {
                // Here throwing is still true, so the finally block releases the read lock even
                // though an empty reader is returned.
                return LiteDBDataReader.GetEmptyReader();
            }
            catch (IOException)
            {
                dataset?.MarkDBforReinitialization();
                throw;
            }
            finally
            {
                if (lockAcquired && throwing)
                {
                    dataset?.ReleaseReadLock();
                }
            }
        }

        /// <summary>
        /// Removes the data against the provider key.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">One of the input parameters is null.
        /// </exception>
        /// <exception cref="System.ApplicationException">When an unhandled database error occurs.</exception>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, string key)
        {
            // Unlike the read methods, removal does not check Exists first, so the dataset's
            // database is opened even when nothing has been stored yet.
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                throw new System.ArgumentNullException("datasetId");

            LiteDataset dataset = GetOrCreateDataset(dataSetIdentifier);

            if (dataset == null)
                throw new Exception("Failed to initialize dataset: " + dataSetIdentifier.DatasetId);

            bool lockAcquired = false;
            try
            {
                lockAcquired = dataset.AcquireWriteLock();

                var db = dataset.GetDatabase(_dbAccessMode);
                db.BeginTrans();
                db.GetCollection<LiteDBEntry>(COLLECTION_NAME).Delete(key);
                db.Commit();
            }
            catch (IOException)
            {
                dataset?.MarkDBforReinitialization();
                throw;
            }
            finally
            {
                if (lockAcquired)
                {
                    dataset?.ReleaseWriteLock();
                }
            }
        }

        /// <summary>
        /// Removes the data against the provider keys.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">One of the input parameters is null.
        /// </exception>
        /// <exception cref="System.ApplicationException">When an unhandled database error occurs.</exception>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                throw new System.ArgumentNullException("datasetId");
            // Null or empty key lists return before any dataset is fetched or created.
            if (keys == null || keys.Count == 0)
                return;

            LiteDataset dataset = GetOrCreateDataset(dataSetIdentifier);

            if (dataset == null)
                throw new Exception("Failed to initialize dataset: " + dataSetIdentifier.DatasetId);

            bool lockAcquired = false;
            try
            {
                lockAcquired = dataset.AcquireWriteLock();

                var db = dataset.GetDatabase(_dbAccessMode);
                db.BeginTrans();

                // All deletes run inside one transaction and are committed together after the
                // loop.
                foreach (string key in keys)
                {
                    db.GetCollection<LiteDBEntry>(COLLECTION_NAME).Delete(key);
                }
                db.Commit();
            }
            catch (IOException)
            {
                dataset?.MarkDBforReinitialization();
                throw;
            }
            finally
            {
                if (lockAcquired)
                {
                    dataset?.ReleaseWriteLock();
                }
            }
        }

        /// <summary>
        /// empty implementation of RemoveSafeDeletedRows
        /// </summary>
        public void RemoveSafeDeletedRows()
        { }

        /// <summary>
        /// Removes all entries from the given dataset identifier.
        /// </summary>
        public void ClearDataset(DatasetIdentifier dataSetIdentifier)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                throw new System.ArgumentNullException("datasetId");

            LiteDataset dataset = GetOrCreateDataset(dataSetIdentifier);
            if (dataset == null)
                throw new Exception("Failed to initialize dataset: " + dataSetIdentifier.DatasetId);

            // A dataset with no database yet has nothing to clear, so no lock is taken.
            if (!dataset.Exists)
                return;

            bool lockAcquired = false;
            try
            {
                lockAcquired = dataset.AcquireWriteLock();

                global::LiteDB.ILiteDatabase db = dataset.GetDatabase(_dbAccessMode);

                db.BeginTrans();
                // Removes every document from the collection; the dataset itself and its entry in
                // the table remain.
                db.GetCollection<LiteDBEntry>(COLLECTION_NAME).DeleteAll();
                db.Commit();
            }
            catch (IOException)
            {
                dataset?.MarkDBforReinitialization();
                throw;
            }
            finally
            {
                if (lockAcquired)
                {
                    dataset?.ReleaseWriteLock();
                }
            }
        }

        /// <summary>
        /// Disposes the dataset and removes it from the datasets table.
        /// </summary>
        /// <param name="dataSetIdentifier">The dataset identifier.</param>
        public void DisposeDataset(DatasetIdentifier dataSetIdentifier)
        {
            string datasetId = dataSetIdentifier.DatasetId;
            if (string.IsNullOrEmpty(datasetId))
                throw new System.ArgumentNullException("datasetId");

            LiteDataset dataset = null;
            // The lookup, the Dispose call and the removal happen in separate steps; Dispose runs
            // outside the lock.
            lock (this._datasetsLock)
            {
                this._datasetsTable.TryGetValue(datasetId, out dataset);
            }

            // An unknown id gives a null dataset, so nothing is disposed, and the Remove below
            // does nothing.
            dataset?.Dispose();

            lock (this._datasetsLock)
            {
                this._datasetsTable.Remove(datasetId);
            }
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        public void Dispose()
        {
            // The table is cleared under the lock and the datasets it held are disposed after it.
            List<LiteDataset> datasets;
            lock (this._datasetsLock)
            {
                datasets = new List<LiteDataset>(this._datasetsTable.Values);
                this._datasetsTable.Clear();
            }

            // A second call finds the table already empty, so it disposes nothing.
            foreach (LiteDataset dataset in datasets)
            {
                dataset?.Dispose();
            }
        }

        /// <summary>
        /// Stops the provider and clears all resources held by the provider.
        /// </summary>        
        public void Destroy()
        {
            // Datasets are disposed before the directory is deleted; the recursive delete then
            // removes the store directory, its data subdirectory and all dataset files.
            Dispose();
            if (System.IO.Directory.Exists(_cacheFilesStoragePath))
                System.IO.Directory.Delete(_cacheFilesStoragePath, true);
        }

        public long GetDatasetItemsCount(DatasetIdentifier dataSetIdentifier)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                throw new System.ArgumentNullException("datasetId");

            LiteDataset dataset = GetOrCreateDataset(dataSetIdentifier);
            if (dataset == null)
                throw new Exception("Failed to initialize dataset: " + dataSetIdentifier.DatasetId);

            if (!dataset.Exists)
                return 0;

            bool lockAcquired = false;
            try
            {
                lockAcquired = dataset.AcquireReadLock();
                // Count returns an int, which is widened to the long return type.
                return dataset.GetDatabase(_dbAccessMode).GetCollection<LiteDBEntry>(COLLECTION_NAME).Count();
            }
            catch (FileNotFoundException)
            {
                return 0;
            }
            catch (IOException)
            {
                dataset?.MarkDBforReinitialization();
                throw;
            }
            finally
            {
                if (lockAcquired)
                {
                    // No null check is needed here: a null dataset would have thrown before the
                    // lock was taken.
                    dataset.ReleaseReadLock();
                }
            }
        }

        /// <summary>
        /// Gets the dataset for the given identifier, creating it if it does not exist yet.
        /// </summary>
        private LiteDataset GetOrCreateDataset(DatasetIdentifier dataSetIdentifier)
        {
            string datasetId = dataSetIdentifier.DatasetId;

            if (string.IsNullOrEmpty(datasetId))
                throw new System.ArgumentNullException("datasetId");

            LiteDataset dataset;
            // This first lookup takes the lock only briefly; the lookup is repeated under the lock
            // because another thread may have created the same dataset in between.
            bool found;
            lock (this._datasetsLock)
            {
                found = this._datasetsTable.TryGetValue(datasetId, out dataset);
            }
            if (!found)
            {
                lock (this._datasetsLock)
                {
                    // Repeating the lookup under the lock means at most one LiteDataset is created
                    // per id, even when two threads miss at the same time.
                    this._datasetsTable.TryGetValue(datasetId, out dataset);
                    if (dataset == null)
                    {
                        // CreateDataset runs while the lock is held, so all other lookups wait
                        // during creation, including any retry sleeps.
                        dataset = CreateDataset(dataSetIdentifier);
                        if (dataset == null)
                            throw new Exception("Failed to initialize dataset: " + datasetId);

                        // Monitor locks are reentrant, so taking _datasetsLock again inside the
                        // outer lock on the same thread does not block.
                        lock (this._datasetsLock)
                        {
                            //Store dataset in DatasetsTable for accessing latter.
                            this._datasetsTable[datasetId] = dataset;
                        }
                    }
                }
            }

            return dataset;
        }

        /// <summary>
        /// Creates dataset: storage file, configRecord and entry in datasets list
        /// </summary>
        /// <param name="dataSetIdentifier">Identifier of the target dataset</param>
        /// <returns>Dataset</returns>
        private LiteDataset CreateDataset(DatasetIdentifier dataSetIdentifier)
        {
            // Retries creation only on UnauthorizedAccessException; any other exception leaves the
            // loop at once.
            string datasetId = dataSetIdentifier.DatasetId;
            bool isMetaDatset = dataSetIdentifier.IsMetaDataDataset;
            int retryAttempts = 3;
            while (retryAttempts > 0)
            {
                try
                {
                    if (string.IsNullOrEmpty(datasetId))
                        throw new System.ArgumentNullException("datasetId");

                    // Metadata datasets are placed in the store directory, and all others in its
                    // data subdirectory.
                    return new LiteDataset(isMetaDatset ? _cacheFilesStoragePath : _cacheentriesFilesStoragePath, datasetId, _checkpointSize, _logger);
                }
                catch (UnauthorizedAccessException)
                {
                    // With three attempts that all fail, each waits 100 ms, so about 300 ms pass
                    // before the third failure is rethrown.
                    Thread.Sleep(TimeSpan.FromMilliseconds(100));
                    --retryAttempts;
                    if (retryAttempts == 0)
                        throw;
                    continue;
                }

            }
            return null;
        }
    }
}
