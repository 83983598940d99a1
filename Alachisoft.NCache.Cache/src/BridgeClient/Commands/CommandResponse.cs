/*
 * Wraps one reply or event of the bridge, either read off the connection or made for a lost
 * connection. The protobuf constructor copies the fields events need right away: address, port and
 * event type. Callers then call ParseResponse, which throws for a lost connection or for an
 * exception from the bridge. Otherwise it fills the remaining properties and, for two reply types,
 * the decoded status objects. Before ParseResponse runs, the only reply fields that are set are
 * the ones the constructor copied.
 */
using System.Collections;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.BridgeClient.Commands
{
    /// <summary>
    /// A reply or event of the bridge, as the broker reads it off the connection; or, made with
    /// <c>brokerReset</c>, the reply of a command whose connection was lost.
    /// <see cref="ParseResponse"/> turns it into the fields the callers read, or throws what the
    /// bridge threw.
    /// </summary>
    internal sealed class CommandResponse
    {
        private readonly Common.Protobuf.Response _response;
        private readonly bool _brokerReset;
        private readonly string _ip;

        /// <summary>
        /// The event type is read eagerly so listeners can use it without calling ParseResponse.
        /// </summary>
        public CommandResponse(Common.Protobuf.Response response)
        {
            _response = response;
            Common.Protobuf.BridgeResponse bridge = response.bridgeResponse;
            if (bridge != null)
            {
                IP = bridge.ip;
                Port = bridge.port;
                // Both properties are casts of the same eventType number; the caller reads
                // whichever enum fits the response it is handling.
                ReplicatorEventType = (BridgeReplicatorRole)bridge.eventType;
                BridgeToCacheEventType = (BridgeToCacheEventType)bridge.eventType;
            }
        }

        /// <summary>
        /// A reset response has no protobuf reply, so RequestId reads -1 and ResponseType reads NAK
        /// through the null checks below.
        /// </summary>
        public CommandResponse(bool brokerReset, string ip)
        {
            _brokerReset = brokerReset;
            _ip = ip;
        }

        public long RequestId
        {
            get { return _response == null ? -1 : _response.requestId; }
        }

        /// <summary>
        /// Nothing in this class sets it; it stays null unless a caller assigns it.
        /// </summary>
        public string CacheId { get; set; }

        public Common.Protobuf.Response.Type ResponseType
        {
            get { return _response == null ? Common.Protobuf.Response.Type.NAK : _response.responseType; }
        }

        public bool IsBrokerReset
        {
            get { return _brokerReset; }
        }

        public string IP { get; private set; }

        public int Port { get; private set; }

        public BridgeReplicatorRole ReplicatorEventType { get; private set; }

        public BridgeToCacheEventType BridgeToCacheEventType { get; private set; }

        public bool IsTlsEnabled { get; private set; }

        public int BridgeProtocolVersion { get; private set; }

        public bool StartReplication { get; private set; }

        public bool CanResumeReplication { get; private set; }

        public byte[] Value { get; private set; }

        public ArrayList KeyList { get; private set; }

        public StateTransferInfo StateTransferInfo { get; private set; }

        public ReplicatorStatusInfo ReplicatorStatusInfo { get; private set; }

        public void ParseResponse()
        {
            // This check must come first: a reset response has a null _response, and the exception
            // check below would fail on it.
            if (_brokerReset)
                throw new ConnectionLostException("Connection with the bridge [" + _ip + "] is lost.");
            // The bridge's error code and message are passed through unchanged.
            if (_response.exception != null)
                throw new OperationFailedException(_response.exception.errorCode, _response.exception.message);

            Common.Protobuf.BridgeResponse bridge = _response.bridgeResponse;
            // A reply with no bridge payload ends here, and every parsed property keeps its
            // default.
            if (bridge == null)
                return;

            IsTlsEnabled = bridge.isTlsEnabled;
            BridgeProtocolVersion = bridge.bridgeProtocolVersion;
            StartReplication = bridge.startReplication;
            CanResumeReplication = bridge.canResumeReplication;
            Value = bridge.value;

            switch (_response.responseType)
            {
                case Common.Protobuf.Response.Type.REPLICATOR_CONFIG:
                    ReplicatorStatusInfo = new ReplicatorStatusInfo { IsActive = bridge.isActive };
                    break;
                case Common.Protobuf.Response.Type.BRIDGE_STATE:
                    // The bytes are deserialized with the compact formatter; if they do not hold
                    // an ArrayList, the as cast gives a null KeyList.
                    KeyList = Value == null ? null : CompactBinaryFormatter.FromByteBuffer(Value, null) as ArrayList;
                    StateTransferInfo = new StateTransferInfo { Status = (StateTransferStatus)bridge.stateTransferStatus, TransferableKeys = KeyList };
                    // Cleared so that the keys are reachable only through KeyList and
                    // StateTransferInfo, not as raw bytes.
                    Value = null;
                    break;
            }
        }
    }
}
