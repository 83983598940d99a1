using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Common.CacheLoader.Interfaces
{
    /// <summary>The caller's view of the loader service.</summary>
    public interface ILoaderServer
    {
        /// <summary>Connects to the loader service.</summary>
        void Initialize(ILogger logger, string loggerLevel);

        bool IsServiceAlive();
    }
}
