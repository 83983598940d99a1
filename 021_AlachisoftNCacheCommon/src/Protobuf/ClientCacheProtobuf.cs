using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
    public partial class Command
    {
        /// <summary>The lock and version a lock, an is-locked check, a remove or an insert works under.</summary>
        [ProtoMember(201)] public LockCommand lockCommand { get; set; }
    }

    public partial class Response
    {
        [ProtoMember(201)] public LockResponse lockResponse { get; set; }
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
