using System;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching
{
    /// <summary>A failure of the cache's own processing that the call passes on to its caller.</summary>
    [Serializable]
    public class NCacheRuntimeException : CacheException
    {
    }
}
