using Alachisoft.NCache.Common.RPCFramework;
using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
    /// <summary>
    /// A call of a method of an object a server serves; <see cref="arguments"/> carries
    /// <see cref="Parameters"/> in compact form.
    /// </summary>
    [ProtoContract]
    public class ManagementCommand
    {
        [ProtoContract]
        public enum SourceType
        {
            MANAGER = 1,
            ADMIN = 2
        }

        [ProtoMember(1)] public long requestId { get; set; }
        [ProtoMember(2)] public string objectName { get; set; }
        [ProtoMember(3)] public string methodName { get; set; }
        [ProtoMember(4)] public int overload { get; set; }
        [ProtoMember(5)] public byte[] arguments { get; set; }
        [ProtoMember(6)] public SourceType source { get; set; }

        public TargetMethodParameter Parameters { get; set; } = new TargetMethodParameter();
    }

    /// <summary>
    /// The reply to a <see cref="ManagementCommand"/>: the return value in compact form
    /// (<see cref="returnVal"/>, read into <see cref="ReturnValue"/>), or the failure.
    /// </summary>
    [ProtoContract]
    public class ManagementResponse
    {
        [ProtoMember(1)] public long requestId { get; set; }
        [ProtoMember(2)] public string methodName { get; set; }
        [ProtoMember(3)] public byte[] returnVal { get; set; }
        [ProtoMember(4)] public Exception exception { get; set; }

        public object ReturnValue { get; set; }
    }
}
