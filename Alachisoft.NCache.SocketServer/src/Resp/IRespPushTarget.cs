namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// Where frames sent outside the request/reply cycle (pub/sub messages) are written.
    /// </summary>
    internal interface IRespPushTarget
    {
        /// <summary>Sends an encoded frame; false when it could not be delivered.</summary>
        bool Push(byte[] frame);
    }
}
