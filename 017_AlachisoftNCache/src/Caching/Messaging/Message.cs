namespace Alachisoft.NCache.Caching.Messaging
{
    /// <summary>
    /// A message published to a topic; it lives until every subscription it was assigned to has
    /// acknowledged it, or until it expires.
    /// </summary>
    public class Message
    {
        public string MessageId { get; set; }

        public object PayLoad { get; set; }

        /// <summary>Ticks of the publish time.</summary>
        public long CreationTime { get; set; }

        /// <summary>Ticks after CreationTime at which an undelivered message is dropped; 0 never.</summary>
        public long ExpirationTime { get; set; }

        public DeliveryOption DeliveryOption { get; set; }

        internal bool IsExpired(long nowTicks)
        {
            return ExpirationTime > 0 && CreationTime + ExpirationTime < nowTicks;
        }
    }
}
