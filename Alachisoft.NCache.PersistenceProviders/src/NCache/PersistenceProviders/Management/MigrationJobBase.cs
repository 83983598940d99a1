/*
 * Base for data migration jobs that run their abstract Process on one background thread. The
 * constructor stores credentials, provider type, store name, connection string, path, format, CSV
 * settings and cache id for subclasses. Start, Stop and IsDead all lock _mutex, so creating,
 * interrupting and checking the thread never interleave. Subclasses report progress through
 * PercentCompleted, keep a failure in Exception, and raise OnJobCompleted with the cache id
 * through InvokeJobCompletionEvent.
 */
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Alachisoft.NCache.PersistenceProviders.Management
{
    internal abstract class MigrationJobBase : IDataMigrationJob
    {
        protected const int LOGON32_PROVIDER_DEFAULT = 0;
        protected const int LOGON32_LOGON_INTERACTIVE = 2;
        /// <summary>
        /// Win32 LogonUser import, with the logon type and provider values it takes declared above.
        /// On success it returns true and hands out the user's token as a SafeAccessTokenHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected extern static bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        protected string _userName;
        protected string _password;
        protected Exception _exception;

        protected PersistenceProviderType _providerType;
        protected string _storeName;
        protected string _connectionString;
        protected string _path;
        protected EXIMFormat _format;
        protected CSVConfig _csvConfig;
        protected string _cacheId;

        protected object _mutex = new object();
        protected Thread _workerThread;
        public abstract int PercentCompleted {get;}
        public string Name { get;protected set; }
        public Exception Exception
        {
            get
            {
                return _exception;
            }
            set {
                _exception = value;
            }
        }

        public MigrationJobBase(string userName, string password, string cacheId, PersistenceProviderType providerType, string storeName, string connectionString, string path, EXIMFormat format, CSVConfig csvConfig)
        {
            _userName = userName;
            _password = password;
            _providerType = providerType;
            _storeName = storeName;
            _connectionString = connectionString;
            _path = path;
            _format = format;
            _csvConfig = csvConfig;
            _cacheId = cacheId;
        }

        public event EventHandler<string> OnJobCompleted;

        /// <summary>
        /// Adds one cache-entry id and one extracted-data-structure id per persistence bucket, in
        /// bucket order, so index i of both lists refers to bucket i. Both lists are appended to,
        /// not replaced.
        /// </summary>
        protected void CreateListOfDatasetIds(ref List<DatasetIdentifier> cacheentryIds, ref List<DatasetIdentifier> datastructureIds)
        {
            for (int i = 0;i < ServiceConfiguration.PersistenceStoreBucketsCount;i++)
            {
                cacheentryIds.Add(PersistenceUtil.CreateUniqueDatasetId(i, PersistedDataType.CacheEntry));
                datastructureIds.Add(PersistenceUtil.CreateUniqueDatasetId(i, PersistedDataType.ExtractedDSItem));
            }
        }
        /// <summary>
        /// Each failing check overwrites the message, so only the last one is reported. With both
        /// the connection string and the store name empty, the text is "Filename should not be
        /// empty.". Setting showAllTypes skips the path check.
        /// </summary>
        protected void ValidateParameters(string storeName, string connectionString, string path, bool showAllTypes = false)
        {
            string message = string.Empty;
            if (string.IsNullOrEmpty(connectionString))
                message = "Connection String should not be empty.";
            if (!showAllTypes && string.IsNullOrEmpty(path))
                message = "Path should not be empty.";
                
            if (string.IsNullOrEmpty(storeName))
                message = "Filename should not be empty.";

            // The single-string ArgumentNullException constructor takes this text as its parameter
            // name.
            if (!string.IsNullOrEmpty(message))
                throw new ArgumentNullException(message);
        }

        protected void InvokeJobCompletionEvent()
        {
            OnJobCompleted?.Invoke(this, _cacheId);
        }

        /// <summary>
        /// A job counts as dead when it was never started, has been stopped, or its thread has
        /// finished.
        /// </summary>
        public bool IsDead()
        {
            lock (_mutex)
            {
                if (_workerThread == null || !_workerThread.IsAlive)
                    return true;
                return false;
            }
        }
        /// <summary>
        /// Creates a thread only when none is recorded, so calling Start again, even after Process
        /// has returned, does nothing until Stop clears the field.
        /// </summary>
        public void Start()
        {
            lock (_mutex)
            {
                if (_workerThread == null)
                {
                    _workerThread = new Thread(Process);
                    _workerThread.Name = "WorkerThread";
                    _workerThread.IsBackground = true;
                    _workerThread.Start();
                }
            }
        }

        public void Stop()
        {
            lock (_mutex)
            {
                if (_workerThread != null && _workerThread.IsAlive)
                {
                    // Interrupt takes effect only when the thread blocks in a wait, sleep or join,
                    // where it raises ThreadInterruptedException; Stop does not wait for the
                    // thread to end.
                    _workerThread.Interrupt();
                }
                // Clearing the field makes IsDead report true at once and lets Start create a new
                // thread, even while the old one may still be running.
                _workerThread = null;
            }
        }

        public abstract void Process();
    }
}
