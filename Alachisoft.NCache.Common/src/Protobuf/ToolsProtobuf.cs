using System.Collections.Generic;
using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
    /// <summary>What the tools' clients (performance and dump cmdlets) ask beside the plain commands.</summary>
    public partial class Command
    {
        [ProtoMember(301)] public ToolsCommand toolsCommand { get; set; }
    }

    /// <summary>What the service tells the tools' clients beside the plain replies.</summary>
    public partial class Response
    {
        /// <summary>On INIT: the store of the cache connected to (distributed-cache, distributed-cache-persistence, ...).</summary>
        [ProtoMember(301)] public string storeType { get; set; }

        /// <summary>The keys of the cache, for <see cref="ToolsCommand.Type.GET_KEYS"/>.</summary>
        [ProtoMember(302)] public List<string> keys { get; } = new List<string>();

        /// <summary>What the cache keeps beside an item's value, for <see cref="ToolsCommand.Type.GET_CACHE_ITEM"/> (the value is in <c>value</c>).</summary>
        [ProtoMember(303)] public CacheItemInfo cacheItemInfo { get; set; }
    }

    [ProtoContract]
    public class ToolsCommand
    {
        [ProtoContract]
        public enum Type
        {
            GET_KEYS = 1,
            GET_CACHE_ITEM = 2,
        }

        [ProtoMember(1)] public Type type { get; set; }
        [ProtoMember(2)] public string key { get; set; }
    }

    /// <summary>An item's expirations (ticks; 0 for none), priority, group, entry type and the type name of its value.</summary>
    [ProtoContract]
    public class CacheItemInfo
    {
        [ProtoMember(1)] public long absExpiration { get; set; }
        [ProtoMember(2)] public long sldExpiration { get; set; }
        [ProtoMember(3)] public int priority { get; set; }
        [ProtoMember(4)] public string group { get; set; }
        [ProtoMember(5)] public string subGroup { get; set; }
        [ProtoMember(6)] public int entryType { get; set; }
        [ProtoMember(7)] public string typeName { get; set; }
    }

    /// <summary>One item of a cache's data dump: its value still serialized (onevalue) and what the cache keeps beside it.</summary>
    [ProtoContract]
    public class DumpCacheItem
    {
        [ProtoMember(1)] public string key { get; set; }
        [ProtoMember(2)] public byte[] onevalue { get; set; }
        [ProtoMember(3)] public string entryType { get; set; }
        [ProtoMember(4)] public string group { get; set; }
        [ProtoMember(5)] public string subGroup { get; set; }
        [ProtoMember(6)] public int priority { get; set; }
        [ProtoMember(7)] public long creationTime { get; set; }
        [ProtoMember(8)] public long absExp { get; set; }
        [ProtoMember(9)] public long remainingabs { get; set; }
        [ProtoMember(10)] public long sldExp { get; set; }
        [ProtoMember(11)] public ulong version { get; set; }
        [ProtoMember(12)] public TagInfo tagInfo { get; set; }
        [ProtoMember(13)] public QueryInfo queryInfo { get; set; }
        [ProtoMember(14)] public NamedTagInfo namedTagInfo { get; set; }
        [ProtoMember(15)] public string objectType { get; set; }
        [ProtoMember(16)] public int flag { get; set; }
        [ProtoMember(17)] public bool isModuleData { get; set; }
        [ProtoMember(18)] public ModuleInfo moduleInfo { get; set; }
    }

    /// <summary>The query attributes of an item: each attribute's name with its value as text.</summary>
    [ProtoContract]
    public class QueryInfo
    {
        [ProtoMember(1)] public List<string> attributes { get; } = new List<string>();
        [ProtoMember(2)] public List<string> values { get; } = new List<string>();
    }

    [ProtoContract]
    public class ModuleInfo
    {
        [ProtoMember(1)] public string name { get; set; }
        [ProtoMember(2)] public string version { get; set; }
    }
}
