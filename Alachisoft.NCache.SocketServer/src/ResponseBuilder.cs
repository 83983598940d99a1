/*
 * Serializes a handler's reply into a protobuf Response frame. If the reply is already a whole
 * Response, it is sent as is. Otherwise a new Response gets the type, request id and command id
 * from the options, and the payload goes into the slot that matches its runtime type. Exceptions
 * become an EXCEPTION frame with the protobuf form of the error.
 */
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>Turns what a handler replies into a frame of the client protocol.</summary>
    public class ResponseBuilder
    {
        public byte[] BuildResponse(ResponseOptions options)
        {
            // A ready-made Response keeps its own type and ids; the ones in the options are
            // ignored.
            if (options.Response is Response whole)
                return ResponseHelper.SerializeResponse(whole);
            Response response = new Response
            {
                responseType = options.ResponseType,
                requestId = options.RequestId,
                commandID = options.CommandId
            };
            // Anything that is not one of these three types is cast to ValueResponse, so any other
            // type throws InvalidCastException.
            if (options.Response is DataTypeResponse dataTypeResponse)
                response.dataTypeResponse = dataTypeResponse;
            else if (options.Response is LockResponse lockResponse)
                response.lockResponse = lockResponse;
            else if (options.Response is DatasetResponse datasetResponse)
                response.datasetResponse = datasetResponse;
            else
                response.value = (ValueResponse)options.Response;
            return ResponseHelper.SerializeResponse(response);
        }

        public byte[] BuildExceptionResponse(ResponseOptions options)
        {
            return ResponseHelper.SerializeResponse(new Response
            {
                responseType = Response.Type.EXCEPTION,
                requestId = options.RequestId,
                commandID = options.CommandId,
                exception = ResponseHelper.ToProtobuf(options.Exception)
            });
        }
    }
}
