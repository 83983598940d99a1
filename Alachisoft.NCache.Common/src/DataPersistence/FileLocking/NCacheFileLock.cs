/*
 * Cooperative lock on a data file, kept as JSON in a sibling file with a .lock suffix that records
 * the owning process and a per-instance GUID. Acquiring writes a Locked record when the file is
 * absent, unreadable or Unlocked, and succeeds again for the same instance. Releasing writes an
 * Unlocked record only when this instance's id is on it. The Try variants poll every 100 ms until
 * a timeout, and the forceful one then deletes the lock file and tries once more.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Alachisoft.NCache.Common.DataPersistence.FileLocking
{
    public class NCacheFileLock : IFileLock
    {
        private string _lockFilePath;

        public string LockFilePath
        {
            get { return _lockFilePath; }
        }

        /// <summary>
        /// Identifies this instance rather than the process, so two instances in one process on the
        /// same file exclude each other.
        /// </summary>
        private readonly string _lockId = String.Empty;

        private readonly Process _process = Process.GetCurrentProcess();

        /// <summary>
        /// Creates an empty lock file if none exists; ReadLock treats that empty file as missing,
        /// so the first acquire succeeds.
        /// </summary>
        protected NCacheFileLock(string lockFilePath)
        {
            _lockFilePath = lockFilePath + ".lock";
            //Create the lock file associated with the data file
            if (!File.Exists(_lockFilePath))
                File.Create(_lockFilePath).Close();
            _lockId = Guid.NewGuid().ToString();
        }

        public bool AcquireFileLock()
        {
            if (LockIO.LockExists(_lockFilePath))
            {
                var lockContent = LockIO.ReadLock(_lockFilePath);
                // The file being held open elsewhere counts as busy, so nothing is written.
                if (lockContent.GetType() == (typeof(OtherProcessOwnsFileLockContent)))
                {
                    return false;
                }
                if (lockContent.GetType() == (typeof(MissingFileLockContent)))
                {
                    return AcquireLock();
                }

                // Re-acquiring by the same instance succeeds without rewriting; acquisitions are
                // not counted, so one release frees the lock.
                if (lockContent.LockId.Equals(_lockId) && lockContent.LockStatus == FileLockStatus.Locked)
                {                    
                    return true;
                }                

                // Locked under a different id, from this process or another.
                if (lockContent.LockStatus == FileLockStatus.Locked)
                {                    
                    return false;
                }
            }

            return AcquireLock();
        }

        /// <summary>
        /// Tries at once and then every 100 ms; the timeout is checked only after a failed attempt,
        /// so a one-second timeout gives about ten retries after the first try.
        /// </summary>
        public bool TryAcquireFileLock(TimeSpan lockTimeout)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            while (true)
            {
                if (AcquireFileLock())
                {
                    return true;
                }

                if (watch.Elapsed > lockTimeout)
                {                    
                    return false;
                }

                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }
        }

        /// <summary>
        /// After the timeout the lock file is deleted whoever owns it, and one more attempt is
        /// made, which with no file writes a fresh Locked record.
        /// </summary>
        public bool TryAcquireFileLockForceful(TimeSpan lockTimeout)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            while (true)
            {
                if (AcquireFileLock())
                {
                    return true;
                }

                if (watch.Elapsed > lockTimeout)
                {
                    DeleteFileLock();
                    return AcquireFileLock();
                }

                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }
        }

        /// <summary>
        /// Returns true when there is nothing to release (no file, unreadable content, or already
        /// Unlocked). Returns false when another process has the file open or another id owns the
        /// lock. Only the owner writes the Unlocked record.
        /// </summary>
        public bool ReleaseFileLock()
        {
            if (LockIO.LockExists(_lockFilePath))
            {
                var lockContent = LockIO.ReadLock(_lockFilePath);
                if (lockContent.GetType() == (typeof(OtherProcessOwnsFileLockContent)))
                {                    
                    return false;
                }

                if (lockContent.GetType() == (typeof(MissingFileLockContent)))
                {                    
                    return true;                  
                }

                if (lockContent.LockStatus == FileLockStatus.Unlocked)
                {
                    return true;
                }

                if (lockContent.LockId.Equals(_lockId))
                {
                    return ReleaseLock();
                }
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true even if deletion failed, since LockIO.DeleteLock swallows errors.
        /// </summary>
        public bool DeleteFileLock()
        {
            if (LockIO.LockExists(_lockFilePath))
            {
                LockIO.DeleteLock(_lockFilePath);
            }
            return true;
        }

        /// <summary>
        /// Lock and unlock records differ only in status; both carry this instance's id, so a later
        /// read can tell which instance wrote them.
        /// </summary>
        protected FileLockContent CreateLockContent()
        {
            FileLockContent lockUpdate = new FileLockContent
            {
                PID = _process.Id,
                Timestamp = DateTime.Now.Ticks,
                ProcessName = _process.ProcessName,
                LockStatus = FileLockStatus.Locked,
                LockId = _lockId
            };

            return lockUpdate;
        }

        protected FileLockContent CreateUnLockContent()
        {
            FileLockContent lockUpdate = new FileLockContent
            {
                PID = _process.Id,
                Timestamp = DateTime.Now.Ticks,
                ProcessName = _process.ProcessName,
                LockStatus = FileLockStatus.Unlocked,
                LockId = _lockId
            };

            return lockUpdate;
        }

        private bool AcquireLock()
        {
            return LockIO.WriteLock(_lockFilePath, CreateLockContent());
        }

        private bool ReleaseLock()
        {
            return LockIO.WriteLock(_lockFilePath, CreateUnLockContent());
        }

        /// <summary>
        /// Rejects null or empty paths; the lock file is filePath plus .lock and is created during
        /// construction.
        /// </summary>
        public static IFileLock CreateFileLock(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException("lockFilePath");

            return new NCacheFileLock(filePath);
        }
    }
}
