/*
 * Declares the request side of the client protocol: Command carries a type, a request id and the
 * command part that type calls for, with the init, key, add, notification and data type parts
 * defined here. Command is partial, and its other parts put members at tags 101-105, 201-202, 301
 * and 401, so a member added here needs a tag that no part holds. DataTypes wraps one data type
 * operation and points to one of several operation parts. CollectionCommand, with
 * CollectionGetChunk, asks for a collection's count or contents, a clear, or one chunk.
 */
using System.Collections.Generic;
using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
    /// <summary>
    /// One request of a client to the service; <see cref="type"/> names which of the
    /// command parts is filled. Replies carry <see cref="requestID"/> back.
    /// </summary>
    [ProtoContract]
    public partial class Command
    {
        /// <summary>
        /// Enum values travel as their numbers, so renumbering an existing one breaks peers built
        /// with the old numbers.
        /// </summary>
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
            DATA_TYPE = 10,
            /// <summary>
            /// The hundreds follow the tag groups of the partial parts: 201-203 go with the client
            /// cache members at 201-202, 101-113 go with the bridge members at 101-105, and the
            /// plain commands stay below 100.
            /// </summary>
            LOCK = 201, IS_LOCKED = 202, DATASET = 203,
            BRIDGE_INIT = 101, BRIDGE_HYBRID_BULK = 102, BRIDGE_GET_REPLICATOR_STATUS = 103, BRIDGE_GET_STATE_TRANSFER_INFO = 104, BRIDGE_GET_TRANSFERABLE_KEY_LIST = 105, BRIDGE_SET_TRANSFERABLE_KEY_LIST = 106, BRIDGE_SIGNAL_END_OF_STATE_TRANSFER = 107, BRIDGE_HEART_BEAT_RECEIVED = 108, BRIDGE_POLL_FOR_RESUMING_REPLICATION = 109, BRIDGE_SYNC_TIME = 110, BRIDGE_REQUEST_STATE_TRANSFER = 111, HYBRID_BULK = 112, BRIDGE_MAKE_TARGET_ACTIVE_PASSIVE = 113,
        }

        [ProtoMember(1)] public Type type { get; set; }
        [ProtoMember(2)] public long requestID { get; set; }
        [ProtoMember(3)] public int commandID { get; set; }
        [ProtoMember(4)] public int MethodOverload { get; set; }
        [ProtoMember(5)] public int commandVersion { get; set; }
        [ProtoMember(6)] public long clientLastViewId { get; set; }
        [ProtoMember(10)] public InitCommand initCommand { get; set; }
        [ProtoMember(11)] public AddCommand addCommand { get; set; }
        [ProtoMember(12)] public KeyCommand keyCommand { get; set; }
        [ProtoMember(13)] public RegisterKeyNotifCommand registerKeyNotifCommand { get; set; }
        [ProtoMember(14)] public DataTypes dataTypes { get; set; }
    }

    [ProtoContract]
    public class InitCommand
    {
        [ProtoMember(1)] public string cacheId { get; set; }
        [ProtoMember(2)] public string clientId { get; set; }
        [ProtoMember(3)] public bool isDotNetClient { get; set; }
        [ProtoMember(4)] public int clientProcessId { get; set; }
        [ProtoMember(5)] public string clientMachineName { get; set; }
    }

    /// <summary>An add or insert: the value's bytes, its flag, its expirations in ticks and its dependency (written as the runtime's DependencyTypesHelper writes it).</summary>
    [ProtoContract]
    public class AddCommand
    {
        [ProtoMember(1)] public string key { get; set; }
        /// <summary>
        /// data is get-only and created with the object, so it is never null; callers add chunks to
        /// it and cannot assign a new list. objectQueryInfoEncrypted below is built the same way.
        /// </summary>
        [ProtoMember(2)] public List<byte[]> data { get; } = new List<byte[]>();
        [ProtoMember(3)] public int flag { get; set; }
        [ProtoMember(4)] public long absExpiration { get; set; }
        [ProtoMember(5)] public long sldExpiration { get; set; }
        [ProtoMember(6)] public byte[] dependency { get; set; }
        /// <summary>The full name of the value's type (a full-data client cache holds the items of its reference data types).</summary>
        [ProtoMember(7)] public string typeName { get; set; }
    }

    /// <summary>The key of a get, remove or contains; a get may read through the named provider (a <c>ReadMode</c>).</summary>
    [ProtoContract]
    public class KeyCommand
    {
        [ProtoMember(1)] public string key { get; set; }
        [ProtoMember(2)] public int readMode { get; set; }
        [ProtoMember(3)] public string providerName { get; set; }
    }

    [ProtoContract]
    public class RegisterKeyNotifCommand
    {
        [ProtoMember(1)] public string key { get; set; }
        [ProtoMember(2)] public int updateCallbackId { get; set; }
        [ProtoMember(3)] public int removeCallbackId { get; set; }
        [ProtoMember(4)] public bool unregister { get; set; }
    }

    /// <summary>An operation on a distributed data type named <see cref="name"/>.</summary>
    [ProtoContract]
    public class DataTypes
    {
        [ProtoMember(1)] public string name { get; set; }
        /// <summary>
        /// providerName and dsWriteOption appear both here and in DataTypeManagementCommand, so one
        /// create or get can carry them at both levels.
        /// </summary>
        [ProtoMember(2)] public LockInfo lockInfo { get; set; }
        [ProtoMember(3)] public string providerName { get; set; }
        [ProtoMember(4)] public int dsWriteOption { get; set; }
        [ProtoMember(5)] public DataTypeManagementCommand dataTypeManagementCommand { get; set; }
        [ProtoMember(6)] public ListCommand listCommand { get; set; }
        [ProtoMember(7)] public DictionaryCommand dictionaryCommand { get; set; }
        [ProtoMember(8)] public CollectionCommand collectionCommand { get; set; }
        [ProtoMember(9)] public CollectionNotificationCommand collectionNotificationCommand { get; set; }
    }

    [ProtoContract]
    public class DataTypeManagementCommand
    {
        [ProtoContract]
        public enum Type
        {
            /// <summary>
            /// This numbering differs from CacheItemType.ItemType: Dictionary is 3 here and
            /// DICTIONARY is 5 there, so map between the two by name.
            /// </summary>
            List = 1,
            Queue = 2,
            Dictionary = 3,
            HashSet = 4,
            Counter = 5,
        }

        [ProtoContract]
        public enum Method
        {
            Create = 1,
            Get = 2,
        }

        [ProtoMember(1)] public string name { get; set; }
        [ProtoMember(2)] public Type type { get; set; }
        [ProtoMember(3)] public Method method { get; set; }
        [ProtoMember(4)] public long initialValue { get; set; }
        [ProtoMember(5)] public int flag { get; set; }
        [ProtoMember(6)] public int dsWriteOption { get; set; }
        [ProtoMember(7)] public int dsReadOption { get; set; }
        [ProtoMember(8)] public string providerName { get; set; }
        [ProtoMember(9)] public DataTypeAttributes dataTypeAttributes { get; set; }
        [ProtoMember(10)] public ObjectQueryInfo objectQueryInfo { get; set; }
        [ProtoMember(11)] public List<byte[]> objectQueryInfoEncrypted { get; } = new List<byte[]>();
    }

    /// <summary>Clear, count or a chunk of a collection.</summary>
    [ProtoContract]
    public class CollectionCommand
    {
        /// <summary>Numbered as <c>CollectionOperation.OpType</c>.</summary>
        [ProtoContract]
        public enum Method
        {
            Contains = 1,
            Count = 2,
            Clear = 3,
            GetChunk = 4,
        }

        /// <summary>
        /// type reuses DataTypeManagementCommand.Type, so a collection command names its kind in
        /// that numbering (List 1, Queue 2, Dictionary 3, HashSet 4, Counter 5), not in
        /// CacheItemType.ItemType's.
        /// </summary>
        [ProtoMember(1)] public DataTypeManagementCommand.Type type { get; set; }
        [ProtoMember(2)] public Method method { get; set; }
        [ProtoMember(3)] public CollectionGetChunk collectionGetChunk { get; set; }
    }

    [ProtoContract]
    public class CollectionGetChunk
    {
        /// <summary>
        /// index and version have counterparts in CollectionGetChunkResponse (nextIndex and
        /// version). They are plain ints, so the message itself does not reject a negative or stale
        /// value.
        /// </summary>
        [ProtoMember(1)] public int index { get; set; }
        [ProtoMember(2)] public int version { get; set; }
        [ProtoMember(3)] public int keyValuePairedEnumerationFilter { get; set; }
    }
}
