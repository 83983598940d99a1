using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.PremiseProvider
{
    /// <summary>
    /// A deployment or configuration version of the nodes does not match; carries the error code.
    /// </summary>
    public class VersionException : CacheException
    {
        public VersionException(string message, int errorCode) : base(errorCode, message)
        {
        }
    }
}
