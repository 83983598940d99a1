namespace Alachisoft.NCache.Caching.Messaging
{
    /// <summary>
    /// One client's part in a subscription; clients that give the same SubscriptionId share it.
    /// </summary>
    public class SubscriptionInfo
    {
        public string ClientId { get; set; }

        public string SubscriptionId { get; set; }

        public SubscriptionType Type { get; set; }

        public SubscriptionPolicyType SubPolicyType { get; set; }
    }
}
