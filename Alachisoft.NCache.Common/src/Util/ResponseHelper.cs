/*
 * Builds and reads length-prefixed protobuf frames for client responses. Frame serializes a
 * message after a reserved header and then writes the body length into it, while ReadFrame uses
 * ReadFully to take exactly the header and then exactly the body. Exception responses are
 * converted by ToProtobuf and framed like any other response.
 */
using System;
using System.IO;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Common.Util
{
    /// <summary>
    /// Frames of the client protocol: a four-byte big-endian length, then the protobuf message.
    /// </summary>
    public static class ResponseHelper
    {
        public const int HeaderLength = 4;

        public static void SetResponse(DataTypeResponse response, long requestId, int commandId)
        {
            response.requestId = requestId;
            response.commandID = commandId;
        }

        public static byte[] SerializeResponse(Response response)
        {
            return Frame(response);
        }

        public static byte[] SerializeExceptionResponse(System.Exception exception, long requestId)
        {
            // The response is marked EXCEPTION and keeps the request id so the client can match it
            // to the request that failed.
            return Frame(new Response { responseType = Response.Type.EXCEPTION, requestId = requestId, exception = ToProtobuf(exception) });
        }

        public static Protobuf.Exception ToProtobuf(System.Exception exception)
        {
            // Only a CacheException supplies an error code; any other exception is sent with 0,
            // and its full ToString text goes in the exception field.
            CacheException failed = exception as CacheException;
            return new Protobuf.Exception
            {
                type = exception.GetType().Name,
                message = exception.Message,
                errorCode = failed != null ? failed.ErrorCode : 0,
                exception = exception.ToString()
            };
        }

        public static byte[] Frame<T>(T message)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Reserves the header bytes, zero for now, so the serializer writes the body after
                // them and the length can be filled in once it is known.
                stream.SetLength(HeaderLength);
                stream.Position = HeaderLength;
                ProtoBuf.Extended.Serializer.Serialize(stream, message);
                byte[] frame = stream.ToArray();
                int length = frame.Length - HeaderLength;
                // The length excludes the header and is stored most significant byte first: a
                // 300-byte body gives 0, 0, 1, 44.
                frame[0] = (byte)(length >> 24);
                frame[1] = (byte)(length >> 16);
                frame[2] = (byte)(length >> 8);
                frame[3] = (byte)length;
                return frame;
            }
        }

        /// <summary>Reads one frame from the stream; null when the stream ends before a frame starts.</summary>
        public static T ReadFrame<T>(Stream stream)
        {
            byte[] header = new byte[HeaderLength];
            // A stream that ends before any header byte yields default(T), which is null for a
            // message class; a stream that ends partway through the header throws from ReadFully.
            if (!ReadFully(stream, header))
                return default(T);
            int length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            byte[] body = new byte[length];
            if (!ReadFully(stream, body))
                throw new EndOfStreamException("The connection closed in the middle of a message.");
            using (MemoryStream message = new MemoryStream(body))
                return ProtoBuf.Extended.Serializer.Deserialize<T>(message);
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    // Getting no bytes before the first one means a clean end between frames; an
                    // end after some bytes means a cut message.
                    if (read == 0) return false;
                    throw new EndOfStreamException("The connection closed in the middle of a message.");
                }
                read += n;
            }
            return true;
        }
    }
}
