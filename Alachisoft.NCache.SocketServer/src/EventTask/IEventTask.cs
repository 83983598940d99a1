namespace Alachisoft.NCache.SocketServer.EventTask
{
    /// <summary>An event for a client, queued on <see cref="ConnectionManager.CallbackQueue"/> and sent by its thread.</summary>
    public interface IEventTask
    {
        void Process();
    }
}
