/*
 * Groups the client, a byte buffer, and the offset and size counters for one send.
 */
namespace Alachisoft.NCache.SocketServer
{
    public class SendContext
    {
        internal ClientManager clientManager;

        internal byte[] buffer;

        internal int expectedSize;

        internal int offset;

        internal int totalExpectedSize;
    }
}
