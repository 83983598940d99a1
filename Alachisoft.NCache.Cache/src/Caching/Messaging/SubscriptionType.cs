namespace Alachisoft.NCache.Caching.Messaging
{
    public enum SubscriptionType : byte
    {
        /// <summary>Receives the messages of the named topic.</summary>
        Topic = 0,
        /// <summary>The name is a glob (*, ?, [..]) matched against the topics messages go to.</summary>
        Pattern
    }
}
