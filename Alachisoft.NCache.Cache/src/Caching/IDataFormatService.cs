using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Turns values between the form the cache keeps them in and the form a client gets.
    /// </summary>
    public interface IDataFormatService
    {
        object GetClientData(object data, ref BitSet flag, IBackingSourceEnvironment backingSourceEnvironment = null);

        /// <summary>A value as a client gave it (its bytes, with its flag), in the form the cache keeps it.</summary>
        object GetCacheData(object data, BitSet flag);
    }
}
