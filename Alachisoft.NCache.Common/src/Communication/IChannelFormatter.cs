namespace Alachisoft.NCache.Common.Communication
{
    /// <summary>
    /// Turns the messages of a channel into bytes and back, and makes the reply that reports a
    /// failure.
    /// </summary>
    public interface IChannelFormatter
    {
        byte[] Serialize(object graph);

        object Deserialize(byte[] buffer);

        object GetErrorResponse(System.Exception e);
    }
}
