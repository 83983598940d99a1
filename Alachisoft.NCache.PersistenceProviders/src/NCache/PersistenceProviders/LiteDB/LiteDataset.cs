using System;
using System.Threading;
using LiteDB;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Threading;
using System.IO;

namespace Alachisoft.NCache.PersistenceProviders.LiteDB
{
    /// <summary>
    /// This class hold instance of litedb database which is going to use as persistence store
    /// </summary>
    internal class LiteDataset : IDisposable
    {
        /// <summary>
        /// Holds one lazily opened LiteDB file per dataset and counts active readers and writers,
        /// so that Dispose can wait for them to finish.
        /// </summary>
        private ILiteDatabase _database;

        private string _datasetId = string.Empty;
        private const string EXTENSION = ".ncdb";

        private CountdownEvent _countdownEvent;
        private object _writeTransactionMutex = new object();

        private string _filePath =string.Empty;
        private readonly int _retryInterval = 100;
        private readonly object _dbInstanceLock = new object();

        private Latch _databaseStateLatch = new Latch(DatabaseState.Fuctional);

        private ILogger _logger;

        private int _checkpointSize = 200;

        private OpenDatabaseMode _databaseMode;

        // Held while this process reads or writes the file: the members that name one store open it
        // from other processes, and each keeps the file open only while it holds this lock.
        private FileStream _fileLock;

        /// <summary>
        /// Initializes a new instance of the <see cref="LiteDataset"/> class for the given dataset.
        /// </summary>
        /// <param name="basePath">The directory in which persistence file is placed.</param>
        /// <param name="datasetId">The id of dataset corresponding to this instance.</param>
        public LiteDataset(string basePath, string datasetId, int checkpointSize, ILogger logger)
        {
            _filePath = Path.Combine(basePath, datasetId + EXTENSION);
            _logger = logger;
            _datasetId = datasetId;
            _checkpointSize = checkpointSize;
        }

        /// <summary>
        /// Get instance of LiteDB database with respect to dataset.
        /// </summary>
        /// <param name="databaseOpenMode">Flag to determine mode in which to open database.</param>
        /// <returns>LiteDB instance of database</returns>
        public ILiteDatabase GetDatabase(OpenDatabaseMode databaseOpenMode)
        {
            lock (_dbInstanceLock)
            {
                if (_database != null && databaseOpenMode == OpenDatabaseMode.Write && _databaseMode == OpenDatabaseMode.ReadOnly)
                {
                    MarkDBforReinitialization();
                }
                if (_database == null)
                {
                    _database = CreateDBInstance(databaseOpenMode);
                    _databaseMode = databaseOpenMode;
                }
                return _database;

            }
        }

        /// <summary>
        /// Determines whether the persistence file exists for the corresponding dataset.
        /// </summary>
        public bool Exists
        {
            get
            {
                try
                {
                    // Existence is checked by opening the file with sharing on, so it still works
                    // while the database holds it open.
                    var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    stream.Dispose();
                    return true;

                }
                catch (FileNotFoundException) { return false; }
            }
        }

        /// <summary>
        /// Acquire the writer lock before performing write operation. This denotes a counter which signals
        /// end of operation while dispose operation. If lock is not successfully acuired it is because the instance
        /// has been disposed in close or clear.
        /// </summary>
        /// <returns>Boolean value which determines that lock has been succssully acquired or not.</returns>
        public bool AcquireWriteLock()
        {
            // Fails fast once disposal has begun; the counter is raised only after the mutex is
            // held, so writers are serialized.
            ValidateDatabaseDisposal();
            Monitor.Enter(_writeTransactionMutex);
            AddDBAccessor();
            return true;
        }

        /// <summary>
        /// Release the writer lock after performing write operation. This denotes a counter which signals
        /// end of operation while dispose operation.
        /// </summary>
        public void ReleaseWriteLock()
        {
            try
            {
                ReleaseDBAccessor();
            }
            finally
            {
                Monitor.Exit(_writeTransactionMutex);
            }
        }

        /// <summary>
        /// Acquire the reader lock before performing read operation. This denotes a counter which signals
        /// end of operation while dispose operation. If lock is not successfully acuired it is because the instance
        /// has been disposed in close or clear.
        /// </summary>
        /// <returns>Boolean value which determines that lock has been succssully acquired or not.</returns>
        public bool AcquireReadLock()
        {
            ValidateDatabaseDisposal();
            AddDBAccessor();
            return true;
        }

        /// <summary>
        /// Release the reader lock after performing read operation.This denotes a counter which signals
        /// end of operation while dispose operation.
        /// </summary>
        public void ReleaseReadLock()
        {
            ReleaseDBAccessor();
        }

        /// <summary>
        /// Resets the countdown when it has reached zero, because a set CountdownEvent cannot be
        /// incremented.
        /// </summary>
        private void AddDBAccessor()
        {
            lock (this)
            {
                if (_countdownEvent == null || _countdownEvent.IsSet)
                {
                    _fileLock = LockFile();
                    _countdownEvent = new CountdownEvent(1);
                    return;
                }
                _countdownEvent.AddCount();
            }
        }
        private void ReleaseDBAccessor()
        {
            lock (this)
            {
                _countdownEvent?.Signal();
                if (_countdownEvent != null && _countdownEvent.IsSet)
                {
                    // The last reader or writer closes the file, so the next holder of the lock
                    // opens it with what this one wrote.
                    MarkDBforReinitialization();
                    _fileLock?.Dispose();
                    _fileLock = null;
                }
            }
        }

