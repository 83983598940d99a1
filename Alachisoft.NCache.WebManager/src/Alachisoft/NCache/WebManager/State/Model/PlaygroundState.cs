/*
 * Holds a cache ID and playground flag as static values shared process-wide.
 */
namespace Alachisoft.NCache.WebManager.State.Model
{
    public class PlaygroundState
    {
        public static string CacheID { get; set; }
        public static bool PlaygroundEnvironment { get; set; }
    }
}
