using Alachisoft.NCache.Common.DataStructures;

namespace Alachisoft.NCache.LuceneCachingModule
{
    /// <summary>How far an index bucket found on disk is recovered; a bucket map reads it as a bucket status.</summary>
    internal static class IndexRecovery
    {
        internal enum RecoveryStatus
        {
            COMPLETELY_RECOVERED = BucketStatus.Functional
        }
    }
}
