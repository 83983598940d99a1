/*
 * Defines protocol-buffer message classes that carry list, dictionary, hash-set and
 * collection-notification requests. ProtoBuf.Extended contract and member attributes map each
 * property to a numbered wire field. DictionaryCommand, HashSetCommand and
 * CollectionNotificationCommand are envelopes: each pairs a type enum with one sub-message
 * property per operation plus shared request fields, so a sender sets the enum and fills the
 * matching sub-message. Optional scalars keep a nullable backing field, whose getter substitutes a
 * default when null and whose ShouldSerialize method reports whether a value was ever assigned.
 */
namespace Alachisoft.NCache.Common.Protobuf
{

  /// <summary>
  /// Describes an insert of value next to an existing pivot item; method picks the side and reads
  /// as INSERTAFTER until something is assigned.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class ListAddWithPivot : global::ProtoBuf.Extended.IExtensible
  {
    /// <summary>
    /// Starts null and is reached only through GetExtensionObject; it holds data for wire fields
    /// this class does not declare.
    /// </summary>
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    /// <summary>
    /// A plain nested-message property at tag 1 with no presence helper; nothing in this class
    /// checks that pivot or value is set before sending.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(1)]
    public CollectionItem pivot { get; set; }

    [global::ProtoBuf.Extended.ProtoMember(2)]
    public CollectionItem value { get; set; }

    /// <summary>
    /// Reading method never yields null: an unset backing field gives INSERTAFTER (1), the same
    /// value the DefaultValue attribute names.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue(Method.INSERTAFTER)]
    public Method method
    {
      get { return __pbn__method ?? Method.INSERTAFTER; }
      set { __pbn__method = value; }
    }
    /// <summary>
    /// On a fresh instance this returns false, so field 3 is left off and a reader sees
    /// INSERTAFTER; after method = INSERTAFTER it returns true and the value 1 is written even
    /// though it equals the default.
    /// </summary>
    public bool ShouldSerializemethod() => __pbn__method != null;
    /// <summary>
    /// Clearing the backing field is the only way back to the unset state, because the setter takes
    /// a non-nullable Method and cannot store null.
    /// </summary>
    public void Resetmethod() => __pbn__method = null;

    private Method? __pbn__method;

    /// <summary>
    /// Only the numbers travel on the wire, so renaming a member keeps the encoding, while
    /// renumbering breaks any peer still using the old numbers.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoContract()]
    public enum Method
    {
      INSERTAFTER = 1,
      INSERBEFORE = 2,
    }

    /// <summary>
    /// Passes the backing field by ref, so when createIfMissing is true the helper can create the
    /// extension object and store it on this instance; every class below repeats this pattern.
    /// </summary>
    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Carries items added without a position; method chooses between ADDRANGE, INSERTATHEAD and
  /// INSERTATTAIL.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class ListAddWithoutIndex : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    /// <summary>
    /// Get-only and created with the instance, so data is never null and callers add to it rather
    /// than assign a new list; an empty list puts no field 1 entries on the wire.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(1)]
    public global::System.Collections.Generic.List<CollectionItem> data { get; } = new global::System.Collections.Generic.List<CollectionItem>();

    /// <summary>
    /// Unset reads as ADDRANGE (1); the ShouldSerialize and Reset pair below behaves like the one
    /// on ListAddWithPivot.method.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(2)]
    [global::System.ComponentModel.DefaultValue(Method.ADDRANGE)]
    public Method method
    {
      get { return __pbn__method ?? Method.ADDRANGE; }
      set { __pbn__method = value; }
    }
    public bool ShouldSerializemethod() => __pbn__method != null;
    public void Resetmethod() => __pbn__method = null;

    private Method? __pbn__method;

    [global::ProtoBuf.Extended.ProtoContract()]
    public enum Method
    {
      ADDRANGE = 1,
      INSERTATHEAD = 2,
      INSERTATTAIL = 3,
    }

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Adds dictionary entries; keys and values travel as two separate repeated fields, and nothing
  /// here checks that their counts match.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class DictionaryAdd : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    /// <summary>
    /// Unset reads as Insert (1), while Add is 2; an explicitly assigned Insert is still written
    /// because presence rests on the nullable field.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue(OperationType.Insert)]
    public OperationType operationType
    {
      get { return __pbn__operationType ?? OperationType.Insert; }
      set { __pbn__operationType = value; }
    }
    public bool ShouldSerializeoperationType() => __pbn__operationType != null;
    public void ResetoperationType() => __pbn__operationType = null;

    private OperationType? __pbn__operationType;

    [global::ProtoBuf.Extended.ProtoContract()]
    public enum OperationType
    {
      Insert = 1,
      Add = 2,
    }

    /// <summary>
    /// Both lists are created with the instance and never null; repeated elements are read back in
    /// the order they were written, which keeps the relative order of keys and of values as sent.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(2)]
    public global::System.Collections.Generic.List<string> keys { get; } = new global::System.Collections.Generic.List<string>();

    [global::ProtoBuf.Extended.ProtoMember(3)]
    public global::System.Collections.Generic.List<CollectionItem> values { get; } = new global::System.Collections.Generic.List<CollectionItem>();

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Holds only a list of strings at tag 1; with the list empty and no extension data, the message
  /// body is empty.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class DictionaryGet : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    public global::System.Collections.Generic.List<string> collection { get; } = new global::System.Collections.Generic.List<string>();

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Removal request that carries a list of strings and a single key and value alongside
  /// operationType, all of them optional.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class DictionaryRemove : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    /// <summary>
    /// Unset reads as Remove (1); KeyValueRemove (2) is written only when assigned.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue(OperationType.Remove)]
    public OperationType operationType
    {
      get { return __pbn__operationType ?? OperationType.Remove; }
      set { __pbn__operationType = value; }
    }
    public bool ShouldSerializeoperationType() => __pbn__operationType != null;
    public void ResetoperationType() => __pbn__operationType = null;

    private OperationType? __pbn__operationType;

    [global::ProtoBuf.Extended.ProtoContract()]
    public enum OperationType
    {
      Remove = 1,
      KeyValueRemove = 2,
    }

    [global::ProtoBuf.Extended.ProtoMember(2)]
    public global::System.Collections.Generic.List<string> collection { get; } = new global::System.Collections.Generic.List<string>();

    /// <summary>
    /// key never reads as null: unset or assigned null gives the empty string, yet
    /// ShouldSerializekey still tells these apart from an explicit empty string, which is written.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue("")]
    public string key
    {
      get { return __pbn__key ?? ""; }
      set { __pbn__key = value; }
    }
    public bool ShouldSerializekey() => __pbn__key != null;
    public void Resetkey() => __pbn__key = null;

    private string __pbn__key;

    /// <summary>
    /// A null value leaves field 4 off the wire, since a nested message has no presence flag other
    /// than being set.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(4)]
    public CollectionItem value { get; set; }

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Membership test whose operationType defaults to ContainsKey (1); key and value are both
  /// carried and neither is required by this class.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class DictionaryContains : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue(OperationType.ContainsKey)]
    public OperationType operationType
    {
      get { return __pbn__operationType ?? OperationType.ContainsKey; }
      set { __pbn__operationType = value; }
    }
    public bool ShouldSerializeoperationType() => __pbn__operationType != null;
    public void ResetoperationType() => __pbn__operationType = null;

    private OperationType? __pbn__operationType;

    [global::ProtoBuf.Extended.ProtoContract()]
    public enum OperationType
    {
      ContainsKey = 1,
      Contains = 2,
    }

    /// <summary>
    /// Same null-to-empty-string rule as DictionaryRemove.key, here at tag 2.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(2)]
    [global::System.ComponentModel.DefaultValue("")]
    public string key
    {
      get { return __pbn__key ?? ""; }
      set { __pbn__key = value; }
    }
    public bool ShouldSerializekey() => __pbn__key != null;
    public void Resetkey() => __pbn__key = null;

    private string __pbn__key;

    [global::ProtoBuf.Extended.ProtoMember(3)]
    public CollectionItem value { get; set; }

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Envelope for dictionary operations: type says which of dictionaryAdd, dictionaryGet,
  /// dictionaryRemove or dictionaryContains to read; the class does not stop several being set, and
  /// an unset type reads as DICTIONARY_ADD.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class DictionaryCommand : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue(Type.DICTIONARY_ADD)]
    public Type type
    {
      get { return __pbn__type ?? Type.DICTIONARY_ADD; }
      set { __pbn__type = value; }
    }
    public bool ShouldSerializetype() => __pbn__type != null;
    public void Resettype() => __pbn__type = null;

    private Type? __pbn__type;

    /// <summary>
    /// Members 1 to 4 line up in order with the sub-message properties at tags 2 to 5.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoContract()]
    public enum Type
    {
      DICTIONARY_ADD = 1,
      DICTIONARY_GET = 2,
      DICTIONARY_REMOVE = 3,
      DICTIONARY_CONTAINS = 4,
    }

    [global::ProtoBuf.Extended.ProtoMember(2)]
    public DictionaryAdd dictionaryAdd { get; set; }

    [global::ProtoBuf.Extended.ProtoMember(3)]
    public DictionaryGet dictionaryGet { get; set; }

    [global::ProtoBuf.Extended.ProtoMember(4)]
    public DictionaryRemove dictionaryRemove { get; set; }

    [global::ProtoBuf.Extended.ProtoMember(5)]
    public DictionaryContains dictionaryContains { get; set; }

    /// <summary>
    /// Reads as 0 until assigned; ShouldSerializerequestId separates an explicit 0, which is
    /// written, from no value at all.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(6)]
    public long requestId
    {
      get { return __pbn__requestId ?? default; }
      set { __pbn__requestId = value; }
    }
    public bool ShouldSerializerequestId() => __pbn__requestId != null;
    public void ResetrequestId() => __pbn__requestId = null;

    private long? __pbn__requestId;

    /// <summary>
    /// Unset or null reads as the empty string; only an assigned non-null string, even an empty
    /// one, is written at tag 7.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(7)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get { return __pbn__name ?? ""; }
      set { __pbn__name = value; }
    }
    public bool ShouldSerializename() => __pbn__name != null;
    public void Resetname() => __pbn__name = null;

