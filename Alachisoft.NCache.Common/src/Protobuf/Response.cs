/*
 * Declares the reply side of the client protocol: Response carries a type, the request id and the
 * part that type calls for, such as a value, an exception, a data type result or an item callback.
 * Response is partial, and its other parts use tags 8, 101-105, 201-202, 301-303 and 401, so a new
 * member here needs a free tag; tag 8, for example, already belongs to collectionEvent.
 * DataTypeResponse holds one of several result kinds, named by returnType.
 * CollectionGetChunkResponse returns items with nextIndex, isLastChunk and their item type.
 */
using System.Collections.Generic;
using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
    /// <summary>
    /// One reply of the service, or an event it pushes; <see cref="responseType"/> names which
    /// part is filled, and <see cref="requestId"/> is the request's (0 for an event).
    /// </summary>
    [ProtoContract]
    public partial class Response
    {
        [ProtoContract]
        public enum Type
        {
            INIT = 1,
            ADD = 2,
            INSERT = 3,
            GET = 4,
            REMOVE = 5,
            CONTAINS = 6,
            COUNT = 7,
            CLEAR = 8,
            REGISTER_KEY_NOTIF = 9,
            DATA_TYPE_RESPONSE = 10,
            DATA_STRUCTURE_OPERATION = 11,
            EXCEPTION = 12,
            ITEM_REMOVED_CALLBACK = 13,
            ITEM_UPDATED_CALLBACK = 14,
            COLLECTION_EVENT = 15,
            LOCK = 201, IS_LOCKED = 202, DATASET = 203,
            /// <summary>
            /// These numbers differ from Command.Type's: HYBRID_BULK is 122 here but 112 there, and
            /// BRIDGE_SYNC_TIME is 119 here but 110 there, so never copy a command type into a
            /// response type by value.
            /// </summary>
            STATUS = 101, NAK = 102, LOGIN_MULTIPLE = 103, ACK = 104, ITEM_ADD_BULK = 105, ITEM_UPDATE_BULK = 106, ITEM_REMOVE_BULK = 107, BRIDGE_SYNC = 108, BRIDGE_STATE = 109, REPLICATOR_CONFIG = 110, BRIDGE_FUNCTIONAL = 111, BRIDGE_SOURCE_QUEUE_FULL = 112, BRIDGE_SOURCE_BLOCK = 113, SERVER_ADDED = 114, HEART_BEAT = 115, BROKER_STOPPED = 116, BRIDGE_TO_CACHE_EVENT = 117, GET_REPLICATOR_STATUS = 118, BRIDGE_SYNC_TIME = 119, BRIDGE_REQUEST_STATE_TRANSFER = 120, BRIDGE_CLEAR_OPERATION_ENQUEUED = 121, HYBRID_BULK = 122,
        }

        [ProtoMember(1)] public Type responseType { get; set; }
        [ProtoMember(2)] public long requestId { get; set; }
        [ProtoMember(3)] public int commandID { get; set; }
        /// <summary>
        /// The same Exception message that management replies carry, with a type, message, error
        /// code and full text.
        /// </summary>
        [ProtoMember(4)] public Exception exception { get; set; }
        [ProtoMember(5)] public ValueResponse value { get; set; }
        [ProtoMember(6)] public DataTypeResponse dataTypeResponse { get; set; }
        [ProtoMember(7)] public ItemCallbackResponse itemCallback { get; set; }
    }

    /// <summary>What a simple operation gives back: a value with its flag, a count or a yes/no.</summary>
    [ProtoContract]
    public class ValueResponse
    {
        /// <summary>
        /// The value arrives as byte chunks in a list created with the object, so the list is never
        /// null. An empty list and a missing value look the same on the wire.
        /// </summary>
        [ProtoMember(1)] public List<byte[]> data { get; } = new List<byte[]>();
        [ProtoMember(2)] public int flag { get; set; }
        [ProtoMember(3)] public bool found { get; set; }
        [ProtoMember(4)] public long count { get; set; }
        [ProtoMember(5)] public ulong version { get; set; }
    }

    [ProtoContract]
    public class ItemCallbackResponse
    {
        [ProtoMember(1)] public string key { get; set; }
        [ProtoMember(2)] public int callbackId { get; set; }
        [ProtoMember(3)] public int reason { get; set; }
    }

    [ProtoContract]
    public class DataTypeResponse
    {
        [ProtoContract]
        public enum ReturnType
        {
            Void = 1,
            Bool = 2,
            IntCollection = 3,
            CollectionCount = 4,
            CollectionGetChunkResult = 5,
            SuccessStatus = 6,
            CollectionChangeNotification = 7,
            Values = 8,
        }

        [ProtoMember(1)] public ReturnType returnType { get; set; }
        /// <summary>
        /// requestId and commandID repeat fields of the enclosing Response, so both levels can
        /// carry them.
        /// </summary>
        [ProtoMember(2)] public long requestId { get; set; }
        [ProtoMember(3)] public int commandID { get; set; }
        [ProtoMember(4)] public VoidCollectionResponse voidCollectionResponse { get; set; }
        [ProtoMember(5)] public BoolCollectionResponse boolCollectionResponse { get; set; }
        [ProtoMember(6)] public IntCollectionResponse intCollectionResponse { get; set; }
        [ProtoMember(7)] public CollectionGetChunkResponse collectionGetChunkResponse { get; set; }
        [ProtoMember(8)] public CollectionNotificationResponse collectionNotificationResponse { get; set; }
        [ProtoMember(9)] public List<CollectionItem> values { get; } = new List<CollectionItem>();
    }

    /// <summary>
    /// Has no fields; the only thing it tells is whether it is set.
    /// </summary>
    [ProtoContract]
    public class VoidCollectionResponse
    {
    }

    [ProtoContract]
    public class CollectionNotificationResponse
    {
    }

    [ProtoContract]
    public class BoolCollectionResponse
    {
        [ProtoMember(1)] public bool success { get; set; }
    }

    [ProtoContract]
    public class IntCollectionResponse
    {
        [ProtoMember(1)] public int value { get; set; }
    }

    [ProtoContract]
    public class CollectionGetChunkResponse
    {
        /// <summary>
        /// Each element is a CollectionItem, so a keyed collection's keys come with their values
        /// and each item can carry its own flag.
        /// </summary>
        [ProtoMember(1)] public List<CollectionItem> data { get; } = new List<CollectionItem>();
        [ProtoMember(2)] public int nextIndex { get; set; }
        [ProtoMember(3)] public bool isLastChunk { get; set; }
        [ProtoMember(4)] public int version { get; set; }
        /// <summary>
        /// itemType uses CacheItemType.ItemType numbering, not the numbering the request's
        /// CollectionCommand.type used, so a List is 1 in the request and 2 here.
        /// </summary>
        [ProtoMember(5)] public CacheItemType.ItemType itemType { get; set; }
    }
}
