using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Turns values between the form the cache keeps them in and the form a client gets.
    /// </summary>
    public interface IDataFormatService
    {
        object GetClientData(object data, ref BitSet flag, IBackingSourceEnvironment backingSourceEnvironment = null);
    }
}
