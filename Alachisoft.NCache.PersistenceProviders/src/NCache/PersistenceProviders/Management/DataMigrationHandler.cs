/*
 * Tracks background persistence-data import and export jobs in one static table guarded by a
 * single lock. The export and import methods decrypt the connection string, refuse to start a
 * second live job under the same key, then register and start a new job. Callers either poll
 * GetPercentageCompleted, which removes the entry once the job reports an exception or 100
 * percent, or call StopMigrationJob to stop and drop it. A job's completion event only stops the
 * job and leaves its entry in place. ValidateReadAccess and ValidateWriteAccess check a path,
 * impersonating the given Windows account when one is named.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Alachisoft.NCache.PersistenceProviders.Management
{
    public static class DataMigrationHandler
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Cache1" and "cache1" share one slot. Import jobs
        /// are stored under the cache id alone and export jobs under the cache id plus
        /// "-ExportPersistenceData", so both kinds can run for the same cache. A lookup by a plain
        /// cache id finds only the import job.
        /// </summary>
        static IDictionary<string, IDataMigrationJob> _migrationTasks = new Dictionary<string, IDataMigrationJob>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Guards every read and write of _migrationTasks; jobs are stopped outside it.
        /// </summary>
        static object migrationTasksMutex = new object();
        /// <summary>
        /// Handler for a job's OnJobCompleted event. It stops the job found under the passed id but
        /// leaves the entry, which is later removed by polling or stopping, or replaced once the
        /// job is dead.
        /// </summary>
        private static void MigrationJobCompleted(object sender, string cacheId)
        {
            IDataMigrationJob job = null;
            lock (migrationTasksMutex)
            {
                _migrationTasks.TryGetValue(cacheId, out job);
            }
            if (job != null)
            {
                job.Stop();
            }
        }
        /// <summary>
        /// The lookup and the removal take the lock separately, so job.Stop runs without holding
        /// it. The entry is removed even when no job was found, and only a found job is logged.
        /// </summary>
        public static void StopMigrationJob(string cacheId)
        {
            IDataMigrationJob job = null;
            lock (migrationTasksMutex)
            {
                _migrationTasks.TryGetValue(cacheId, out job);
            }
            if (job != null)
            {
                job.Stop();
            }
            lock (migrationTasksMutex)
            {
                _migrationTasks.Remove(cacheId);
            }
            if (job != null)
            {
                NCacheServiceLogger.LogInfo("Persistence data " + job.Name + " stopped for cache: " + cacheId);
            }

        }

        public static void ExportPersistenceData(string userName, string password, string cacheId, PersistenceProviderType providerType, string storeName, string connectionString, string path, string type, bool showAllTypes, bool includeMetadata)
        {
            // For cache "c1" the key is "c1-ExportPersistenceData".
            string migId = cacheId + "-" + "ExportPersistenceData";
            // The incoming connection string is Base64 of encrypted bytes. It is decoded and
            // decrypted before any job check, so a malformed value throws before the table is
            // touched.
            connectionString = EncryptionUtil.Decrypt(Convert.FromBase64String(connectionString));
            lock (migrationTasksMutex)
            {
                // A dead job under the same key is dropped and replaced; a live one makes the call
                // fail.
                if (_migrationTasks.ContainsKey(migId))
                {
                    if (_migrationTasks[migId].IsDead())
                    {
                        _migrationTasks.Remove(migId);
                    }
                    else
                    {
                        throw new Exception("Export-PersistenceData task for cache '" + cacheId + "' is already running in background ");
                    }
                }
                ExportJob exportJob = new ExportJob(userName, password, cacheId, providerType, storeName, connectionString, path, type, showAllTypes, includeMetadata);
                // The completion handler is attached before Add and Start, so it is in place
                // before the job can finish.
                exportJob.OnJobCompleted += MigrationJobCompleted;
                _migrationTasks.Add(migId, exportJob);
                // Start is called while the lock is held, so other table operations wait until it
                // returns.
                exportJob.Start();
            }
        }

        public static void Import(Alachisoft.NCache.Common.DataPersistence.EncryptionConfiguration cacheEncryptionConfig, string userName, string password, string cacheId, PersistenceProviderType providerType, string storeName, string connectionString, string path, EXIMFormat format, Common.DataPersistence.CSVConfig csvConfig)
        {
            connectionString = EncryptionUtil.Decrypt(Convert.FromBase64String(connectionString));
            lock (migrationTasksMutex)
            {
                // Same replace-or-reject rule as export, keyed by the cache id alone.
                if (_migrationTasks.ContainsKey(cacheId))
                {
                    if (_migrationTasks[cacheId].IsDead())
                    {
                        _migrationTasks.Remove(cacheId);
                    }
                    else
                    {
                        throw new Exception("A data migration task for cache '" + cacheId + "' is already running in background ");
                    }
                }
                ImportJob importJob = new ImportJob(cacheEncryptionConfig, userName, password, cacheId, providerType, storeName, connectionString, path, format, csvConfig);
                importJob.OnJobCompleted += MigrationJobCompleted;
                _migrationTasks.Add(cacheId, importJob);
                importJob.Start();
            }
        }
 

        public static EXIMFormat ValidateReadAccess(string userName, string password, string path)
        {
            // GetDomain takes userName by ref and may change it, so the checks below see the
            // adjusted name.
            string domain = MigrationUtil.GetDomain(ref userName);
            EXIMFormat format = EXIMFormat.None;
            using (EXIMBase EXIMObj = MigrationUtil.GetEXIMObject())
            {
                // Impersonation is attempted only on Windows and only when a domain or user name
                // is given; otherwise the check runs as the current process identity.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && (!string.IsNullOrWhiteSpace(domain) || !string.IsNullOrWhiteSpace(userName)))
                {
                    if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
                    {
                        throw new Exception("User name or password not specified.");
                    }
                    using (SafeAccessTokenHandle safeAccessTokenHandle = MigrationUtil.GetAccessHandle(domain, userName, password))
                    {
                        // When no token handle is obtained, no check runs and the result stays
                        // EXIMFormat.None.
                        if (safeAccessTokenHandle != null)
                        {
                            WindowsIdentity.RunImpersonated(
                                safeAccessTokenHandle,
                                delegate ()
                                {
                                    format = EXIMObj.ValidateReadAccess(path);
                                });
                        }
                        if (safeAccessTokenHandle != null)
                        {
                            safeAccessTokenHandle.Close();
                        }
                    }
                }
                else
                {
                    format = EXIMObj.ValidateReadAccess(path);
                }

            }
            return format;
        }

        public static void ValidateWriteAccess(string userName, string password, string path)
        {
            string domain = MigrationUtil.GetDomain(ref userName);
            using (EXIMBase EXIMObj = MigrationUtil.GetEXIMObject())
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && (!string.IsNullOrWhiteSpace(domain) || !string.IsNullOrWhiteSpace(userName)))
                {
                    if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
                    {
                        throw new Exception("User name or password not specified.");
                    }
                    using (SafeAccessTokenHandle safeAccessTokenHandle = MigrationUtil.GetAccessHandle(domain, userName, password))
                    {
                        // As in ValidateReadAccess, a missing token handle means the write check
                        // is skipped without an error.
                        if (safeAccessTokenHandle != null)
                        {
                            WindowsIdentity.RunImpersonated(
                                safeAccessTokenHandle,
                                delegate ()
                                {
                                    EXIMObj.ValidateWriteAccess(path);
                                });
                        }
                        if (safeAccessTokenHandle != null)
                        {
                            safeAccessTokenHandle.Close();
                        }
                    }
                }
                else
                {
                    EXIMObj.ValidateWriteAccess(path);
                }

            }
        }

        /// <summary>
        /// Pass the key the job was stored under: the cache id for an import, or the composite
        /// export key for an export.
        /// </summary>
        public static ProgressBarResult  GetPercentageCompleted(string cacheID)
        {
            ProgressBarResult  result = new ProgressBarResult();
            IDataMigrationJob job = null;
            lock (migrationTasksMutex)
            {
                _migrationTasks.TryGetValue(cacheID, out job);
            }
            if (job == null)
            {
                throw new Exception("No migration job found for Cache '" + cacheID + "' ");
            }
            // A failed job is removed before its exception is rethrown, so the next poll reports
            // that no job was found.
            if (job.Exception != null)
            {
                Exception ex = job.Exception;
                lock (migrationTasksMutex)
                {
                    _migrationTasks.Remove(cacheID);
                }
                throw ex;
            }
            // Reaching 100 removes the entry, so a second poll after completion throws instead of
            // reporting 100 again.
            if (job.PercentCompleted == 100)
            {
                lock (migrationTasksMutex)
                {
                    _migrationTasks.Remove(cacheID);
                }
                NCacheServiceLogger.LogInfo("Persistence data " + job.Name + " completed for cache \"" + cacheID + "\"");
                result.Percentage = 100;
                // Only export jobs supply AllUserDataTypes; for imports the field keeps its
                // default.
                if(job is ExportJob exportJob)
                {
                    result.AllUserDataTypes = exportJob.AllDataTypes;
                }
            }
            else
            {
                // Below 100 the entry stays, so polling can be repeated.
                result.Percentage = job.PercentCompleted;
            }
            return result;
        }
    }
}
