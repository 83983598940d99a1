/*
 * Converts loader management traffic to and from bytes: outgoing ManagementCommand objects and
 * incoming ManagementResponse objects travel as protobuf messages, with the command's parameters
 * and the response's return value carried inside as compact-binary byte buffers.
 */
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Serialization.Formatters;
using ProtoBuf.Extended;
using System;
using System.IO;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    public class LoaderChannelFormatter : IChannelFormatter
    {
        public byte[] Serialize(object graph)
        {
            // Anything other than a ManagementCommand serializes to an empty array.
            byte[] buffer = new byte[0];
            ManagementCommand managementCommand = graph as ManagementCommand;

            if (managementCommand != null)
            {
                // Parameters are packed into arguments first, so the protobuf write that follows
                // carries them as bytes.
                managementCommand.arguments = CompactBinaryFormatter.ToByteBuffer(managementCommand.Parameters, null);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    Serializer.Serialize(memoryStream, managementCommand);
                    buffer = memoryStream.ToArray();
                }
            }
            return buffer;
        }

        public object Deserialize(byte[] buffer)
        {
            ManagementResponse managementResponse;
            using (MemoryStream memoryStream = new MemoryStream(buffer))
            {
                managementResponse = Serializer.Deserialize<ManagementResponse>(memoryStream);
            }
            // ReturnValue is unpacked only when the response holds returned bytes.
            if (managementResponse != null && managementResponse.returnVal != null)
            {
                managementResponse.ReturnValue = CompactBinaryFormatter.FromByteBuffer(managementResponse.returnVal, "");
            }
            return managementResponse;
        }

        public object GetErrorResponse(System.Exception e)
        {
            ManagementResponse managementResponse = new ManagementResponse();
            managementResponse.exception = new Common.Protobuf.Exception();
            // Only the exception message is kept; the type and stack trace are dropped.
            managementResponse.exception.exception = e.Message;
            return managementResponse;
        }
    }
}
