using System.Collections.Generic;
using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
    /// <summary>A client's call of one of the cache's caching modules (CachingModule.ProcessCommand).</summary>
    public partial class Command
    {
        [ProtoMember(401)] public ModuleCommand moduleCommand { get; set; }
    }

    /// <summary>What the module answered a <see cref="ModuleCommand"/>.</summary>
    public partial class Response
    {
        [ProtoMember(401)] public List<byte[]> modulePayload { get; } = new List<byte[]>();
    }

    /// <summary>
    /// The module's name, the payload it reads (the Lucene module: a compact-serialized RPCCallInfo), and the
    /// member the client routed the call to by the module's bucket map (none: the member connected to).
    /// </summary>
    [ProtoContract]
    public class ModuleCommand
    {
        [ProtoMember(1)] public string moduleName { get; set; }
        [ProtoMember(2)] public List<byte[]> payload { get; } = new List<byte[]>();
        [ProtoMember(3)] public string targetIp { get; set; }
        [ProtoMember(4)] public int targetPort { get; set; }
    }
}
