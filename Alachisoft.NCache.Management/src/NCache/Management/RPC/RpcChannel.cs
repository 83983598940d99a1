using System;
using System.IO;
using System.Net.Sockets;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.RPC
{
    /// <summary>
    /// One management connection. Every message is a frame: its length as a 4-byte little-endian
    /// integer, then that many bytes written by the compact writer.
    /// A request is: object name, method name, the parameter types' full names, the arguments.
    /// A response is: true and the return value, or false, the exception's type name and message.
    /// </summary>
    internal sealed class RpcChannel : IDisposable
    {
        /// <summary>No frame may be larger than this; a bigger length means the stream is not ours.</summary>
        private const int MaxFrameLength = 256 * 1024 * 1024;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;

        public RpcChannel(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public void WriteFrame(Action<CompactWriter> write)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                buffer.Write(new byte[4], 0, 4);
                write(new CompactWriter(buffer));
                byte[] frame = buffer.GetBuffer();
                int length = (int)buffer.Length - 4;
                BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), length);
                _stream.Write(frame, 0, (int)buffer.Length);
                _stream.Flush();
            }
        }

        /// <summary>The next frame to read from; null when the other side closed the connection.</summary>
        public CompactReader ReadFrame()
        {
            byte[] header = new byte[4];
            if (!ReadFully(header, true))
                return null;
            int length = BitConverter.ToInt32(header, 0);
            if (length < 0 || length > MaxFrameLength)
                throw new IOException("Management frame of " + length + " bytes is not valid.");
            byte[] payload = new byte[length];
            ReadFully(payload, false);
            return new CompactReader(new MemoryStream(payload));
        }

        private bool ReadFully(byte[] buffer, bool endAllowed)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = _stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    if (endAllowed && read == 0) return false;
                    throw new EndOfStreamException("The management connection was closed in the middle of a frame.");
                }
                read += count;
            }
            return true;
        }

        public void Dispose()
        {
            _stream.Dispose();
            _client.Dispose();
        }
    }
}
