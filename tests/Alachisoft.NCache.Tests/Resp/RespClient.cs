/*
 * Speaks the RESP wire format over one loopback TCP connection. Send writes a command as an array
 * of bulk strings and flushes it; Read parses one reply, recursing into arrays. Call pairs the
 * two, while Send and Read can also be used apart by tests that send and read at different times.
 * Reads go through a buffered stream and time out after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Alachisoft.NCache.Tests.Resp
{
    /// <summary>
    /// A Redis protocol client for the tests: sends commands as arrays of bulk strings and reads
    /// replies as "+text" / "-error" strings, longs, bulk strings (null for nil) and object[].
    /// </summary>
    internal sealed class RespClient : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly Stream _stream;

        public RespClient(int port)
        {
            _client.Connect(IPAddress.Loopback, port);
            // Ten seconds, so a missing reply fails the read instead of hanging the test.
            _client.ReceiveTimeout = 10000;
            // Buffered so ReadLine's byte-at-a-time reads do not each go to the socket; Send
            // flushes explicitly.
            _stream = new BufferedStream(_client.GetStream());
        }

        /// <summary>The client's own port of the connection.</summary>
        public int LocalPort => ((IPEndPoint)_client.Client.LocalEndPoint).Port;

        public object Call(params string[] parts)
        {
            Send(parts);
            return Read();
        }

        public void Send(params string[] parts)
        {
            // Call("GET", "k") writes "*2\r\n$3\r\nGET\r\n$1\r\nk\r\n"; lengths are UTF-8 byte
            // counts, not character counts, so non-ASCII text is framed correctly.
            StringBuilder command = new StringBuilder("*" + parts.Length + "\r\n");
            foreach (string part in parts)
                command.Append("$" + Encoding.UTF8.GetByteCount(part) + "\r\n" + part + "\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(command.ToString());
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        public object Read()
        {
            string line = ReadLine();
            switch (line[0])
            {
                case '+':
                case '-':
                    // Status and error lines keep their leading sign, which the tests compare
                    // against.
                    return line;
                case ':':
                    return long.Parse(line.Substring(1));
                case '$':
                    int length = int.Parse(line.Substring(1));
                    // A length of -1 is nil and comes back as null.
                    if (length < 0) return null;
                    // Two extra bytes take in the CRLF after the data, so the next reply starts at
                    // its type byte; only length bytes are decoded.
                    byte[] data = new byte[length + 2];
                    // Loops because a stream read may return fewer bytes than asked; zero means
                    // the connection closed mid-reply.
                    for (int read = 0; read < data.Length;)
                    {
                        int n = _stream.Read(data, read, data.Length - read);
                        if (n == 0) throw new EndOfStreamException();
                        read += n;
                    }
                    return Encoding.UTF8.GetString(data, 0, length);
                case '*':
                    int count = int.Parse(line.Substring(1));
                    if (count < 0) return null;
                    object[] items = new object[count];
                    // Each element is a full reply of its own, so nested arrays are read too.
                    for (int i = 0; i < count; i++) items[i] = Read();
                    return items;
                default:
                    throw new InvalidDataException("not a RESP reply: " + line);
            }
        }

        /// <summary>True when the server has closed the connection.</summary>
        public bool IsClosedByServer()
        {
            // Consumes one byte if one arrives; -1 is end of stream, and an IOException, such as
            // the receive timeout, is also taken as closed.
            try { return _stream.ReadByte() < 0; }
            catch (IOException) { return true; }
        }

        private string ReadLine()
        {
            List<byte> line = new List<byte>();
            int b;
            while ((b = _stream.ReadByte()) >= 0)
            {
                // A line ends only at CR followed by LF; a lone LF stays as data, and the CR is
                // dropped before decoding.
                if (b == '\n' && line.Count > 0 && line[line.Count - 1] == '\r')
                {
                    line.RemoveAt(line.Count - 1);
                    return Encoding.UTF8.GetString(line.ToArray());
                }
                line.Add((byte)b);
            }
            // The connection ended before the line did.
            throw new EndOfStreamException();
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
