namespace Alachisoft.NCache.Common.Licensing.Logging
{
    /// <summary>Where activation, deactivation and evaluation report their progress.</summary>
    public interface ILogger
    {
        void LogError(string message);
        void LogInformation(string message);
        void Debug(string message);
    }
}
