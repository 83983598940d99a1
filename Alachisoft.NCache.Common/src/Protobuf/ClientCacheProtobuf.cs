using System.Collections.Generic;
using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
    public partial class Command
    {
        /// <summary>The lock and version a lock, an is-locked check, a remove or an insert works under.</summary>
        [ProtoMember(201)] public LockCommand lockCommand { get; set; }

        /// <summary>A full-data client cache's call for the reference data types of the cache (<see cref="Type.DATASET"/>).</summary>
        [ProtoMember(202)] public DatasetCommand datasetCommand { get; set; }
    }

    public partial class Response
    {
        [ProtoMember(201)] public LockResponse lockResponse { get; set; }

        [ProtoMember(202)] public DatasetResponse datasetResponse { get; set; }
    }

    /// <summary>
    /// What a full-data client cache asks of the cache behind it: its reference data types and
    /// the keys it holds of each, registration for their changes, a poll of the changes since
    /// the last one (by poll id), or a touch of keys.
    /// </summary>
    [ProtoContract]
    public class DatasetCommand
    {
        public enum SubType
        {
            GET_REF_DATASETS = 1,
            GET_DATASETS_KEYS = 2,
            REGISTER = 3,
            POLL = 4,
            TOUCH = 5,
        }

        [ProtoMember(1)] public SubType subType { get; set; }
        [ProtoMember(2)] public int pollId { get; set; }
        [ProtoMember(3)] public List<string> keys { get; } = new List<string>();
    }

    /// <summary>The keys of one reference data type.</summary>
    [ProtoContract]
    public class DatasetKeys
    {
        [ProtoMember(1)] public string type { get; set; }
        [ProtoMember(2)] public List<string> keys { get; } = new List<string>();
    }

    [ProtoContract]
    public class DatasetResponse
    {
        [ProtoMember(1)] public List<string> refTypes { get; } = new List<string>();
        [ProtoMember(2)] public bool disableL2FallbackOnMiss { get; set; }
        [ProtoMember(3)] public int resyncPoint { get; set; }
        [ProtoMember(4)] public List<DatasetKeys> datasets { get; } = new List<DatasetKeys>();
        [ProtoMember(5)] public List<string> addedKeys { get; } = new List<string>();
        [ProtoMember(6)] public List<string> updatedKeys { get; } = new List<string>();
        [ProtoMember(7)] public List<string> removedKeys { get; } = new List<string>();
        [ProtoMember(8)] public bool firstPollCall { get; set; }
        [ProtoMember(9)] public bool hasRefDatasets { get; set; }
    }

    /// <summary>
    /// The key, the lock id and date the client holds, how long a new lock lasts (ticks; 0: until
    /// released), the item version it expects and how the operation treats them (a <c>LockAccessType</c>).
    /// </summary>
    [ProtoContract]
    public class LockCommand
    {
        [ProtoMember(1)] public string key { get; set; }
        [ProtoMember(2)] public string lockId { get; set; }
        [ProtoMember(3)] public long lockDate { get; set; }
        [ProtoMember(4)] public long lockTimeout { get; set; }
        [ProtoMember(5)] public ulong version { get; set; }
        [ProtoMember(6)] public int accessType { get; set; }
    }

    /// <summary>Whether the item is locked (for a lock: whether this client got it), and the holder's lock id and date.</summary>
    [ProtoContract]
    public class LockResponse
    {
        [ProtoMember(1)] public bool locked { get; set; }
        [ProtoMember(2)] public string lockId { get; set; }
        [ProtoMember(3)] public long lockDate { get; set; }
    }
}
