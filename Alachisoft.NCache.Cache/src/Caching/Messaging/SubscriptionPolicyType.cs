namespace Alachisoft.NCache.Caching.Messaging
{
    public enum SubscriptionPolicyType : byte
    {
        /// <summary>Each message goes to one of the clients sharing the subscription.</summary>
        DurableSharedSubscription = 0
    }
}
