/*
 * Returns the one logger passed in for every category name, so category names are dropped. Dispose
 * leaves that logger untouched.
 */
using Microsoft.Extensions.Logging;

namespace Alachisoft.NCache.WebManager.DataSource.Logging
{
    public class DataLoggerProvider : ILoggerProvider
    {
        private readonly ILogger _logger;

        public DataLoggerProvider(ILogger logger)
        {
            _logger = logger;
        }

        public ILogger CreateLogger(string categoryName) => _logger;

        public void Dispose()
        {
        }
    }
}
