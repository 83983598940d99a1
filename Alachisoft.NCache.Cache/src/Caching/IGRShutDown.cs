namespace Alachisoft.NCache.Caching
{
    /// <summary>A component that finishes its pending work when its cache or bridge shuts down gracefully.</summary>
    public interface IGRShutDown
    {
        /// <summary>Finishes or hands on the work still pending.</summary>
        void WindUpTask();

        /// <summary>Waits up to the interval (seconds) for the pending work to finish.</summary>
        void WaitForShutDown(long interval);
    }
}