        /// <summary>
        /// Takes the lock file beside the dataset's file, waiting while another process holds it.
        /// </summary>
        private FileStream LockFile()
        {
            while (true)
            {
                try
                {
                    return new FileStream(_filePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (DirectoryNotFoundException)
                {
                    // Without its folder the file can't be opened either, and the open reports it.
                    return null;
                }
                catch (IOException)
                {
                    Thread.Sleep(_retryInterval);
                }
            }
        }

        public void ValidateDatabaseDisposal()
        {
            if (_databaseStateLatch.IsAnyBitsSet(DatabaseState.Disposed | DatabaseState.Disposing))
            {
                // Blocks until disposal finishes before throwing, so the caller can retry on a
                // reloaded instance.
                _databaseStateLatch.WaitForAnyUpdated(DatabaseState.Disposed);//Waits till Database fully disposed and ready for re-load
                throw new Exception("Unable to continue operation, persistence store instance disposed for dataset: " + _datasetId);
            }
        }
        /// <summary>
        /// Drops the current handle after an I/O error so the next GetDatabase opens a new one;
        /// errors from disposing it are ignored.
        /// </summary>
        public void MarkDBforReinitialization()
        {
            lock (_dbInstanceLock)
            {
                try
                {
                    _database?.Dispose();

                }
                catch
                {

                }
                finally
                {
                    _database = null;
                }
            }
        }
        /// <summary>
        /// Dispose the underlying persistence store instance for the corresponding dataset.
        /// </summary>
        public void Dispose()
        {
            // Only the first caller runs disposal. The check and the set are not one atomic step.
            if (_databaseStateLatch.IsAnyBitsSet(DatabaseState.Disposing | DatabaseState.Disposed))
                return;

            _databaseStateLatch.SetStatusBit(DatabaseState.Disposing, DatabaseState.Fuctional);

            bool waitStatus = false;
            try
            {
                if (_countdownEvent != null && !_countdownEvent.IsSet)
                {
                    // Waits up to 3 × 5 seconds for active readers and writers, then disposes
                    // anyway and logs how many were still active.
                    for (int retryCount = 3; retryCount > 0; retryCount--)
                    {
                        waitStatus = _countdownEvent.Wait(TimeSpan.FromSeconds(5));
                        if (waitStatus)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    waitStatus = true;
                }

                lock (_dbInstanceLock)
                {
                    try
                    {
                        _database?.Dispose();

                    }
                    catch (ObjectDisposedException objectDisposedEx)
                    {
                        if (_logger != null)
                            _logger.Error($"Unable to dispose persistence store instance for dataset: {_datasetId} due to error: {objectDisposedEx}");
                    }
                    catch (LiteException liteDisposedEx)
                    {
                        if (_logger != null)
                            _logger.Error($"LiteDB error during dispose for dataset: {_datasetId} due to error: {liteDisposedEx}");
                    }
                    finally
                    {
                        _database = null;
                        _fileLock?.Dispose();
                        _fileLock = null;
                        if (!waitStatus)
                        {
                            int activeCount = _countdownEvent == null ? 0 : _countdownEvent.CurrentCount;
                            if (_logger != null)
                                _logger.Error($"Readers/Writers threads({activeCount}) were active while persistence store disposal for dataset: {_datasetId}.");
                        }
                    }
                }
            }
            finally
            {
                // Runs even if disposal throws, which releases threads blocked in
                // ValidateDatabaseDisposal.
                _databaseStateLatch.SetStatusBit(DatabaseState.Disposed, DatabaseState.Disposing);
            }
        }

        /// <summary>
        /// Retries an I/O failure up to 5 times, 100 ms apart. A missing file in read-only mode is
        /// rethrown at once so the read is not delayed.
        /// </summary>
        private ILiteDatabase CreateDBInstance(OpenDatabaseMode databaseOpenMode)
        {
            int retryCount = 5;
            while (retryCount > 0)
            {
                try
                {
                    var connString = new ConnectionString { Filename = _filePath, ReadOnly = databaseOpenMode == OpenDatabaseMode.ReadOnly };
                    var db = new LiteDatabase(connString) as ILiteDatabase;
                    if (databaseOpenMode == OpenDatabaseMode.Write)
                    {
                        // The checkpoint size is applied only to writable instances.
                        db.CheckpointSize = _checkpointSize;
                    }
                    return db;
                }
                catch (IOException ex)
                {
                    if (ex is FileNotFoundException && databaseOpenMode == OpenDatabaseMode.ReadOnly)
                    {
                        throw;
                    }

                    retryCount--;
                    if (retryCount == 0)
                    {
                        throw;
                    }
                    Thread.Sleep(_retryInterval);
                }
            }
            throw new Exception("Unable to initialize persistence store");
        }
    }
}
