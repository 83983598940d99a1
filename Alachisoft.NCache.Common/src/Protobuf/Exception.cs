using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
    /// <summary>
    /// The failure a management reply (ManagementResponse) carries: its type, message and code, and
    /// its full text. The management channel formatters of 002 and 017 create it by this name.
    /// </summary>
    [ProtoContract]
    public class Exception
    {
        [ProtoMember(1)] public string type { get; set; }
        [ProtoMember(2)] public string message { get; set; }
        [ProtoMember(3)] public int errorCode { get; set; }
        [ProtoMember(4)] public string exception { get; set; }
    }
}
