namespace Alachisoft.NCache.Caching.Messaging
{
    /// <summary>How often the messages of the cache's topics are checked for expiry, in seconds; it follows the cache's clean interval.</summary>
    public class MessageManager
    {
        public int ExpirationInterval { get; private set; } = 15;

        public void SetExpirationInterval(int seconds)
        {
            ExpirationInterval = seconds;
        }
    }
}
