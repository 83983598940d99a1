namespace Alachisoft.NCache.Common.Communication
{
    /// <summary>Told when a connection to a node drops.</summary>
    public interface IChannelDisconnected
    {
        void ChannelDisconnected(string serverIp, string reason);
    }
}
