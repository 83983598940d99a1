/*
 * Sends one client, found by id, an unsolicited BRIDGE_CLEAR_OPERATION_ENQUEUED response. Process
 * looks the client up in the shared connection table and, if it is still there, sends an empty
 * response at high priority.
 */
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.SocketServer.EventTask
{
    class BridgeOnClearOperationEnqueuedEvent : IEventTask
    {
        #region Private Members

        /// <summary>
        /// Key into ConnectionManager.ConnectionTable; the client may have disconnected before
        /// Process runs, and then nothing is sent.
        /// </summary>
        private string _clientId;

        #endregion

        #region Public Constructor

        public BridgeOnClearOperationEnqueuedEvent(string clientId)
        {
            _clientId = clientId;
        }
        #endregion
        #region IEventTask Interface Implementation

        public void Process()
        {
            ClientManager cmData;

            // The lock covers only the lookup, and the send happens outside it.
            lock (ConnectionManager.ConnectionTable)
                cmData = (ClientManager)ConnectionManager.ConnectionTable[_clientId];
            if (cmData != null)
            {
                Common.Protobuf.BridgeClearOperationEnqueuedResponse clearOperationEnqueuedResponse = new BridgeClearOperationEnqueuedResponse();
                // No request id is set, because this event answers no particular command.
                Common.Protobuf.Response response = new Common.Protobuf.Response();
                response.responseType = Common.Protobuf.Response.Type.BRIDGE_CLEAR_OPERATION_ENQUEUED;
                response.bridgeClearOperationEnqueuedResponse = clearOperationEnqueuedResponse;

                byte[] payload = ResponseHelper.SerializeResponse(response);

                ConnectionManager.AssureSend(cmData, payload, Common.Enum.Priority.High);

            }
        }

        #endregion
    }
}
