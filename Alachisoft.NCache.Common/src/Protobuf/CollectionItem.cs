/*
 * Protobuf message classes for collection data: CollectionItem holds one element as byte chunks
 * with an optional key and flag, LockInfo holds the lock id and timeout a collection command works
 * under, and CacheItemType.ItemType numbers the item kinds a chunk reply reports.
 */
namespace Alachisoft.NCache.Common.Protobuf
{
  /// <summary>
  /// One collection element: its value as byte chunks and, for keyed collections, its key.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class CollectionItem : global::ProtoBuf.Extended.IExtensible
  {
    /// <summary>
    /// Backing store handed to Extensible.GetExtensionObject by the interface method below; it is
    /// created only when that method is asked with createIfMissing.
    /// </summary>
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    public global::System.Collections.Generic.List<byte[]> data { get; } = new global::System.Collections.Generic.List<byte[]>();

    [global::ProtoBuf.Extended.ProtoMember(2)]
    [global::System.ComponentModel.DefaultValue("")]
    public string key
    {
      // An unset key reads as "", so the property cannot tell unset from empty; ShouldSerializekey
      // tests the backing field for null instead, and Resetkey makes it unset again.
      get { return __pbn__key ?? ""; }
      set { __pbn__key = value; }
    }
    public bool ShouldSerializekey() => __pbn__key != null;
    public void Resetkey() => __pbn__key = null;

    private string __pbn__key;

    /// <summary>The flag the client serialized the value with; none for values written over RESP.</summary>
    [global::ProtoBuf.Extended.ProtoMember(3)]
    public int? flag { get; set; }

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Lock handle of a collection command; lockTimeout is in ticks.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class LockInfo : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue("")]
    public string lockId
    {
      get { return __pbn__lockId ?? ""; }
      set { __pbn__lockId = value; }
    }
    public bool ShouldSerializelockId() => __pbn__lockId != null;
    public void ResetlockId() => __pbn__lockId = null;

    private string __pbn__lockId;

    [global::ProtoBuf.Extended.ProtoMember(2)]
    public long lockTimeout
    {
      // Unset reads as 0, but a set 0 is kept: new LockInfo { lockTimeout = 0 } makes
      // ShouldSerializelockTimeout true, while a fresh LockInfo reports false, though both read 0.
      get { return __pbn__lockTimeout ?? default; }
      set { __pbn__lockTimeout = value; }
    }
    public bool ShouldSerializelockTimeout() => __pbn__lockTimeout != null;
    public void ResetlockTimeout() => __pbn__lockTimeout = null;

    private long? __pbn__lockTimeout;

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  public class CacheItemType
  {
    /// <summary>
    /// These values are not those of DataTypeManagementCommand.Type: List is 1 there and 2 here,
    /// and Dictionary is 3 there and 5 here, so convert between the two by name, not by number.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoContract()]
    public enum ItemType
    {
      CACHEITEM = 1,
      LIST = 2,
      QUEUE = 3,
      SET = 4,
      DICTIONARY = 5,
      COUNTER = 6,
    }
  }
}