    private string __pbn__name;

    /// <summary>
    /// Optional nested message at tag 8; leaving it null keeps it off the wire.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(8)]
    public LockInfo lockInfo { get; set; }

    /// <summary>
    /// A plain int with no named values in this class; unset reads as 0 and is written only once
    /// assigned.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(9)]
    public int dsWriteOption
    {
      get { return __pbn__dsWriteOption ?? default; }
      set { __pbn__dsWriteOption = value; }
    }
    public bool ShouldSerializedsWriteOption() => __pbn__dsWriteOption != null;
    public void ResetdsWriteOption() => __pbn__dsWriteOption = null;

    private int? __pbn__dsWriteOption;

    /// <summary>
    /// Follows the same null-to-empty-string and presence rules as name, at tag 10.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(10)]
    [global::System.ComponentModel.DefaultValue("")]
    public string providerName
    {
      get { return __pbn__providerName ?? ""; }
      set { __pbn__providerName = value; }
    }
    public bool ShouldSerializeproviderName() => __pbn__providerName != null;
    public void ResetproviderName() => __pbn__providerName = null;

    private string __pbn__providerName;

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Values to add to a set; the list is never null, and duplicates inside it are not filtered
  /// here.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class HashSetAdd : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    public global::System.Collections.Generic.List<CollectionItem> values { get; } = new global::System.Collections.Generic.List<CollectionItem>();

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// count reads as 0 when not sent and has no range check here; as a plain varint rather than
  /// ZigZag, a negative count would take ten bytes on the wire.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class HashSetGetRandom : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    public int count
    {
      get { return __pbn__count ?? default; }
      set { __pbn__count = value; }
    }
    public bool ShouldSerializecount() => __pbn__count != null;
    public void Resetcount() => __pbn__count = null;

