/*
 * ILoggerFactory that hands every category to the single provider given at construction.
 * AddProvider ignores further providers, and Dispose releases nothing, including that provider.
 */
using Microsoft.Extensions.Logging;

namespace Alachisoft.NCache.WebManager.DataSource.Logging
{
    public class DataLoggerFactory : ILoggerFactory
    {
        private readonly ILoggerProvider _loggerProvider;

        public DataLoggerFactory(ILoggerProvider loggerProvider)
        {
            _loggerProvider = loggerProvider;
        }

        public void AddProvider(ILoggerProvider provider)
        {
        }

        public ILogger CreateLogger(string categoryName)
        {
            return _loggerProvider.CreateLogger(categoryName);
        }

        public void Dispose()
        {
        }
    }
}
