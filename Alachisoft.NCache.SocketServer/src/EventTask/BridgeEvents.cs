/*
 * Defines the bridge's events for its caches' clients, each a BridgeEventTask. Process looks up
 * the client, lets the subclass add its details through Fill, wraps them in a Response that
 * carries only the event's type and the BridgeResponse, and sends the serialized bytes through
 * ConnectionManager.AssureSend at high priority. Four event kinds send the type alone: stopped,
 * functional, queue-full and state-transfer. The node-joined event adds an address, and the
 * replicator-status and bridge-to-cache events add an integer code.
 */
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Util;
using ResponseType = Alachisoft.NCache.Common.Protobuf.Response.Type;

namespace Alachisoft.NCache.SocketServer.EventTask
{
    /// <summary>
    /// An event of a bridge for one of its caches: a response with no request id, of the event's
    /// type, sent to the client registered under the id; a client no longer there gets nothing.
    /// </summary>
    internal abstract class BridgeEventTask : IEventTask
    {
        /// <summary>
        /// The key under which ConnectionManager.ConnectionTable holds the target client.
        /// </summary>
        private readonly string _clientId;
        /// <summary>
        /// The response type that tells the client which event this is.
        /// </summary>
        private readonly ResponseType _type;

        protected BridgeEventTask(string clientId, ResponseType type)
        {
            _clientId = clientId;
            _type = type;
        }

        /// <summary>What the event tells besides its type.</summary>
        protected virtual void Fill(Common.Protobuf.BridgeResponse response)
        {
        }

        public void Process()
        {
            ClientManager client;
            // The lock covers only the lookup, so the table is not held during serialization or
            // the send.
            lock (ConnectionManager.ConnectionTable)
                client = (ClientManager)ConnectionManager.ConnectionTable[_clientId];
            if (client == null) return;

            Common.Protobuf.BridgeResponse bridgeResponse = new Common.Protobuf.BridgeResponse();
            Fill(bridgeResponse);
            Common.Protobuf.Response response = new Common.Protobuf.Response { responseType = _type, bridgeResponse = bridgeResponse };
            // If the send fails, AssureSend drops the client from the table and rethrows, so the
            // exception leaves Process for its caller.
            ConnectionManager.AssureSend(client, ResponseHelper.SerializeResponse(response), Common.Enum.Priority.High);
        }
    }

    internal sealed class BridgeStoppedEvent : BridgeEventTask
    {
        public BridgeStoppedEvent(string clientId) : base(clientId, ResponseType.BROKER_STOPPED)
        {
        }
    }

    internal sealed class BridgeFunctionalEvent : BridgeEventTask
    {
        public BridgeFunctionalEvent(string clientId) : base(clientId, ResponseType.BRIDGE_FUNCTIONAL)
        {
        }
    }

    internal sealed class QueueFullEvent : BridgeEventTask
    {
        public QueueFullEvent(string clientId) : base(clientId, ResponseType.BRIDGE_SOURCE_QUEUE_FULL)
        {
        }
    }

    /// <summary>Asks the cache to send its state to the bridge.</summary>
    internal sealed class StartStateTransferEvent : BridgeEventTask
    {
        public StartStateTransferEvent(string clientId) : base(clientId, ResponseType.BRIDGE_SOURCE_BLOCK)
        {
        }
    }

    /// <summary>A bridge node joined: the cache may connect to it at the announced address.</summary>
    internal sealed class NodeJoinedEvent : BridgeEventTask
    {
        /// <summary>
        /// The address the cache is told to connect to.
        /// </summary>
        private readonly Address _clusterAddress;

        public NodeJoinedEvent(string bridgeId, Address nodeAddress, Address clusterAddress, string clientId, bool reconnecting)
            : base(clientId, ResponseType.SERVER_ADDED)
        {
            _clusterAddress = clusterAddress;
        }

        protected override void Fill(Common.Protobuf.BridgeResponse response)
        {
            response.ip = _clusterAddress.IpAddress.ToString();
            response.port = _clusterAddress.Port;
        }
    }

    internal sealed class BridgeReplicatorStatusEvent : BridgeEventTask
    {
        private readonly Common.Enum.BridgeReplicatorRole _role;

        public BridgeReplicatorStatusEvent(string clientId, Common.Enum.BridgeReplicatorRole role) : base(clientId, ResponseType.GET_REPLICATOR_STATUS)
        {
            _role = role;
        }

        protected override void Fill(Common.Protobuf.BridgeResponse response)
        {
            // The role goes as its integer value in eventType, the same field BridgeToCacheEvent
            // uses. The response type therefore tells the client how to read that number.
            response.eventType = (int)_role;
        }
    }

    internal sealed class BridgeToCacheEvent : BridgeEventTask
    {
        private readonly Common.Enum.BridgeToCacheEventType _eventType;

        public BridgeToCacheEvent(string clientId, Common.Enum.BridgeToCacheEventType eventType) : base(clientId, ResponseType.BRIDGE_TO_CACHE_EVENT)
        {
            _eventType = eventType;
        }

        protected override void Fill(Common.Protobuf.BridgeResponse response)
        {
            // The event kind goes as its integer value in eventType.
            response.eventType = (int)_eventType;
        }
    }
}