    private int? __pbn__count;
    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// value is a repeated field despite its singular name, so one message can carry any number of
  /// items to remove.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class HashSetRemove : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    public global::System.Collections.Generic.List<CollectionItem> value { get; } = new global::System.Collections.Generic.List<CollectionItem>();

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Carries one item at tag 1; a null value leaves the message with no declared fields.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class HashSetContains : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    public CollectionItem value { get; set; }

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Declares no fields, so an instance carries only extension data; setting it in HashSetCommand
  /// is what conveys the request.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class HashSetRemoveRandom : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Same envelope shape as DictionaryCommand but with five operations, and the shared request
  /// fields move to tags 7 to 11; an unset type reads as HASHSET_ADD.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class HashSetCommand : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue(Type.HASHSET_ADD)]
    public Type type
    {
      get { return __pbn__type ?? Type.HASHSET_ADD; }
      set { __pbn__type = value; }
    }
    public bool ShouldSerializetype() => __pbn__type != null;
    public void Resettype() => __pbn__type = null;

    private Type? __pbn__type;

    [global::ProtoBuf.Extended.ProtoContract()]
    public enum Type
    {
      /// <summary>
      /// Members 1 to 5 match the sub-message tags 2 to 6 in order.
      /// </summary>
      HASHSET_ADD = 1,
      HASHSET_GET_RANDOM = 2,
      HASHSET_REMOVE = 3,
      HASHSET_CONTAINS = 4,
      HASHSET_REMOVE_RANDOM = 5,
    }

