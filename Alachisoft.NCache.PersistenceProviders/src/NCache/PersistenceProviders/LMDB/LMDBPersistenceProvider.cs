/*
 * Persists string key/value pairs into LMDB, with one LMDB environment file per dataset under a
 * per-database directory. Each public operation resolves the dataset through GetOrCreateDataset,
 * which opens and caches the environment in _datasetsTable. It then runs a single read or write
 * transaction, always paired with the dataset's matching Exit call. Writes grow the map when it
 * fills: a MapFull error sets RequiresExtension, the StoreData retry loop calls StoreDataInternal
 * again, and EnsureCapacity then enlarges the map. The new size is saved in a separate metadata
 * environment guarded by a file lock, and CreateEnvironment reads it back when the dataset is next
 * opened. Initialize must run first, and CreateStore or VerifyStore should run before any dataset
 * is touched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Runtime.DataPersistence;
using LightningDB;
using Alachisoft.NCache.Common.DataPersistence.FileLocking;

namespace Alachisoft.NCache.PersistenceProviders.LMDB
{
    /// <summary>
    /// NCache LMDB Persistence Provider.
    /// </summary>
    class LMDBPersistenceProvider : IDataPersistenceProvider
    {
        /// <summary>
        /// Directory holding every dataset file, set by Initialize to Path combined with the
        /// database name, for example "D:\store" and "db1" give "D:\store\db1".
        /// </summary>
        private string _cacheFilesStoragePath = string.Empty;
        /// <summary>
        /// The configured "Path" value itself; TestConnection writes its probe file here, not in
        /// the per-database directory.
        /// </summary>
        private string _baseDirectoryPath = string.Empty;
        /// <summary>
        /// Default map size for datasets.
        /// </summary>
        private const int DEFAULT_ENVIRONMENT_SIZE = 2097152; // 2 MB
        /// <summary>
        /// Base directory for metadata dataset.
        /// </summary>
        private const string DEFAULT_METADATA_DATASET = "Dataset_Metadata_Info";
        /// <summary>
        /// Extension of files where LMDB instances for individual datasets are stored.
        /// </summary>
        private const string EXTENSION = ".ncdb";
        /// <summary>
        /// Upper bound on StoreDataInternal attempts per StoreData call when LMDB reports MapFull.
        /// </summary>
        private const int MAP_FULL_RETRIES = 7;
        /// <summary>
        /// Bytes, derived from the "CacheSize" parameter in megabytes; stays 0 when that parameter
        /// is absent, and is handed to every LMDBDataset constructor.
        /// </summary>
        private long _cacheSize;
        /// <summary>
        /// Lazily opened environment that maps each dataset id to its saved map size as an 8-byte
        /// Int64; null until InitializeMetaDataDataset succeeds.
        /// </summary>
        private LMDBDataset _metaDataDataset;
        /// <summary>
        /// Created once on first metadata access; taken around each metadata read or write.
        /// </summary>
        private IFileLock _metaDataDatasetFileLock;

        /// <summary>
        /// Guards _datasetsTable only; dataset I/O and disposal run outside it.
        /// </summary>
        private object _datasetsLock = new object();
        /// <summary>
        /// Cache of opened datasets keyed by dataset id, so each environment file is opened once
        /// per provider; Dispose sets it to null.
        /// </summary>
        Dictionary<string, LMDBDataset> _datasetsTable = new Dictionary<string, LMDBDataset>();

        #region IDataPersistenceProvider Implementation
        /// <summary>
        /// Reads "Path" and "CacheSize" as strings. A null parameter dictionary or a missing or
        /// blank "Path" ends in ConfigurationException. A non-numeric "CacheSize" throws from
        /// long.Parse.
        /// </summary>
        public void Initialize(string databaseName, IDictionary paramaters)
        {
            if (paramaters != null)
            {
                if (paramaters.Contains("Path"))
                {
                    string path = paramaters["Path"] as string;
                    _baseDirectoryPath = path;
                    _cacheFilesStoragePath = System.IO.Path.Combine(path, databaseName);
                }

                if (paramaters.Contains("CacheSize"))
                {
                    string cacheSize = paramaters["CacheSize"] as string;
                    // Megabytes to bytes, for example "10" gives 10 * 1024 * 1024 = 10485760.
                    _cacheSize = long.Parse(cacheSize) * 1024 * 1024;
                }
            }

            if (string.IsNullOrWhiteSpace(_baseDirectoryPath))
            {
                throw new ConfigurationException("Path not specified for NCache's File System Persistence Provider.");
            }
            if (string.IsNullOrWhiteSpace(_cacheFilesStoragePath))
            {
                throw new ConfigurationException("Path not specified for NCache's File System Persistence Provider.");
            }
        }

        /// <summary>
        /// Probes write access by creating and deleting a file named "testFile" in the base
        /// directory. Any IO or permission failure propagates to the caller. A file already at that
        /// path is deleted as well.
        /// </summary>
        public void TestConnection()
        {
            // trying to write a bogus test file to test write permissions in the directory
            string testFilePath = System.IO.Path.Combine(_baseDirectoryPath, "testFile");
            if (!System.IO.File.Exists(testFilePath))
                System.IO.File.Create(testFilePath).Close();
            System.IO.File.Delete(testFilePath);
        }

        /// <summary>
        /// Creates the database with all the required tables.
        /// </summary>
        public void CreateStore()
        {
            // Fails when the directory is already there, so CreateStore succeeds only for a new
            // store; VerifyStore is the check for an existing one.
            if (System.IO.Directory.Exists(_cacheFilesStoragePath))
                throw new ConfigurationException("Database already exists");

            System.IO.Directory.CreateDirectory(_cacheFilesStoragePath);
            return;
        }

        /// <summary>
        /// Only checks that the per-database directory exists; dataset files inside it are opened
        /// lazily later.
        /// </summary>
        public void VerifyStore()
        {
            if (!System.IO.Directory.Exists(_cacheFilesStoragePath))
                throw new ConfigurationException("Database doesnot exists OR Not Accessable");
        }


        /// <summary>
        /// Retries StoreDataInternal while the failure is a MapFull LightningException. Each such
        /// failure has already set RequiresExtension on the dataset, so the next attempt's
        /// EnsureCapacity can enlarge the map. With MAP_FULL_RETRIES = 7, a seventh consecutive
        /// MapFull brings retries to 0 and is rethrown, giving at most seven attempts.
        /// </summary>
        public void StoreData(DatasetIdentifier dataSetIdentifier, string key, StorageEntryInfo entryInfo)
        {
            string dataSetId = dataSetIdentifier.DatasetId;
            int retries = MAP_FULL_RETRIES; // Retry for each item in case of multiple items.
            while (retries > 0)
            {
                try
                {
                    StoreDataInternal(dataSetId, key, entryInfo);
                    break;
                }
                catch (Exception ex)
                {
                    if (ex is LightningException)
                    {
                        LightningException lighningEx = ex as LightningException;
                        // Only a MapFull status uses up a retry. Any other LightningException
                        // is rethrown at once.
                        if (lighningEx.StatusCode != (int)MDBResultCode.MapFull) throw;
                        retries--; // Retry in case of map full
                        if (retries == 0) throw;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Same MapFull retry loop as the single-item overload, but each attempt rewrites the whole
        /// batch in one transaction, because a failed attempt aborts every Put in it.
        /// </summary>
        public void StoreData(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> keyValuePairs)
        {
            string dataSetId = dataSetIdentifier.DatasetId;
            int retries = MAP_FULL_RETRIES;
            while (retries > 0)
            {
                try
                {
                    StoreDataInternal(dataSetId, keyValuePairs);
                    break;
                }
                catch (Exception ex)
                {
                    if (ex is LightningException)
                    {
                        LightningException lighningEx = ex as LightningException;
                        // Only a MapFull status uses up a retry. Any other LightningException
                        // is rethrown at once.
                        if (lighningEx.StatusCode != (int)MDBResultCode.MapFull) throw;
                        retries--; // Retry in case of map full
                        if (retries == 0) throw;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns (key, null) when the dataset file does not exist or the key is not stored. The
        /// existence check comes before GetOrCreateDataset because opening an environment would
        /// create the file.
        /// </summary>
        public KeyValuePair<string, string> LoadData(DatasetIdentifier dataSetIdentifier, string key)
        {
            string dataSetId = dataSetIdentifier.DatasetId;
            KeyValuePair<string, string> result = new KeyValuePair<string, string>(key, null); // Default result.
            LightningTransaction lmdbTransaction = null;
            LMDBDataset lmdbDataset = null;
            try
            {
                if (string.IsNullOrEmpty(dataSetId)) throw new ArgumentNullException("datasetId");
                if (!DatasetExists(dataSetId))
                {
                    return result;
                }

                lmdbDataset = GetOrCreateDataset(dataSetId);
                if (lmdbDataset == null) throw new Exception("Failed to initialize dataset: " + dataSetId);
                lmdbTransaction = lmdbDataset.BeginReadTransaction();
                // ThrowOnReadError lets NotFound through as a result code instead of an exception,
                // which is why the next line tests for it.
                var value = lmdbTransaction.Get(lmdbDataset.Database, Serialize(key)).ThrowOnReadError();

                if (value.resultCode != MDBResultCode.NotFound)
                    result = new KeyValuePair<string, string>(key, Deserialize(value.value.CopyToNewArray()));
            }
            catch (Exception)
            {
                // Aborting on failure and then disposing in finally both act on the same
                // transaction; ExitReadTransaction always runs so the dataset's read accounting
                // stays balanced.
                lmdbTransaction?.Abort();
                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                lmdbDataset?.ExitReadTransaction();
            }

            return result;
        }


        /// <summary>
        /// Every requested key gets an entry, null for keys not stored, all read inside one read
        /// transaction so they come from one consistent snapshot. A key repeated in the collection
        /// makes Dictionary.Add throw ArgumentException, which aborts and rethrows. An absent
        /// dataset file yields an empty dictionary.
        /// </summary>
        public IDictionary<string, string> LoadData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            string dataSetId = dataSetIdentifier.DatasetId;
            IDictionary<string, string> result = new Dictionary<string, string>();
            LightningTransaction lmdbTransaction = null;
            LMDBDataset lmdbDataset = null;
            try
            {
                if (string.IsNullOrEmpty(dataSetId)) throw new ArgumentNullException("datasetId");
                if (!DatasetExists(dataSetId))
                {
                    return result;
                }

                lmdbDataset = GetOrCreateDataset(dataSetId);
                if (lmdbDataset == null) throw new Exception("Failed to initialize dataset: " + dataSetId);
                lmdbTransaction = lmdbDataset.BeginReadTransaction();

                foreach (string key in keys)
                {
                    var value = lmdbTransaction.Get(lmdbDataset.Database, Serialize(key)).ThrowOnReadError();
                    result.Add(new KeyValuePair<string, string>(key, value.resultCode == MDBResultCode.NotFound ? null : Deserialize(value.value.CopyToNewArray())));
                }

                return result;
            }
            catch (Exception)
            {
                lmdbTransaction?.Abort();
                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                lmdbDataset?.ExitReadTransaction();
            }
        }

        /// <summary>
        /// Walks every entry with a cursor and decodes both sides from UTF-8; LMDB yields them in
        /// byte-wise key order. The cursor is disposed before the transaction in finally.
        /// </summary>
        public IDictionary<string, string> LoadDataset(DatasetIdentifier dataSetIdentifier)
        {
            string dataSetId = dataSetIdentifier.DatasetId;
            IDictionary<string, string> result = new Dictionary<string, string>();
            LightningTransaction lmdbTransaction = null;
            LMDBDataset lmdbDataset = null;
            try
            {
                if (string.IsNullOrEmpty(dataSetId)) throw new ArgumentNullException("datasetId");
                if (!DatasetExists(dataSetId))
                {
                    return result;
                }

                lmdbDataset = GetOrCreateDataset(dataSetId);
                if (lmdbDataset == null) throw new Exception("Failed to initialize dataset: " + dataSetId);
                lmdbTransaction = lmdbDataset.BeginReadTransaction();

                using (var cursor = lmdbTransaction.CreateCursor(lmdbDataset.Database))
                foreach (var keyValuePair in cursor.AsEnumerable())
                {
                    result.Add(new KeyValuePair<string, string>(
                        Deserialize(keyValuePair.Item1.CopyToNewArray()),
                        Deserialize(keyValuePair.Item2.CopyToNewArray())));
                }

                return result;
            }
            catch (Exception)
            {
                lmdbTransaction?.Abort();
                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                lmdbDataset?.ExitReadTransaction();
            }
        }

        /// <summary>
        /// Returns a shared empty reader when no file exists. Otherwise it hands the open
        /// transaction, cursor and dataset to LMDBDataReader, which then owns them; that is why
        /// there is no finally here. Only a failure before the hand-off aborts the transaction.
        /// </summary>
        public IDataReader<string, string> GetDatasetReader(DatasetIdentifier dataSetIdentifier)
        {
            string dataSetId = dataSetIdentifier.DatasetId;
            LightningTransaction lmdbTransaction = null;
            LMDBDataset lmdbDataset = null;
            try
            {
                if (string.IsNullOrEmpty(dataSetId)) throw new ArgumentNullException("datasetId");
                if (!DatasetExists(dataSetId))
                {
                    return LMDBDataReader.GetEmptyReader();
                }

                lmdbDataset = GetOrCreateDataset(dataSetId);
                if (lmdbDataset == null) throw new Exception("Failed to initialize dataset: " + dataSetId);
                lmdbTransaction = lmdbDataset.BeginReadTransaction();

                var cursor = lmdbTransaction.CreateCursor(lmdbDataset.Database);
                return new LMDBDataReader(cursor.AsEnumerable().GetEnumerator(), lmdbDataset, lmdbTransaction, cursor);
            }
            catch (Exception)
            {
                lmdbTransaction?.Abort();
                throw;
            }
        }

        /// <summary>
        /// Opens the dataset without checking that the file exists, so removing from a missing
        /// dataset creates its file. ThrowOnReadError treats a NotFound delete as success, so
        /// removing an absent key is not an error.
        /// </summary>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, string key)
        {
            string dataSetId = dataSetIdentifier.DatasetId;
            LightningTransaction lmdbTransaction = null;
            LMDBDataset lmdbDataset = null;
            try
            {
                if (string.IsNullOrEmpty(dataSetId)) throw new ArgumentNullException("datasetId");

                lmdbDataset = GetOrCreateDataset(dataSetId);
                if (lmdbDataset == null) throw new Exception("Failed to initialize dataset: " + dataSetId);
                lmdbTransaction = lmdbDataset.BeginWriteTransaction();
                lmdbTransaction.Delete(lmdbDataset.Database, Serialize(key)).ThrowOnReadError();
                // The tracked size is reset only after a successful commit; the next
                // EnsureCapacity has to work without a running total.
                lmdbTransaction.Commit();

                // Reset size because actual size is unknown after delete operation
                if (lmdbDataset != null) lmdbDataset.ResetDatasetSize();
            }
            catch (Exception)
            {
                lmdbTransaction?.Abort();
                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                lmdbDataset?.ExitWriteTransaction();
            }
        }

        /// <summary>
        /// A null or empty key collection returns before any dataset is opened, so no file gets
        /// created in that case. Otherwise all deletes share one write transaction: a failure on
        /// any key aborts them all.
        /// </summary>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            string dataSetId = dataSetIdentifier.DatasetId;
            if (string.IsNullOrEmpty(dataSetId)) throw new ArgumentNullException("datasetId");
            if (keys == null || keys.Count == 0) return;
            LightningTransaction lmdbTransaction = null;
            LMDBDataset lmdbDataset = null;
            try
            {
                lmdbDataset = GetOrCreateDataset(dataSetId);
                if (lmdbDataset == null) throw new Exception("Failed to initialize dataset: " + dataSetId);
                lmdbTransaction = lmdbDataset.BeginWriteTransaction();
                foreach (string key in keys)
                {
                    lmdbTransaction.Delete(lmdbDataset.Database, Serialize(key)).ThrowOnReadError();
                }
                lmdbTransaction.Commit();

                // Reset size because actual size is unknown after delete operation
                if (lmdbDataset != null)
                    lmdbDataset.ResetDatasetSize();
            }
            catch (Exception)
            {
                lmdbTransaction?.Abort();
                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                lmdbDataset?.ExitWriteTransaction();
            }
        }

        public void RemoveSafeDeletedRows()
        {
        }

        /// <summary>
        /// Missing datasets are left alone. TruncateDatabase removes all entries but keeps the
        /// database and file, so later writes reuse the same environment and map size.
        /// </summary>
        public void ClearDataset(DatasetIdentifier dataSetIdentifier)
        {
            string dataSetId = dataSetIdentifier.DatasetId;
            LightningTransaction lmdbTransaction = null;
            LMDBDataset lmdbDataset = null;
            try
            {
                if (string.IsNullOrEmpty(dataSetId)) throw new ArgumentNullException("datasetId");
                if (!DatasetExists(dataSetId)) return;

                lmdbDataset = GetOrCreateDataset(dataSetId);
                if (lmdbDataset == null) throw new Exception("Failed to initialize dataset: " + dataSetId);
                lmdbTransaction = lmdbDataset.BeginWriteTransaction();
                lmdbTransaction?.TruncateDatabase(lmdbDataset.Database).ThrowOnError();
                lmdbTransaction?.Commit();

                // Reset size because actual size is unknown after delete operation
                if (lmdbDataset != null) lmdbDataset.ResetDatasetSize();
            }
            catch (Exception)
            {
                lmdbTransaction?.Abort();
                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                lmdbDataset?.ExitWriteTransaction();
            }
        }

        /// <summary>
        /// Closes and uncaches one dataset but leaves its file on disk; a later call reopens it
        /// through GetOrCreateDataset with the map size saved in metadata. Dispose runs outside
        /// _datasetsLock, so another thread could reopen the id between the lookup and the removal.
        /// </summary>
        public void DisposeDataset(DatasetIdentifier dataSetIdentifier)
        {
            string datasetId = dataSetIdentifier.DatasetId;
            if (string.IsNullOrEmpty(datasetId)) throw new ArgumentNullException("datasetId");
            if (!DatasetExists(datasetId)) return;

            LMDBDataset lmdbDataset = null;

            try
            {
                lock (_datasetsLock)
                {
                    _datasetsTable.TryGetValue(datasetId, out lmdbDataset);
                }
                if (lmdbDataset != null) lmdbDataset?.Dispose();

                lock (_datasetsLock)
                {
                    _datasetsTable.Remove(datasetId);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Snapshots the cached datasets under the lock, then disposes them outside it so slow
        /// environment closes don't hold the lock. The table is set to null and the metadata
        /// dataset is disposed last.
        /// </summary>
        public void Dispose()
        {
            List<LMDBDataset> disposables = new List<LMDBDataset>();
            lock (_datasetsLock)
            {
                if (_datasetsTable != null)
                {
                    foreach (KeyValuePair<string, LMDBDataset> pair in _datasetsTable)
                    {
                        if (pair.Value != null) disposables.Add(pair.Value);
                    }

                    _datasetsTable = null;
                }
            }

            foreach (LMDBDataset lmdbInfo in disposables)
            {
                lmdbInfo?.Dispose();
            }
            _metaDataDataset?.Dispose();
            _metaDataDataset = null;
        }

        /// <summary>
        /// Closes everything first so the environment files are released, then deletes the
        /// per-database directory recursively, including the metadata file.
        /// </summary>
        public void Destroy()
        {
            Dispose();
            if (Directory.Exists(_cacheFilesStoragePath)) Directory.Delete(_cacheFilesStoragePath, true);
        }

        #endregion

        /// <summary>
        /// Returns LMDB's entry count from a read transaction, or 0 when the dataset file does not
        /// exist, without creating it.
        /// </summary>
        public long GetDatasetItemsCount(DatasetIdentifier dataSetIdentifier)
        {
            string datasetId = dataSetIdentifier.DatasetId;
            LightningTransaction lmdbTransaction = null;
            LMDBDataset lmdbDataset = null;
            try
            {
                if (string.IsNullOrEmpty(datasetId)) throw new ArgumentNullException("datasetId");
                if (!DatasetExists(datasetId))
                {
                    return 0;
                }

                lmdbDataset = GetOrCreateDataset(datasetId);
                if (lmdbDataset == null) throw new Exception("Failed to initialize dataset: " + datasetId);
                lmdbTransaction = lmdbDataset.BeginReadTransaction();

                return lmdbTransaction.GetEntriesCount(lmdbDataset.Database);
            }
            catch (Exception)
            {
                lmdbTransaction?.Abort();
                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                lmdbDataset?.ExitReadTransaction();
            }
        }

        #region Helper
        /// <summary>
        /// Opens the environment for one dataset as a single file named datasetId + ".ncdb";
        /// NoSubDir makes the path the data file itself rather than a directory. The map size comes
        /// from the metadata store, so a dataset enlarged earlier reopens at its enlarged size
        /// instead of 2 MB. MaxDatabases is 1 because each file holds only the one named database
        /// opened in CreateDataset. NoThreadLocalStorage ties read slots to transactions rather
        /// than threads.
        /// </summary>
        private LightningEnvironment CreateEnvironment(string datasetId)
        {
            if (string.IsNullOrEmpty(datasetId)) throw new ArgumentNullException("datasetId");

            var environmentConfiguration = new EnvironmentConfiguration
            {
                AutoReduceMapSizeIn32BitProcess = true,
                MapSize = FetchDatasetMapSize(datasetId),
                MaxDatabases = 1,
                MaxReaders = 15 // default value
            };

            var environment = new LightningEnvironment(Path.Combine(_cacheFilesStoragePath, datasetId + EXTENSION), environmentConfiguration);
            environment.Open(EnvironmentOpenFlags.None | EnvironmentOpenFlags.NoThreadLocalStorage | EnvironmentOpenFlags.NoSubDir, UnixAccessMode.Default);
            return environment;
        }

        /// <summary>
        /// A dataset counts as existing when its environment file exists, whether or not it is open
        /// in _datasetsTable.
        /// </summary>
        private bool DatasetExists(string datasetId)
        {
            if (string.IsNullOrEmpty(datasetId)) throw new ArgumentNullException("datasetId");
            return File.Exists(Path.Combine(_cacheFilesStoragePath, datasetId + EXTENSION));
        }

        /// <summary>
        /// Gets an existing dataset or creates one if it doesnt exist.
        /// </summary>
        /// <param name="datasetId"></param>
        /// <returns></returns>
        private LMDBDataset GetOrCreateDataset(string datasetId)
        {
            if (string.IsNullOrEmpty(datasetId)) throw new ArgumentNullException("datasetId");
            LMDBDataset lmdbDataset = null;
            lock (_datasetsLock)
            {
                _datasetsTable.TryGetValue(datasetId, out lmdbDataset);
                if (lmdbDataset == null)
                {
                    lmdbDataset = CreateDataset(datasetId);
                    _datasetsTable[datasetId] = lmdbDataset;
                }
            }

            return lmdbDataset;
        }

        /// <summary>
        /// Opens the environment, then creates or opens the named database in a short write
        /// transaction. It commits so the database handle stays valid for later transactions on
        /// this environment. If opening the database fails, the transaction is aborted and the
        /// exception rethrown.
        /// </summary>
        private LMDBDataset CreateDataset(string datasetId)
        {
            if (string.IsNullOrEmpty(datasetId)) throw new ArgumentNullException("datasetId");
            LightningTransaction lmdbTransaction = null;
            try
            {
                LightningEnvironment environment = CreateEnvironment(datasetId);
                lmdbTransaction = environment.BeginTransaction();
                var databaseConfig = new DatabaseConfiguration
                {
                    Flags = DatabaseOpenFlags.Create
                };

                var lightningDatabaseIndex = lmdbTransaction.OpenDatabase(datasetId, databaseConfig);
                lmdbTransaction.Commit();
                // Create `LMDBDataset` and return
                return new LMDBDataset(datasetId, environment, lightningDatabaseIndex, _cacheSize);
            }
            catch (Exception)
            {
                lmdbTransaction?.Abort();
                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
            }
        }

        /// <summary>
        /// Creates the file lock and metadata dataset
        /// The metadata dataset is used to store dataset LMDB environment map size
        /// </summary>
        private void InitializeMetaDataDataset()
        {
            if (_metaDataDataset != null) return;

            LightningTransaction lmdbTransaction = null;
            try
            {
                var environmentConfiguration = new EnvironmentConfiguration
                {
                    AutoReduceMapSizeIn32BitProcess = true,
                    MapSize = DEFAULT_ENVIRONMENT_SIZE,
                    MaxDatabases = 1,
                    MaxReaders = 2 // metadata dataset will need a maximum of 2 readers: one when fetching map size, and one when expanding the map size
                };

                var environment = new LightningEnvironment(Path.Combine(_cacheFilesStoragePath, DEFAULT_METADATA_DATASET + EXTENSION), environmentConfiguration);
                environment.Open(EnvironmentOpenFlags.None | EnvironmentOpenFlags.NoSubDir | EnvironmentOpenFlags.NoSync | EnvironmentOpenFlags.NoMetaSync | EnvironmentOpenFlags.NoThreadLocalStorage | EnvironmentOpenFlags.NoLock, UnixAccessMode.Default);

                lmdbTransaction = environment.BeginTransaction();
                var databaseConfig = new DatabaseConfiguration
                {
                    Flags = DatabaseOpenFlags.Create
                };

                var lightningDatabaseIndex = lmdbTransaction.OpenDatabase(DEFAULT_METADATA_DATASET, databaseConfig);
                lmdbTransaction.Commit();

                _metaDataDataset = new LMDBDataset(DEFAULT_METADATA_DATASET, environment, lightningDatabaseIndex, _cacheSize);
            }
            catch (Exception ex)
            {
                lmdbTransaction?.Abort();
                // Releases the lock taken by the caller when initialization fails.
                // The caller releases it again in its own finally block.
                _metaDataDatasetFileLock.ReleaseFileLock();
                // The rethrown exception carries only the messages of the original and its inner
                // exception, not their types or stack traces.
                throw new Exception($"{ex.Message} InnerException: {ex.InnerException?.Message}");
            }
            finally
            {
                lmdbTransaction?.Dispose();
            }
        }

        /// <summary>
        /// The lock is keyed on the metadata file's own path and is created once, then reused by
        /// every later metadata read and write.
        /// </summary>
        private void InitializeMetadataDatasetFileLock()
        {
            if (_metaDataDatasetFileLock == null)
            {
                string filePath = Path.Combine(_cacheFilesStoragePath, DEFAULT_METADATA_DATASET + EXTENSION);
                _metaDataDatasetFileLock = NCacheFileLock.CreateFileLock(filePath);
            }
        }

        /// <summary>
        /// Returns 2097152 bytes (2 MB) when no metadata file exists or it has no entry for this
        /// id. Otherwise it decodes the stored 8 bytes with BitConverter.ToInt64 in machine byte
        /// order, matching StoreDatasetMapSize. The existence check comes first so a plain read
        /// never creates the metadata file.
        /// </summary>
        private long FetchDatasetMapSize(string datasetId)
        {
            if (string.IsNullOrEmpty(datasetId)) throw new ArgumentNullException("datasetId");

            if (!DatasetExists(DEFAULT_METADATA_DATASET)) return DEFAULT_ENVIRONMENT_SIZE; // With major version upgrades when new NCache starts up, metadata dataset will not exist and default environment size will be returned.

            LightningTransaction lmdbTransaction = null;
            try
            {
                InitializeMetadataDatasetFileLock();
                // Waits up to 5 seconds for the file lock before touching the metadata
                // environment.
                _metaDataDatasetFileLock.TryAcquireFileLockForceful(TimeSpan.FromSeconds(5));
                // Must run after the lock is taken. The read below runs while the lock is held.
                InitializeMetaDataDataset();

                lmdbTransaction = _metaDataDataset.BeginReadTransaction();
                var lmdbResult = lmdbTransaction.Get(_metaDataDataset.Database, Serialize(datasetId)).ThrowOnReadError();
                return lmdbResult.resultCode == MDBResultCode.NotFound ? DEFAULT_ENVIRONMENT_SIZE : BitConverter.ToInt64(lmdbResult.value.CopyToNewArray(), 0);
            }
            catch (Exception)
            {
                lmdbTransaction?.Abort();
                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                _metaDataDatasetFileLock?.ReleaseFileLock();
                _metaDataDataset?.ExitReadTransaction();
            }
        }

        /// <summary>
        /// Writes the dataset's new map size as BitConverter.GetBytes(size), 8 bytes, overwriting
        /// any earlier value for the id. This is the only path that creates the metadata file, so
        /// it first appears when some dataset is enlarged.
        /// </summary>
        private void StoreDatasetMapSize(string datasetId, long size)
        {
            if (string.IsNullOrEmpty(datasetId)) throw new ArgumentNullException("datasetId");

            LightningTransaction lmdbTransaction = null;
            try
            {
                InitializeMetadataDatasetFileLock();
                _metaDataDatasetFileLock.TryAcquireFileLockForceful(TimeSpan.FromSeconds(5));
                InitializeMetaDataDataset();

                lmdbTransaction = _metaDataDataset.BeginWriteTransaction();
                lmdbTransaction.Put(_metaDataDataset.Database, Serialize(datasetId), BitConverter.GetBytes(size)).ThrowOnError();
                lmdbTransaction.Commit();
            }
            catch (Exception)
            {
                lmdbTransaction?.Abort();
                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                _metaDataDataset?.ExitWriteTransaction();
                _metaDataDatasetFileLock.ReleaseFileLock();
            }
        }

        /// <summary>
        /// Estimates an entry's footprint as key bytes plus value bytes plus 4096, one page of
        /// overhead. For example a 3-byte key and a 10-byte value give 3 + 10 + 4096 = 4109. Null
        /// arrays count as 0.
        /// </summary>
        private long CalculateStorageEntrySize(byte[] keyBytes, byte[] dataBytes)
        {
            long size = 0;
            if (keyBytes != null)
                size += keyBytes.Length;
            if (dataBytes != null)
                size += dataBytes.Length;

            size += 4096;
            return size;
        }

        /// <summary>
        /// UTF-8 encoding; a null string makes GetBytes throw ArgumentNullException, so null keys
        /// or data fail here.
        /// </summary>
        private byte[] Serialize(string json)
        {
            return Encoding.UTF8.GetBytes(json);
        }

        private string Deserialize(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }
        #endregion

        #region Write

        /// <summary>
        /// Ensures capacity before opening the write transaction, because enlarging the map needs
        /// no write transaction in progress on the environment. After a successful commit, the
        /// tracked size grows by the estimate from CalculateStorageEntrySize. On MapFull the
        /// dataset is flagged for extension and the exception is rethrown to the StoreData retry
        /// loop.
        /// </summary>
        public void StoreDataInternal(string dataSetId, string key, StorageEntryInfo entryInfo)
        {
            if (string.IsNullOrEmpty(dataSetId)) throw new ArgumentNullException("datasetId");
            if (entryInfo.Data == null) throw new ArgumentException("Data");

            LightningTransaction lmdbTransaction = null;
            LMDBDataset lmdbDataset = null;
            try
            {
                lmdbDataset = GetOrCreateDataset(dataSetId);
                if (lmdbDataset == null) throw new Exception("Failed to initialize dataset: " + dataSetId);

                // When EnsureCapacity reports that it enlarged the map, the new size is saved
                // first, so the environment reopens at that size after DisposeDataset or a
                // restart.
                bool isExtended = lmdbDataset.EnsureCapacity();
                if (isExtended)
                    // Store new map size for dataset in metadata dataset
                    StoreDatasetMapSize(lmdbDataset.DatasetId, lmdbDataset.DatasetMapSize);


                lmdbTransaction = lmdbDataset.BeginWriteTransaction();
                var keyBytes = Serialize(key);
                var dataBytes = Serialize(entryInfo.Data);
                lmdbTransaction.Put(lmdbDataset.Database, keyBytes, dataBytes).ThrowOnError();
                lmdbTransaction.Commit();

                // The size grows only after the commit succeeds, so aborted writes never inflate
                // the running total that EnsureCapacity works from.
                lmdbDataset.IncrementDatasetSize(CalculateStorageEntrySize(keyBytes, dataBytes));
            }
            catch (Exception ex)
            {
                lmdbTransaction?.Abort();
                if (ex is LightningException && ((LightningException)ex).StatusCode == (int)MDBResultCode.MapFull)
                {
                    // Set RequiresExtension to force extend datastore during next check. We only opt to set this to true without
                    // an immediate extension in case of map full because an environment may be using only a portion of the
                    // datastore and hence we may not need to extend anything.
                    if (lmdbDataset != null)
                    {
                        lmdbDataset.RequiresExtension = true;
                    }
                }

                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                lmdbDataset?.ExitWriteTransaction();
            }
        }

        /// <summary>
        /// Writes the whole dictionary in one transaction and sums the per-entry estimates,
        /// applying the total only after commit. Any failed Put aborts the whole batch. A null
        /// entry value throws NullReferenceException on kvp.Value.Data, and a null Data string
        /// fails in Serialize.
        /// </summary>
        public void StoreDataInternal(string dataSetId, IDictionary<string, StorageEntryInfo> keyValuePairs)
        {

            if (string.IsNullOrEmpty(dataSetId)) throw new ArgumentNullException("datasetId");
            if (keyValuePairs == null) throw new ArgumentException("keyValuePairs");

            LightningTransaction lmdbTransaction = null;
            LMDBDataset lmdbDataset = null;
            try
            {
                lmdbDataset = GetOrCreateDataset(dataSetId);
                if (lmdbDataset == null) throw new Exception("Failed to initialize dataset: " + dataSetId);

                // One capacity check covers the whole batch; if the batch still overflows the map,
                // the MapFull path below flags the dataset and the retry repeats this check.
                bool isExtended = lmdbDataset.EnsureCapacity();
                if (isExtended)
                    // Store new map size for dataset in metadata dataset
                    StoreDatasetMapSize(lmdbDataset.DatasetId, lmdbDataset.DatasetMapSize);

                lmdbTransaction = lmdbDataset.BeginWriteTransaction();
                long size = 0;
                foreach (KeyValuePair<string, StorageEntryInfo> kvp in keyValuePairs)
                {
                    var keyBytes = Serialize(kvp.Key);
                    var dataBytes = Serialize(kvp.Value.Data);
                    lmdbTransaction.Put(lmdbDataset.Database, keyBytes, dataBytes).ThrowOnError();
                    size += CalculateStorageEntrySize(keyBytes, dataBytes);
                }
                lmdbTransaction.Commit();

                lmdbDataset.IncrementDatasetSize(size);
            }
            catch (Exception ex)
            {
                lmdbTransaction?.Abort();
                if (ex is LightningException && ((LightningException)ex).StatusCode == (int)MDBResultCode.MapFull)
                {
                    // Set RequiresExtension to force extend datastore during next check. We only opt to set this to true without
                    // an immediate extension in case of map full because an environment may be using only a portion of the
                    // datastore and hence we may not need to extend anything.
                    if (lmdbDataset != null)
                    {
                        // Flagging only, without enlarging here; the next EnsureCapacity call acts
                        // on the flag, and the write transaction was already aborted above.
                        lmdbDataset.RequiresExtension = true;
                    }
                }

                throw;
            }
            finally
            {
                lmdbTransaction?.Dispose();
                lmdbDataset?.ExitWriteTransaction();
            }
        }

        #endregion
    }
}
