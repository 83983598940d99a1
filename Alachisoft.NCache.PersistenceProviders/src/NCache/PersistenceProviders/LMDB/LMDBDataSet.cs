/*
 * Wraps one LMDB environment and database. Write transactions are serialized through a
 * single-permit event, and read transactions run under a shared lock that Dispose takes
 * exclusively, so the environment closes only after readers have exited. The class also tracks an
 * approximate data size, which callers raise through IncrementDatasetSize and which can be
 * recomputed from page statistics. EnsureCapacity grows the map size when that size passes 80% of
 * the map or when an extension was requested. Growth runs while holding the write permit, so no
 * transaction from BeginWriteTransaction is open while the map size changes.
 */
using LightningDB;
using System;
using System.Threading;

namespace Alachisoft.NCache.PersistenceProviders.LMDB
{
    class LMDBDataset : IDisposable
    {
        LightningDatabase _database;
        /// <summary>
        /// Starts signaled so the first writer passes. WaitOne takes the single permit and Set
        /// returns it, so every BeginWriteTransaction must be paired with ExitWriteTransaction or
        /// later writers block.
        /// </summary>
        AutoResetEvent _writeTransactionMonitor = new AutoResetEvent(true);
        ReaderWriterLockSlim _readerWriterLockSlim = new ReaderWriterLockSlim();
        LightningEnvironment _environment;
        string _datasetId;

        public const double MAX_DATA_THREASHOLD = 0.8;
        long _currentDataSize;
        int _extensionRequiredValue;
        /// <summary>
        /// 10 MiB, that is 10,485,760 bytes. It is added on top of the cache size or the tracked
        /// size when growing past the cache size.
        /// </summary>
        const int DEFAULT_LMDB_ENVIRONMENT_SIZE = (1024 * 1024) * 10; //LMDB recommends set max size equal to the total size of your data.
        long _cacheSize;

        public bool RequiresExtension
        {
            // Comparing 1 with 1 swaps in the same value, so this is an atomic read that leaves
            // the flag unchanged.
            get => Interlocked.CompareExchange(ref _extensionRequiredValue, 1, 1) == 1;
            internal set
            {
                if (value)
                    Interlocked.Exchange(ref _extensionRequiredValue, 1); //Will require extension
                else
                    Interlocked.Exchange(ref _extensionRequiredValue, 0); // No extension required
            }
        }

        public LightningDatabase Database 
        {
            get => _database;
        }

        public long DatasetMapSize 
        {
            get 
            {
                if (_environment == null)
                    return 0;
                else
                    return _environment.MapSize;
            }
        }

        public string DatasetId => _datasetId;

        public bool IsDBAlmostFull
        {
            // For example, with a 100 MB map the dataset counts as almost full once more than 80
            // MB is tracked.
            get => Interlocked.Read(ref _currentDataSize) > (MAX_DATA_THREASHOLD)*(DatasetMapSize);
        }

        public bool EnsureCapacity()
        {
            // With neither condition set, the map is left alone and false tells the caller nothing
            // changed.
            if (!IsDBAlmostFull && !RequiresExtension)
                return false;

            try
            {
                _writeTransactionMonitor.WaitOne();
                long newSize = 0;

                // An explicit extension request doubles the map whatever the tracked size is.
                if (RequiresExtension)
                    newSize = DatasetMapSize * 2;
                else
                    newSize = CalculateExtendedDatasetSize(Interlocked.Read(ref _currentDataSize));

                _environment.MapSize = newSize;
                RequiresExtension = false;
            }
            finally
            {
                _writeTransactionMonitor.Set();
            }
            return true;
        }

        public LMDBDataset( string datasetId, LightningEnvironment environment, LightningDatabase dataset, long cacheSize)
        {
            this._environment = environment;
            this._datasetId = datasetId;
            this._database = dataset;
            this._cacheSize = cacheSize;
        }

        public LightningTransaction BeginWriteTransaction()
        {
            _writeTransactionMonitor.WaitOne();
            return _environment.BeginTransaction();
        }

        public void ExitWriteTransaction()
        {
            _writeTransactionMonitor.Set();
        }

        public LightningTransaction BeginReadTransaction()
        {
            _readerWriterLockSlim.EnterReadLock();
            return _environment.BeginTransaction(TransactionBeginFlags.ReadOnly);
        }

        public void ExitReadTransaction()
        {
            _readerWriterLockSlim.ExitReadLock();
        }

        public void IncrementDatasetSize(long size)
        {
            Interlocked.Add(ref _currentDataSize, size);
        }

        public void ResetDatasetSize()
        {
            try
            {
                // If recomputing throws, the exception is swallowed and the previously tracked
                // size stays in place.
                Interlocked.Exchange(ref _currentDataSize, CalculateDatasetSize());
            }
            catch (Exception ) { }
        }

        public void Dispose()
        {
            // Waits for every open read transaction to release its read lock before closing the
            // database and then the environment.
            _readerWriterLockSlim.EnterWriteLock();
            try
            {
                if (_database != null && _database.IsOpened)
                {
                    _database.Dispose();
                }

                if (_environment != null && _environment.IsOpened)
                {
                    _environment.Dispose();
                }
            }
            finally
            {
                _readerWriterLockSlim?.ExitWriteLock();
            }
        }

        /// <summary>
        /// Example with a 1000 MB cache: 1200 MB tracked gives 1210 MB, and 600 MB gives 1010 MB
        /// because doubling would pass the cache size. 300 MB gives twice the tracked size, and 0
        /// doubles the current map size.
        /// </summary>
        long CalculateExtendedDatasetSize(long currentSize)
        {
            if (currentSize == 0)
                return DatasetMapSize * 2;

            if (currentSize > _cacheSize)
                return currentSize + DEFAULT_LMDB_ENVIRONMENT_SIZE;
            else if (currentSize * 2 > _cacheSize)
                return _cacheSize + DEFAULT_LMDB_ENVIRONMENT_SIZE;

            return _currentDataSize * 2;
        }


        // LMDB by default sets size of page = Disk page size. http://www.lmdb.tech/doc/group__internal.html#structMDB__page
        long CalculateDatasetSize()
        {

            _readerWriterLockSlim.EnterReadLock();
            try
            {
                using (var readTransaction = _environment.BeginTransaction(TransactionBeginFlags.ReadOnly))
                {
                    // Opens the database without a name inside a read-only transaction. Its
                    // statistics count the pages in use, for example 4096-byte pages with 10 leaf,
                    // 2 branch and 3 overflow pages give 61,440 bytes.
                    var database = readTransaction.OpenDatabase();
                    var stats = database.DatabaseStats;
                    // Multiplies the page size by the number of pages in use.
                    long totalSize = stats.PageSize * (stats.LeafPages + stats.BranchPages + stats.OverflowPages);
                    readTransaction.Commit();
                    return totalSize;
                }
            }
            finally
            {
                _readerWriterLockSlim?.ExitReadLock();
            }
        }

    }
}