    [global::ProtoBuf.Extended.ProtoMember(2)]
    public HashSetAdd hashSetAdd { get; set; }

    [global::ProtoBuf.Extended.ProtoMember(3)]
    public HashSetGetRandom hashSetGetRandom { get; set; }

    [global::ProtoBuf.Extended.ProtoMember(4)]
    public HashSetRemove hashSetRemove { get; set; }

    [global::ProtoBuf.Extended.ProtoMember(5)]
    public HashSetContains hashSetContains { get; set; }

    [global::ProtoBuf.Extended.ProtoMember(6)]
    public HashSetRemoveRandom hashSetRemoveRandom { get; set; }

    /// <summary>
    /// Same presence rules as DictionaryCommand.requestId, but at tag 7, so the two envelopes
    /// cannot share a field layout.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(7)]
    public long requestId
    {
      get { return __pbn__requestId ?? default; }
      set { __pbn__requestId = value; }
    }
    public bool ShouldSerializerequestId() => __pbn__requestId != null;
    public void ResetrequestId() => __pbn__requestId = null;

    private long? __pbn__requestId;

    [global::ProtoBuf.Extended.ProtoMember(8)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get { return __pbn__name ?? ""; }
      set { __pbn__name = value; }
    }
    public bool ShouldSerializename() => __pbn__name != null;
    public void Resetname() => __pbn__name = null;

    private string __pbn__name;

    [global::ProtoBuf.Extended.ProtoMember(9)]
    public LockInfo lockInfo { get; set; }

    [global::ProtoBuf.Extended.ProtoMember(10)]
    public int dsWriteOption
    {
      get { return __pbn__dsWriteOption ?? default; }
      set { __pbn__dsWriteOption = value; }
    }
    public bool ShouldSerializedsWriteOption() => __pbn__dsWriteOption != null;
    public void ResetdsWriteOption() => __pbn__dsWriteOption = null;

