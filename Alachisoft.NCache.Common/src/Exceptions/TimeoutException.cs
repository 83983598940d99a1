using System;

namespace Alachisoft.NCache.Common.Exceptions
{
    /// <summary>A call between the cache's parts got no answer in time.</summary>
    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message) { }
    }
}
