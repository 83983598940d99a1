/*
 * Logging abstraction the controller calls with preformatted messages at four severity levels.
 */
namespace Alachisoft.NCache.Playground.API.Interfaces
{
    public interface ILoggerInterface
    {
        void LogInformation(string message);
        void LogError(string message);
        void LogWarning(string message);
        void LogCritical(string message);
    }
}
