/*
 * Adapts ILoggerInterface onto the framework ILogger, so messages reach the Serilog provider
 * configured at startup. It is registered as a singleton, and each level method appends a newline
 * to the message before logging it.
 */
using Alachisoft.NCache.Playground.API.Interfaces;
using Microsoft.Extensions.Configuration;

namespace Alachisoft.NCache.Playground.API.Services
{
    public class LoggerService : ILoggerInterface
    {
        private ILogger<LoggerService> _logger;

        public LoggerService(ILogger<LoggerService> logger)
        {
            _logger = logger;
        }
        public void LogCritical(string message)
        {
            _logger.LogCritical(message + "\n");
        }

        public void LogError(string message)
        {
            _logger.LogError(message + "\n");
        }

        public void LogInformation(string message)
        {
            _logger.LogInformation(message + "\n");
        }

        public void LogWarning(string message)
        {
            _logger.LogWarning(message + "\n");
        }
    }
}