    private int? __pbn__dsWriteOption;

    [global::ProtoBuf.Extended.ProtoMember(11)]
    [global::System.ComponentModel.DefaultValue("")]
    public string providerName
    {
      get { return __pbn__providerName ?? ""; }
      set { __pbn__providerName = value; }
    }
    public bool ShouldSerializeproviderName() => __pbn__providerName != null;
    public void ResetproviderName() => __pbn__providerName = null;

    private string __pbn__providerName;

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Registers or unregisters collection notifications: regType picks the direction, datafilter,
  /// notifyOnExpiration and itemType qualify it, and three ZigZag-encoded ids name the add, update
  /// and remove callbacks.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class CollectionNotifRegCommand : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    public long requestId
    {
      get { return __pbn__requestId ?? default; }
      set { __pbn__requestId = value; }
    }
    public bool ShouldSerializerequestId() => __pbn__requestId != null;
    public void ResetrequestId() => __pbn__requestId = null;

    private long? __pbn__requestId;

    [global::ProtoBuf.Extended.ProtoMember(2)]
    [global::System.ComponentModel.DefaultValue(RegistrationType.REGISTER)]
    public RegistrationType regType
    {
      get { return __pbn__regType ?? RegistrationType.REGISTER; }
      set { __pbn__regType = value; }
    }
    public bool ShouldSerializeregType() => __pbn__regType != null;
    public void ResetregType() => __pbn__regType = null;

    private RegistrationType? __pbn__regType;

    [global::ProtoBuf.Extended.ProtoContract()]
    public enum RegistrationType
    {
      REGISTER = 1,
      UNREGISTER = 2,
      /// <summary>
      /// RegisterKey and UnregisterKey share the numbers 1 and 2 with REGISTER and UNREGISTER, so
      /// each pair compares equal and either name matches a value read from the wire.
      /// </summary>
      RegisterKey = REGISTER,
      UnregisterKey = UNREGISTER,
    }

    /// <summary>
    /// Unset reads as 0, the DefaultValue shown; an explicit 0 is still written, because presence
    /// comes from the nullable field and not from comparing against the default.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue(default(int))]
    public int datafilter
    {
      get { return __pbn__datafilter ?? default; }
      set { __pbn__datafilter = value; }
    }
    public bool ShouldSerializedatafilter() => __pbn__datafilter != null;
    public void Resetdatafilter() => __pbn__datafilter = null;

    private int? __pbn__datafilter;

    /// <summary>
    /// Unlike the other optional scalars here, an unset value reads as true, so a message without
    /// field 4 asks for expiration notifications; assign false explicitly to turn them off.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(4)]
    [global::System.ComponentModel.DefaultValue(true)]
    public bool notifyOnExpiration
    {
      get { return __pbn__notifyOnExpiration ?? true; }
      set { __pbn__notifyOnExpiration = value; }
    }
    public bool ShouldSerializenotifyOnExpiration() => __pbn__notifyOnExpiration != null;
    public void ResetnotifyOnExpiration() => __pbn__notifyOnExpiration = null;

    private bool? __pbn__notifyOnExpiration;

    /// <summary>
    /// Uses the ItemType enum nested in CacheItemType; unset reads as CACHEITEM.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(5)]
    [global::System.ComponentModel.DefaultValue(Alachisoft.NCache.Common.Protobuf.CacheItemType.ItemType.CACHEITEM)]
    public Alachisoft.NCache.Common.Protobuf.CacheItemType.ItemType itemType
    {
      get { return __pbn__itemType ?? Alachisoft.NCache.Common.Protobuf.CacheItemType.ItemType.CACHEITEM; }
      set { __pbn__itemType = value; }
    }
    public bool ShouldSerializeitemType() => __pbn__itemType != null;
    public void ResetitemType() => __pbn__itemType = null;

