using System;

namespace Alachisoft.NCache.Common.DataPersistence.FileLocking
{
    /// <summary>
    /// A lock kept in a file beside a data file, so that only one process works on the data file.
    /// </summary>
    public interface IFileLock
    {
        bool TryAcquireFileLockForceful(TimeSpan lockTimeout);

        bool ReleaseFileLock();
    }
}
