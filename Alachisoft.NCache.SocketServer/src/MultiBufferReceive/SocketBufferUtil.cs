using System;
using System.Net.Sockets;

namespace Alachisoft.NCache.SocketServer.MultiBufferReceive
{
    static class SocketBufferUtil
    {
        // Read the required bytes. If not read completely the throw exception
        internal static byte[] ReadBytesFromSocketBuffer(int count, SocketBuffer socketBuffer)
        {
            // Fails before copying anything, so a short buffer is left exactly as it was.
            if (count > socketBuffer.UnreadBytes)
                throw new System.Exception("Did not find enough data to read.");

            byte[] bytes = new byte[count];

            System.Buffer.BlockCopy(socketBuffer.Buffer, socketBuffer.ReadIndex, bytes, 0, count);

            // Marks the copied bytes as consumed so the next read starts after them.
            socketBuffer.BytesRead(count);

            return bytes;

        }

        // Read as much as requested may be less than count if not enough in buffer. 
        internal static int ReadBytesFromSocketBuffer(byte[] buffer, int offset, int count, SocketBuffer socketBuffer)
        {
            // Copies the smaller of count and what is unread. With 10 unread and count 16 it
            // copies 10 and returns 10, and it returns 0 when nothing is unread.
            int bytesToRead = (int)(socketBuffer.UnreadBytes > count ? count : socketBuffer.UnreadBytes);

            System.Buffer.BlockCopy(socketBuffer.Buffer, socketBuffer.ReadIndex, buffer, offset, bytesToRead);

            socketBuffer.BytesRead(bytesToRead);

            return bytesToRead;
        }
    }
}
