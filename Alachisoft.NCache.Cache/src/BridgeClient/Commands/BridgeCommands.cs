/*
 * Defines the commands the broker sends its bridge. Each one names itself and its protobuf command
 * type. Commands that carry data override Fill to copy their fields onto the BridgeCommand, which
 * CommandBase.ToByte then frames with the request id and bridge id. Commands without a Fill
 * override send only those three values. Constructor arguments are stored as given and are read
 * only when ToByte first serializes the command.
 */
using System.Collections;
using Alachisoft.NCache.Serialization.Formatters;
using CommandType = Alachisoft.NCache.Common.Protobuf.Command.Type;

namespace Alachisoft.NCache.BridgeClient.Commands
{
    /// <summary>The handshake: who connects (client, cache name with its alias, the cache's unique id) to which bridge.</summary>
    internal sealed class InitCommand : CommandBase
    {
        /// <summary>
        /// Who is connecting: the client, the cache under its alias and the cache's unique id, all
        /// sent in the handshake.
        /// </summary>
        private readonly string _clientId;
        private readonly string _cacheNameWithAlias;
        private readonly string _srcUniqueId;

        public InitCommand(string clientId, string bridgeId, string cacheNameWithAlias, string srcUniqueId)
        {
            _clientId = clientId;
            // The field is declared on CommandBase, and ToByte copies it onto every BridgeCommand
            // it builds.
            _bridgeId = bridgeId;
            _cacheNameWithAlias = cacheNameWithAlias;
            _srcUniqueId = srcUniqueId;
        }

        internal override string CommandName { get { return "InitCommand"; } }

        protected override CommandType CommandType { get { return CommandType.BRIDGE_INIT; } }

        /// <summary>
        /// The bridge id is not set here because ToByte has already put it on the command before
        /// calling Fill.
        /// </summary>
        protected override void Fill(Common.Protobuf.BridgeCommand command)
        {
            command.clientId = _clientId;
            // The alias form of the cache name is what travels in the cacheId field.
            command.cacheId = _cacheNameWithAlias;
            command.srcUniqueId = _srcUniqueId;
        }
    }

    /// <summary>A batch of the cache's operations, compact-serialized, for the bridge's queue.</summary>
    internal sealed class HybridBulkCommand : CommandBase
    {
        /// <summary>
        /// Already serialized by the caller; it is sent as is in the data field.
        /// </summary>
        private readonly byte[] _operations;

        public HybridBulkCommand(byte[] operations)
        {
            // The array reference is kept, not copied, so changes made before the first ToByte
            // call are sent.
            _operations = operations;
        }

        internal override string CommandName { get { return "HybridBulkCommand"; } }

        protected override CommandType CommandType { get { return CommandType.BRIDGE_HYBRID_BULK; } }

        protected override void Fill(Common.Protobuf.BridgeCommand command)
        {
            command.data = _operations;
        }
    }

    /// <summary>Asks whether the cache is the bridge's active or passive side.</summary>
    internal sealed class GetReplicatorStatusInfoCommand : CommandBase
    {
        private readonly string _cacheNameWithAlias;

        public GetReplicatorStatusInfoCommand(string cacheNameWithAlias)
        {
            _cacheNameWithAlias = cacheNameWithAlias;
        }

        internal override string CommandName { get { return "GetReplicatorStatusInfoCommand"; } }

        protected override CommandType CommandType { get { return CommandType.BRIDGE_GET_REPLICATOR_STATUS; } }

        protected override void Fill(Common.Protobuf.BridgeCommand command)
        {
            command.cacheId = _cacheNameWithAlias;
        }
    }

    /// <summary>
    /// Carries nothing beyond its type, request id and bridge id, since it keeps the empty base
    /// Fill.
    /// </summary>
    internal sealed class GetStateTranferInfoCommand : CommandBase
    {
        internal override string CommandName { get { return "GetStateTranferInfoCommand"; } }

        protected override CommandType CommandType { get { return CommandType.BRIDGE_GET_STATE_TRANSFER_INFO; } }
    }

    /// <summary>
    /// Like the command above, it sends only its type, request id and bridge id.
    /// </summary>
    internal sealed class GetTransferableKeyListCommand : CommandBase
    {
        internal override string CommandName { get { return "GetTransferableKeyListCommand"; } }

        protected override CommandType CommandType { get { return CommandType.BRIDGE_GET_TRANSFERABLE_KEY_LIST; } }
    }

    /// <summary>The keys state transfer will bring: an ArrayList, or its bytes already serialized for older bridges.</summary>
    internal sealed class SetTranferableKeysListCommand : CommandBase
    {
        private readonly byte[] _keys;

        public SetTranferableKeysListCommand(byte[] serializedKeys)
        {
            _keys = serializedKeys;
        }

        public SetTranferableKeysListCommand(ArrayList keys)
        {
            // The list is serialized here at construction, so later changes to the list are not
            // sent; both constructors end with bytes in _keys.
            _keys = CompactBinaryFormatter.ToByteBuffer(keys, null);
        }

        internal override string CommandName { get { return "SetTranferableKeysListCommand"; } }

        protected override CommandType CommandType { get { return CommandType.BRIDGE_SET_TRANSFERABLE_KEY_LIST; } }

        /// <summary>
        /// Either constructor's bytes go into the same data field, so the bridge receives identical
        /// payloads from both.
        /// </summary>
        protected override void Fill(Common.Protobuf.BridgeCommand command)
        {
            command.data = _keys;
        }
    }

    /// <summary>
    /// Another payload-free command; its type alone tells the bridge that state transfer has ended.
    /// </summary>
    internal sealed class SignlEndOfStateTransferCommand : CommandBase
    {
        internal override string CommandName { get { return "SignlEndOfStateTransferCommand"; } }

        protected override CommandType CommandType { get { return CommandType.BRIDGE_SIGNAL_END_OF_STATE_TRANSFER; } }
    }

    /// <summary>Answers the bridge's heartbeat.</summary>
    internal sealed class BridgeHeartBeatReceivedCommand : CommandBase
    {
        internal override string CommandName { get { return "BridgeHeartBeatReceivedCommand"; } }

        protected override CommandType CommandType { get { return CommandType.BRIDGE_HEART_BEAT_RECEIVED; } }
    }

    /// <summary>Asks, after a full queue, whether the bridge has room again.</summary>
    internal sealed class BridgePollForResumingReplication : CommandBase
    {
        internal override string CommandName { get { return "BridgePollForResumingReplication"; } }

        protected override CommandType CommandType { get { return CommandType.BRIDGE_POLL_FOR_RESUMING_REPLICATION; } }
    }
}
