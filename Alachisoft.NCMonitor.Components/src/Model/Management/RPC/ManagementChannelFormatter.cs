/*
 * Converts management commands to bytes and responses back for the channel. Command parameters are
 * packed with CompactBinaryFormatter into a byte field and the message goes through protobuf;
 * responses are read the other way round.
 */
using System;
using System.IO;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCMonitor.Components.Model.Management.RPC
{
    internal class ManagementChannelFormatter : Alachisoft.NCache.Common.Communication.IChannelFormatter
    {
        public byte[] Serialize(object graph)
        {
            byte[] payload = null;

            // Anything other than a ManagementCommand gives null here, and the next line throws
            // NullReferenceException.
            ManagementCommand request = graph as ManagementCommand;
            request.arguments = CompactBinaryFormatter.ToByteBuffer(request.Parameters, null);

            using (MemoryStream stream = new MemoryStream())
            {
                ProtoBuf.Extended.Serializer.Serialize(stream, request);
                payload = stream.ToArray();
            }

            return payload;
        }

        public object Deserialize(byte[] buffer)
        {
            ManagementResponse response = null;

            using (MemoryStream stream = new MemoryStream(buffer))
            {
                response = ProtoBuf.Extended.Serializer.Deserialize<ManagementResponse>(stream);
            }

            // ReturnValue is filled only when a return payload is present.
            if (response != null && response.returnVal != null)
                response.ReturnValue = CompactBinaryFormatter.FromByteBuffer(response.returnVal, null, null);

            return response;
        }

        public object GetErrorResponse(System.Exception e)
        {
            // The response carries only the exception message.
            ManagementResponse response = new ManagementResponse();
            response.exception = new Alachisoft.NCache.Common.Protobuf.Exception();
            response.exception.exception = e.Message;

            return response;
        }
    }
}