    private Alachisoft.NCache.Common.Protobuf.CacheItemType.ItemType? __pbn__itemType;

    /// <summary>
    /// ZigZag maps 0, -1, 1, -2 to 0, 1, 2, 3, so an id of -1 takes one byte instead of the ten a
    /// plain varint needs; both ends must use this format, and changing it breaks compatibility.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(6, DataFormat = global::ProtoBuf.Extended.DataFormat.ZigZag)]
    public int addCallbackId
    {
      get { return __pbn__addCallbackId ?? default; }
      set { __pbn__addCallbackId = value; }
    }
    public bool ShouldSerializeaddCallbackId() => __pbn__addCallbackId != null;
    public void ResetaddCallbackId() => __pbn__addCallbackId = null;

    private int? __pbn__addCallbackId;

    /// <summary>
    /// Same ZigZag encoding and presence rules as addCallbackId, at tag 7.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(7, DataFormat = global::ProtoBuf.Extended.DataFormat.ZigZag)]
    public int updateCallbackId
    {
      get { return __pbn__updateCallbackId ?? default; }
      set { __pbn__updateCallbackId = value; }
    }
    public bool ShouldSerializeupdateCallbackId() => __pbn__updateCallbackId != null;
    public void ResetupdateCallbackId() => __pbn__updateCallbackId = null;

    private int? __pbn__updateCallbackId;

    /// <summary>
    /// Same ZigZag encoding and presence rules as addCallbackId, at tag 8.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(8, DataFormat = global::ProtoBuf.Extended.DataFormat.ZigZag)]
    public int removeCallbackId
    {
      get { return __pbn__removeCallbackId ?? default; }
      set { __pbn__removeCallbackId = value; }
    }
    public bool ShouldSerializeremoveCallbackId() => __pbn__removeCallbackId != null;
    public void ResetremoveCallbackId() => __pbn__removeCallbackId = null;

    private int? __pbn__removeCallbackId;

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Envelope with a single operation, REGISTRATION, whose details travel in
  /// collectionNotifRegCommand; it carries its own requestId and name besides the requestId inside
  /// the nested message.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContract()]
  public class CollectionNotificationCommand : global::ProtoBuf.Extended.IExtensible
  {
    private global::ProtoBuf.Extended.IExtension __pbn__extensionData;

    [global::ProtoBuf.Extended.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue(Type.REGISTRATION)]
    public Type type
    {
      get { return __pbn__type ?? Type.REGISTRATION; }
      set { __pbn__type = value; }
    }
    public bool ShouldSerializetype() => __pbn__type != null;
    public void Resettype() => __pbn__type = null;

    private Type? __pbn__type;

    [global::ProtoBuf.Extended.ProtoContract()]
    public enum Type
    {
      REGISTRATION = 1,
    }

    /// <summary>
    /// Left null unless set; the type enum has no member for any other sub-message, so this is the
    /// only payload property.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(2)]
    public CollectionNotifRegCommand collectionNotifRegCommand { get; set; }

    /// <summary>
    /// The backing fields for requestId and name are declared further down; their placement does
    /// not affect the wire layout, which comes only from the ProtoMember tags.
    /// </summary>
    [global::ProtoBuf.Extended.ProtoMember(3)]
    public long requestId
    {
      get { return __pbn__requestId ?? default; }
      set { __pbn__requestId = value; }
    }
    public bool ShouldSerializerequestId() => __pbn__requestId != null;
    public void ResetrequestId() => __pbn__requestId = null;

    [global::ProtoBuf.Extended.ProtoMember(4)]
    [global::System.ComponentModel.DefaultValue("")]
    public string name
    {
      get { return __pbn__name ?? ""; }
      set { __pbn__name = value; }
    }
    public bool ShouldSerializename() => __pbn__name != null;
    public void Resetname() => __pbn__name = null;

    private long? __pbn__requestId;
    private string __pbn__name;

    global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

}
