using System.Collections.Generic;
using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
    /// <summary>
    /// What a new data type carries besides its items: expirations in ticks, eviction priority,
    /// group, the provider that reloads it on expiry, and the callback of items the data source adds
    /// (-1 when none is asked for).
    /// </summary>
    [ProtoContract]
    public class DataTypeAttributes
    {
        [ProtoMember(1)] public Dependency dependency { get; set; }
        [ProtoMember(2)] public long absExpiration { get; set; }
        [ProtoMember(3)] public long sldExpiration { get; set; }
        [ProtoMember(4)] public bool isResync { get; set; }
        [ProtoMember(5)] public int priority { get; set; }
        [ProtoMember(6)] public string resyncProviderName { get; set; } = "";
        [ProtoMember(7)] public string group { get; set; } = "";
        [ProtoMember(8)] public string subGroup { get; set; } = "";
        [ProtoMember(9)] public int datasourceItemAddedCallbackId { get; set; } = -1;
    }

    /// <summary>The keys an item depends on: it goes when one of them changes or goes.</summary>
    [ProtoContract]
    public class Dependency
    {
        [ProtoMember(1)] public List<string> keys { get; } = new List<string>();
    }

    /// <summary>The tags and named tags an item is found by.</summary>
    [ProtoContract]
    public class ObjectQueryInfo
    {
        [ProtoMember(1)] public TagInfo tagInfo { get; set; }
        [ProtoMember(2)] public NamedTagInfo namedTagInfo { get; set; }
    }

    [ProtoContract]
    public class TagInfo
    {
        [ProtoMember(1)] public string type { get; set; }
        [ProtoMember(2)] public List<string> tags { get; } = new List<string>();
    }

    /// <summary>Named tags: each name with its value as text and the value's type name (a .NET or a Java one).</summary>
    [ProtoContract]
    public class NamedTagInfo
    {
        [ProtoMember(1)] public string type { get; set; }
        [ProtoMember(2)] public List<string> names { get; } = new List<string>();
        [ProtoMember(3)] public List<string> types { get; } = new List<string>();
        [ProtoMember(4)] public List<string> vals { get; } = new List<string>();
    }

    /// <summary>The event a data type's change pushes to a client that registered for it.</summary>
    public partial class Response
    {
        [ProtoMember(8)] public CollectionEventResponse collectionEvent { get; set; }
    }

    /// <summary>A change of a data type the client registered for: its name, the callback and the <c>EventType</c>.</summary>
    [ProtoContract]
    public class CollectionEventResponse
    {
        [ProtoMember(1)] public string name { get; set; }
        [ProtoMember(2)] public int callbackId { get; set; }
        [ProtoMember(3)] public int eventType { get; set; }
    }
}
