using System.Collections.Generic;
using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
    /// <summary>The bridge's commands: what a cache connected to a bridge sends it.</summary>
    public partial class Command
    {
        [ProtoMember(101)] public BridgeCommand bridgeCommand { get; set; }
        [ProtoMember(102)] public BridgeSyncTimeCommand bridgeSyncTimeCommand { get; set; }
        [ProtoMember(103)] public RequestStateTransferCommand bridgeRequestStateTransferCommand { get; set; }
        [ProtoMember(104)] public HybridBulkCommand hybridBulkCommand { get; set; }
        [ProtoMember(105)] public BridgeTargetRoleCommand bridgeTargetRoleCommand { get; set; }
    }

    /// <summary>The bridge's replies and the events it pushes to a connected cache.</summary>
    public partial class Response
    {
        [ProtoMember(101)] public BridgeResponse bridgeResponse { get; set; }
        [ProtoMember(102)] public BridgeSyncTimeResponse bridgeSyncTimeResponse { get; set; }
        [ProtoMember(103)] public BridgeRequestStateTransferResponse bridgeRequestStateTransferResponse { get; set; }
        [ProtoMember(104)] public BridgeClearOperationEnqueuedResponse bridgeClearOperationEnqueuedResponse { get; set; }
        [ProtoMember(105)] public HybridBulkResponse hybridBulkResponse { get; set; }
    }

    /// <summary>
    /// A command of a cache to its bridge: who sends it (client, cache name with its alias and the
    /// cache's unique id, on init) and its payload, compact-serialized (operations, key lists).
    /// </summary>
    [ProtoContract]
    public class BridgeCommand
    {
        [ProtoMember(1)] public string clientId { get; set; }
        [ProtoMember(2)] public string bridgeId { get; set; }
        [ProtoMember(3)] public string cacheId { get; set; }
        [ProtoMember(4)] public string srcUniqueId { get; set; }
        [ProtoMember(5)] public byte[] data { get; set; }
    }

    /// <summary>What the bridge answers a cache's command with, or tells it unasked.</summary>
    [ProtoContract]
    public class BridgeResponse
    {
        [ProtoMember(1)] public bool isTlsEnabled { get; set; }
        [ProtoMember(2)] public int bridgeProtocolVersion { get; set; }
        [ProtoMember(3)] public bool startReplication { get; set; }
        /// <summary>A compact-serialized result: the failed operations, a key list.</summary>
        [ProtoMember(4)] public byte[] value { get; set; }
        [ProtoMember(5)] public bool isActive { get; set; }
        [ProtoMember(6)] public bool canResumeReplication { get; set; }
        /// <summary>A state transfer's <c>StateTransferStatus</c>.</summary>
        [ProtoMember(7)] public int stateTransferStatus { get; set; }
        [ProtoMember(8)] public string ip { get; set; }
        [ProtoMember(9)] public int port { get; set; }
        /// <summary>The event's <c>BridgeReplicatorRole</c> or <c>BridgeToCacheEventType</c>.</summary>
        [ProtoMember(10)] public int eventType { get; set; }
    }

    [ProtoContract]
    public class BridgeSyncTimeCommand
    {
        [ProtoMember(1)] public long requestId { get; set; }
    }

    [ProtoContract]
    public class BridgeSyncTimeResponse
    {
        [ProtoMember(1)] public byte[] serializedInfo { get; set; }
    }

    [ProtoContract]
    public class RequestStateTransferCommand
    {
        [ProtoMember(1)] public long requestId { get; set; }
    }

    [ProtoContract]
    public class BridgeRequestStateTransferResponse
    {
    }

    [ProtoContract]
    public class BridgeClearOperationEnqueuedResponse
    {
    }

    /// <summary>
    /// A batch of a bridge's operations for the target cache: the compact-serialized
    /// operations (compressed as <see cref="flag"/> says) and the request's id.
    /// </summary>
    [ProtoContract]
    public class HybridBulkCommand
    {
        [ProtoMember(1)] public long requestId { get; set; }
        [ProtoMember(2)] public int flag { get; set; }
        [ProtoMember(3)] public List<byte[]> data { get; } = new List<byte[]>();
    }

    /// <summary>The operations of a batch that failed on the target cache, each with its exception, compact-serialized.</summary>
    [ProtoContract]
    public class HybridBulkResponse
    {
        [ProtoMember(1)] public byte[] binaryResult { get; set; }
    }

    /// <summary>The bridge makes its target cache active (it sends its own writes to the bridge) or passive.</summary>
    [ProtoContract]
    public class BridgeTargetRoleCommand
    {
        [ProtoMember(1)] public bool makeActive { get; set; }
    }
}
