/*
 * Kinds of change to a topic; values start at 1, leaving 0 undeclared.
 */
namespace Alachisoft.NCache.Caching.Messaging
{
    public enum TopicOperationType : byte
    {
        Create = 1,
        AddSubscription,
        RemoveSubscription
    }
}
