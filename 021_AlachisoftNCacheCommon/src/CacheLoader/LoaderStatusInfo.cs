using System;
using Alachisoft.NCache.Common.Enum;

namespace Alachisoft.NCache.Common.CacheLoader
{
    /// <summary>
    /// What the loader service reports of a cache's loader task: whether it has finished, its
    /// status and the context the user's loader returned.
    /// </summary>
    [Serializable]
    public class LoaderStatusInfo
    {
        public bool IsCompleted { get; set; }
        public LoaderStatus LoaderStatus { get; set; }
        public object UserContext { get; set; }
    }
}
