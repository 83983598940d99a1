/*
 * Defines the serializable request messages for list, queue and counter operations. ListCommand,
 * QueueCommand and CounterCommand each carry a type selector, the routing fields requestId, name,
 * lockInfo, dsWriteOption and providerName, and one optional sub-message per operation kind.
 * Scalar members keep their value in a nullable backing field, so "never assigned" stays distinct
 * from "assigned the default": the getter substitutes the default, ShouldSerializeX reports
 * whether a value was assigned, and ResetX clears it. Every class keeps an extension object so
 * fields not declared here can be held. No class checks that the sub-message matching the type
 * selector is the one filled in.
 */
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Protobuf
{

                                  /// <summary>
                                  /// Top-level list request. The type member selects the operation,
                                  /// and the sub-message property with the same name is expected to
                                  /// carry its arguments. Sub-message properties have no default:
                                  /// unset ones read as null, so readers must null-check the one
                                  /// the type points to.
                                  /// </summary>
                                  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class ListCommand : global::ProtoBuf.Extended.IExtensible
        {
                /// <summary>
                /// The numbers after each name are the values written to the wire, not ordinals.
                /// Renumbering an entry would make peers built against the old numbers decode a
                /// different operation.
                /// </summary>
                [global::ProtoBuf.Extended.ProtoContractAttribute()]
                public enum Type
                {
                                                                                                      LIST_ADD_WITHOUT_INDEX = 1,
                                                                                                      LIST_ADD_WITH_PIVOT = 2,
                                                                                                      LIST_GET_BULK_ITEMS = 3,
                                                                                                      LIST_REMOVE_WITHOUT_INDEX = 4,
                                                                                                      LIST_REMOVE_WITH_INDEX = 5,
                                                                                                      LIST_INSERT_WITH_INDEX = 6,
                                                                                                      LIST_SEARCH = 7,
                                                                                                      LIST_GET_ITEM = 8,
                                                }


                                                    /// <summary>
                                                    /// Tag 1 is the field number on the wire. Tags in
                                                    /// this class run 1 to 14, and changing one breaks
                                                    /// compatibility with peers that still use the old
                                                    /// number.
                                                    /// </summary>
                                                    [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                    [global::System.ComponentModel.DefaultValue(ListCommand.Type.LIST_ADD_WITHOUT_INDEX)]
                public ListCommand.Type type
                {
                    // An unset type reads as LIST_ADD_WITHOUT_INDEX. For example, a new
                    // ListCommand reports that operation while ShouldSerializetype() is still
                    // false.
                    get => __pbn__type ?? ListCommand.Type.LIST_ADD_WITHOUT_INDEX;
                    set => __pbn__type = value;
                }
                                /// <summary>
                                /// Follows the ShouldSerialize naming convention, so the field is
                                /// written only when it was assigned. Assigning
                                /// LIST_ADD_WITHOUT_INDEX explicitly makes this true and puts the
                                /// field on the wire, even though it equals the default.
                                /// </summary>
                                public bool ShouldSerializetype() => __pbn__type != null;
                /// <summary>
                /// Returns type to the unset state. The getter falls back to the default again, and
                /// the field is left out of the output.
                /// </summary>
                public void Resettype() => __pbn__type = null;
                /// <summary>
                /// The null here is what separates "not sent" from "sent with the default value".
                /// The public getter hides that difference, so use ShouldSerializetype to tell the
                /// two apart.
                /// </summary>
                private ListCommand.Type? __pbn__type;
                  /// <summary>
                  /// Tags 2 to 9 hold one sub-message per Type value, in the same order as the
                  /// enum. Nothing here stops more than one of them from being set at once.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                public ListAddWithoutIndex listAddWithoutIndex { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(3)]
                public ListAddWithPivot listAddWithPivot { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(4)]
                public ListGetBulkItems listGetBulkItems { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(5)]
                public ListRemoveWithoutIndex listRemoveWithoutIndex { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(6)]
                public ListRemoveWithIndex listRemoveWithIndex { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(7)]
                public ListInsertWithIndex listInsertWithIndex { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(8)]
                public ListSearch listSearch { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(9)]
                public ListGetItem listGetItem { get; set; }
  /// <summary>
  /// The request identifier reads as 0 when it was never assigned. Use ShouldSerializerequestId to
  /// tell "not sent" from an explicit 0.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoMemberAttribute(10)]
                public long requestId
                {
                    get => __pbn__requestId ?? default;
                    set => __pbn__requestId = value;
                }
                                public bool ShouldSerializerequestId() => __pbn__requestId != null;
                public void ResetrequestId() => __pbn__requestId = null;
                private long? __pbn__requestId;
                  /// <summary>
                  /// Any unset string member here is backed by null but reads as an empty string. A
                  /// null written through the setter also reads back as an empty string and is not
                  /// serialized.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(11)]
                    [global::System.ComponentModel.DefaultValue("")]
                public string name
                {
                    // The null-coalescing fallback means callers never get null from name, so they
                    // cannot tell an absent name from an empty one without ShouldSerializename.
                    get => __pbn__name ?? "";
                    set => __pbn__name = value;
                }
                                public bool ShouldSerializename() => __pbn__name != null;
                public void Resetname() => __pbn__name = null;
                private string __pbn__name;
                  /// <summary>
                  /// Reference-typed member with no presence helpers. Whether it is written depends
                  /// only on whether it is null.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(12)]
                public LockInfo lockInfo { get; set; }
  /// <summary>
  /// Plain int carried as is. Its meaning is not interpreted here, and it reads as 0 when unset.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoMemberAttribute(13)]
                public int dsWriteOption
                {
                    get => __pbn__dsWriteOption ?? default;
                    set => __pbn__dsWriteOption = value;
                }
                                public bool ShouldSerializedsWriteOption() => __pbn__dsWriteOption != null;
                public void ResetdsWriteOption() => __pbn__dsWriteOption = null;
                private int? __pbn__dsWriteOption;
                  /// <summary>
                  /// Same nullable-string pattern as name. An unset value reads as an empty string
                  /// and is left out of the output.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(14)]
                    [global::System.ComponentModel.DefaultValue("")]
                public string providerName
                {
                    get => __pbn__providerName ?? "";
                    set => __pbn__providerName = value;
                }
                                public bool ShouldSerializeproviderName() => __pbn__providerName != null;
                public void ResetproviderName() => __pbn__providerName = null;
                private string __pbn__providerName;
                /// <summary>
                /// Storage for fields found on the wire that this class does not declare. It stays
                /// null until the extension helper creates it.
                /// </summary>
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            /// <summary>
            /// Explicit interface implementation, so the hook is visible only through IExtensible.
            /// The field is passed by ref so the shared helper can create and store the extension
            /// object in place when createIfMissing is true.
            /// </summary>
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
                  /// <summary>
                  /// Arguments for a bulk read from a list, made of a start index and a count.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class ListGetBulkItems : global::ProtoBuf.Extended.IExtensible
        {
                  /// <summary>
                  /// Reads as 0 when unset. A request that omits index therefore looks the same as
                  /// one starting at 0, unless ShouldSerializeindex is checked.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                public int index
                {
                    get => __pbn__index ?? default;
                    set => __pbn__index = value;
                }
                                public bool ShouldSerializeindex() => __pbn__index != null;
                public void Resetindex() => __pbn__index = null;
                private int? __pbn__index;
                  /// <summary>
                  /// Reads as 0 when unset. No range check is made here, so negative or oversized
                  /// counts pass through to whatever handles the request.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                public int count
                {
                    get => __pbn__count ?? default;
                    set => __pbn__count = value;
                }
                                public bool ShouldSerializecount() => __pbn__count != null;
                public void Resetcount() => __pbn__count = null;
                private int? __pbn__count;
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
                  /// <summary>
                  /// Arguments for reading a single list element. The method selects how the
                  /// element is chosen, and index is carried alongside it.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class ListGetItem : global::ProtoBuf.Extended.IExtensible
        {
                /// <summary>
                /// Wire values 1 to 3. An unset method reads as FIRST.
                /// </summary>
                [global::ProtoBuf.Extended.ProtoContractAttribute()]
                public enum Method
                {
                                                                                                      FIRST = 1,
                                                                                                      LAST = 2,
                                                                                                      LIST_GETTER = 3,
                                                }


                                                    /// <summary>
                                                    /// index is sent separately from method and is not
                                                    /// cleared or checked when method is FIRST or LAST.
                                                    /// Both fields can carry values at the same time.
                                                    /// </summary>
                                                    [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                public int index
                {
                    get => __pbn__index ?? default;
                    set => __pbn__index = value;
                }
                                public bool ShouldSerializeindex() => __pbn__index != null;
                public void Resetindex() => __pbn__index = null;
                private int? __pbn__index;
                  /// <summary>
                  /// Defaults to FIRST, so a message carrying only an index still reads as FIRST
                  /// unless method was assigned.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                    [global::System.ComponentModel.DefaultValue(ListGetItem.Method.FIRST)]
                public ListGetItem.Method method
                {
                    get => __pbn__method ?? ListGetItem.Method.FIRST;
                    set => __pbn__method = value;
                }
                                public bool ShouldSerializemethod() => __pbn__method != null;
                public void Resetmethod() => __pbn__method = null;
                private ListGetItem.Method? __pbn__method;
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
                  /// <summary>
                  /// Arguments for writing a value at a position in a list. Here method picks
                  /// between an insert and a setter-style write.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class ListInsertWithIndex : global::ProtoBuf.Extended.IExtensible
        {
                /// <summary>
                /// INSERT is 1 and is the default, so a message that leaves method out reads as
                /// INSERT.
                /// </summary>
                [global::ProtoBuf.Extended.ProtoContractAttribute()]
                public enum Method
                {
                                                                                                      INSERT = 1,
                                                                                                      LIST_SETTER = 2,
                                                }


                                                    /// <summary>
                                                    /// Reads as 0 when unset. For example, a request with
                                                    /// only value set reads as index 0 with method
                                                    /// INSERT.
                                                    /// </summary>
                                                    [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                public int index
                {
                    get => __pbn__index ?? default;
                    set => __pbn__index = value;
                }
                                public bool ShouldSerializeindex() => __pbn__index != null;
                public void Resetindex() => __pbn__index = null;
                private int? __pbn__index;
                  /// <summary>
                  /// The element to write. It is a nested message with no presence helpers and is
                  /// null when not supplied.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                public CollectionItem value { get; set; }
  /// <summary>
  /// Tag 3 follows value at tag 2. The default attribute matches the getter fallback, INSERT.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoMemberAttribute(3)]
                    [global::System.ComponentModel.DefaultValue(ListInsertWithIndex.Method.INSERT)]
                public ListInsertWithIndex.Method method
                {
                    get => __pbn__method ?? ListInsertWithIndex.Method.INSERT;
                    set => __pbn__method = value;
                }
                                public bool ShouldSerializemethod() => __pbn__method != null;
                public void Resetmethod() => __pbn__method = null;
                private ListInsertWithIndex.Method? __pbn__method;
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
                                  /// <summary>
                                  /// Arguments for removing list elements by position. Which of
                                  /// start and end apply depends on method, and that choice is not
                                  /// enforced here.
                                  /// </summary>
                                  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class ListRemoveWithIndex : global::ProtoBuf.Extended.IExtensible
        {
                /// <summary>
                /// TRIM is 1 and is the default. REMOVERANGE and REMOVEAT share the same start and
                /// end fields.
                /// </summary>
                [global::ProtoBuf.Extended.ProtoContractAttribute()]
                public enum Method
                {
                                                                                                      TRIM = 1,
                                                                                                      REMOVERANGE = 2,
                                                                                                      REMOVEAT = 3,
                                                }


                                                    /// <summary>
                                                    /// Reads as 0 when unset. No ordering between start
                                                    /// and end is checked here.
                                                    /// </summary>
                                                    [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                public int start
                {
                    get => __pbn__start ?? default;
                    set => __pbn__start = value;
                }
                                public bool ShouldSerializestart() => __pbn__start != null;
                public void Resetstart() => __pbn__start = null;
                private int? __pbn__start;
                  /// <summary>
                  /// Reads as 0 when unset. For example, a message with only start = 5 reads as
                  /// start 5, end 0, method TRIM.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                public int end
                {
                    get => __pbn__end ?? default;
                    set => __pbn__end = value;
                }
                                public bool ShouldSerializeend() => __pbn__end != null;
                public void Resetend() => __pbn__end = null;
                private int? __pbn__end;
                  /// <summary>
                  /// An unset method reads as TRIM, so omitting it changes which removal is read
                  /// rather than causing an error.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(3)]
                    [global::System.ComponentModel.DefaultValue(ListRemoveWithIndex.Method.TRIM)]
                public ListRemoveWithIndex.Method method
                {
                    get => __pbn__method ?? ListRemoveWithIndex.Method.TRIM;
                    set => __pbn__method = value;
                }
                                public bool ShouldSerializemethod() => __pbn__method != null;
                public void Resetmethod() => __pbn__method = null;
                private ListRemoveWithIndex.Method? __pbn__method;
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
                  /// <summary>
                  /// Arguments for removing list elements by value, given as a repeated list of
                  /// items.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class ListRemoveWithoutIndex : global::ProtoBuf.Extended.IExtensible
        {
                    /// <summary>
                    /// The property is get-only and starts as an empty list, so callers add items
                    /// to it rather than assigning a new list. An empty list puts no elements on
                    /// the wire, and the property has no presence helpers.
                    /// </summary>
                    [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                public List<CollectionItem> data { get; }
                  = new List<CollectionItem>();

                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
  /// <summary>
  /// Arguments for searching a list for one item.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class ListSearch : global::ProtoBuf.Extended.IExtensible
        {
                  /// <summary>
                  /// The item to look for. It is null when not supplied, and no helper
                  /// distinguishes absent from set.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                public CollectionItem item { get; set; }
  private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
  /// <summary>
  /// Top-level queue request, with the same layout as ListCommand under different tag numbers. type
  /// picks the operation, and one of the four sub-messages carries its arguments.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class QueueCommand : global::ProtoBuf.Extended.IExtensible
        {
                /// <summary>
                /// The numbering skips 3, so values are not contiguous. Code that maps these values
                /// by position, or loops from 1 to 4, would hit an undefined value.
                /// </summary>
                [global::ProtoBuf.Extended.ProtoContractAttribute()]
                public enum Type
                {
                                                                                                      QUEUE_ENQUEUE = 1,
                                                                                                      QUEUE_DEQUEUE = 2,
                                                                    /// <summary>
                                                                    /// QUEUE_SEARCH is 4 on the wire, not 3. Keep this
                                                                    /// number fixed to stay compatible with existing
                                                                    /// peers.
                                                                    /// </summary>
                                                                    QUEUE_SEARCH = 4,
                                                                                                      QUEUE_PEEK = 5,
                                                }


                                                    /// <summary>
                                                    /// An unset type reads as QUEUE_ENQUEUE.
                                                    /// ShouldSerializetype tells whether it was actually
                                                    /// sent.
                                                    /// </summary>
                                                    [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                    [global::System.ComponentModel.DefaultValue(QueueCommand.Type.QUEUE_ENQUEUE)]
                public QueueCommand.Type type
                {
                    get => __pbn__type ?? QueueCommand.Type.QUEUE_ENQUEUE;
                    set => __pbn__type = value;
                }
                                public bool ShouldSerializetype() => __pbn__type != null;
                public void Resettype() => __pbn__type = null;
                private QueueCommand.Type? __pbn__type;
                  /// <summary>
                  /// Tags 2 to 5 are the sub-messages. Here the tag numbers follow field order, not
                  /// the enum values: queueSearch uses tag 4, while QUEUE_SEARCH is also 4.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                public QueueEnqueue queueEnqueue { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(3)]
                public QueueDequeue queueDequeue { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(4)]
                public QueueSearch queueSearch { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(5)]
                public QueuePeek queuePeek { get; set; }
  /// <summary>
  /// The routing fields start at tag 6 here, unlike ListCommand where requestId is tag 10. The two
  /// messages cannot share field numbers.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoMemberAttribute(6)]
                public long requestId
                {
                    get => __pbn__requestId ?? default;
                    set => __pbn__requestId = value;
                }
                                public bool ShouldSerializerequestId() => __pbn__requestId != null;
                public void ResetrequestId() => __pbn__requestId = null;
                private long? __pbn__requestId;
                  /// <summary>
                  /// Same pattern as ListCommand.name. It reads as an empty string when unset and
                  /// is written only when assigned.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(7)]
                    [global::System.ComponentModel.DefaultValue("")]
                public string name
                {
                    get => __pbn__name ?? "";
                    set => __pbn__name = value;
                }
                                public bool ShouldSerializename() => __pbn__name != null;
                public void Resetname() => __pbn__name = null;
                private string __pbn__name;
                  /// <summary>
                  /// lockInfo is at tag 8 in this message, compared with tag 12 in ListCommand.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(8)]
                public LockInfo lockInfo { get; set; }
  /// <summary>
  /// Plain int carried as is. It reads as 0 and is left out when unset.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoMemberAttribute(9)]
                public int dsWriteOption
                {
                    get => __pbn__dsWriteOption ?? default;
                    set => __pbn__dsWriteOption = value;
                }
                                public bool ShouldSerializedsWriteOption() => __pbn__dsWriteOption != null;
                public void ResetdsWriteOption() => __pbn__dsWriteOption = null;
                private int? __pbn__dsWriteOption;
                  /// <summary>
                  /// Unset reads as an empty string. ShouldSerializeproviderName separates a sent
                  /// empty string from an absent one.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(10)]
                    [global::System.ComponentModel.DefaultValue("")]
                public string providerName
                {
                    get => __pbn__providerName ?? "";
                    set => __pbn__providerName = value;
                }
                                public bool ShouldSerializeproviderName() => __pbn__providerName != null;
                public void ResetproviderName() => __pbn__providerName = null;
                private string __pbn__providerName;
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
  /// <summary>
  /// Dequeue arguments. operationType selects the variant, and millisecondsTimeout, timeout and
  /// maxItems can all be set regardless of which variant is chosen.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class QueueDequeue : global::ProtoBuf.Extended.IExtensible
        {
                /// <summary>
                /// Wire values 1 to 4, with Dequeue as the default. Each Try variant pairs with one
                /// of the two timeout fields by name, but the class does not enforce that pairing.
                /// </summary>
                [global::ProtoBuf.Extended.ProtoContractAttribute()]
                public enum OperationType
                {
                                                                                                      Dequeue = 1,
                                                                                                      TryDequeueMilliSeconds = 2,
                                                                                                      TryDequeueTimespan = 3,
                                                                    DequeueBulk = 4,
                                                }


                                                    /// <summary>
                                                    /// Unset reads as Dequeue. A message carrying only a
                                                    /// timeout still reads as plain Dequeue unless
                                                    /// operationType is assigned.
                                                    /// </summary>
                                                    [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                    [global::System.ComponentModel.DefaultValue(QueueDequeue.OperationType.Dequeue)]
                public QueueDequeue.OperationType operationType
                {
                    get => __pbn__operationType ?? QueueDequeue.OperationType.Dequeue;
                    set => __pbn__operationType = value;
                }
                                public bool ShouldSerializeoperationType() => __pbn__operationType != null;
                public void ResetoperationType() => __pbn__operationType = null;
                private QueueDequeue.OperationType? __pbn__operationType;
                    /// <summary>
                    /// Nested item. It is null when absent and has no presence helpers.
                    /// </summary>
                    [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                public CollectionItem item { get; set; }
  /// <summary>
  /// Timeout as an int. It is separate from timeout below, and both read as 0 when unset, so a 0
  /// here cannot be told from "not sent" without ShouldSerializemillisecondsTimeout.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoMemberAttribute(3)]
                public int millisecondsTimeout
                {
                    get => __pbn__millisecondsTimeout ?? default;
                    set => __pbn__millisecondsTimeout = value;
                }
                                public bool ShouldSerializemillisecondsTimeout() => __pbn__millisecondsTimeout != null;
                public void ResetmillisecondsTimeout() => __pbn__millisecondsTimeout = null;
                private int? __pbn__millisecondsTimeout;
                  /// <summary>
                  /// Timeout held as a long. Its unit is not defined in this class, and it is
                  /// independent of millisecondsTimeout.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(4)]
                public long timeout
                {
                    get => __pbn__timeout ?? default;
                    set => __pbn__timeout = value;
                }
                                public bool ShouldSerializetimeout() => __pbn__timeout != null;
                public void Resettimeout() => __pbn__timeout = null;
                private long? __pbn__timeout;
                  /// <summary>
                  /// Reads as 0 when unset. No lower or upper bound is checked before the value is
                  /// sent.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(5)]
                public int maxItems
                {
                    get => __pbn__maxItems ?? default;
                    set => __pbn__maxItems = value;
                }
                                public bool ShouldSerializemaxItems() => __pbn__maxItems != null;
                public void ResetmaxItems() => __pbn__maxItems = null;
                private int? __pbn__maxItems;
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
                  /// <summary>
                  /// Enqueue arguments, parallel to QueueDequeue without maxItems. operationType
                  /// selects the variant, and the item is what gets added.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class QueueEnqueue : global::ProtoBuf.Extended.IExtensible
        {
                /// <summary>
                /// Same numbering scheme as the dequeue operations: 1 is the default, and the bulk
                /// variant is 4.
                /// </summary>
                [global::ProtoBuf.Extended.ProtoContractAttribute()]
                public enum OperationType
                {
                                                                                                      Enqueue = 1,
                                                                                                      TryEnqueueMilliSeconds = 2,
                                                                                                      TryEnqueueTimespan = 3,
                                                                    EnqueueBulk = 4,
                                                }


                                                    /// <summary>
                                                    /// Unset reads as Enqueue. Use
                                                    /// ShouldSerializeoperationType to know whether a
                                                    /// variant was explicitly chosen.
                                                    /// </summary>
                                                    [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                    [global::System.ComponentModel.DefaultValue(QueueEnqueue.OperationType.Enqueue)]
                public QueueEnqueue.OperationType operationType
                {
                    get => __pbn__operationType ?? QueueEnqueue.OperationType.Enqueue;
                    set => __pbn__operationType = value;
                }
                                public bool ShouldSerializeoperationType() => __pbn__operationType != null;
                public void ResetoperationType() => __pbn__operationType = null;
                private QueueEnqueue.OperationType? __pbn__operationType;
                    /// <summary>
                    /// The value to enqueue. It is null if not supplied, and nothing here rejects a
                    /// null item.
                    /// </summary>
                    [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                public CollectionItem item { get; set; }
  /// <summary>
  /// Reads as 0 when unset, independent of timeout.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoMemberAttribute(3)]
                public int millisecondsTimeout
                {
                    get => __pbn__millisecondsTimeout ?? default;
                    set => __pbn__millisecondsTimeout = value;
                }
                                public bool ShouldSerializemillisecondsTimeout() => __pbn__millisecondsTimeout != null;
                public void ResetmillisecondsTimeout() => __pbn__millisecondsTimeout = null;
                private int? __pbn__millisecondsTimeout;
                  /// <summary>
                  /// A long timeout kept separately from millisecondsTimeout. Both can be set at
                  /// once, and neither clears the other.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(4)]
                public long timeout
                {
                    get => __pbn__timeout ?? default;
                    set => __pbn__timeout = value;
                }
                                public bool ShouldSerializetimeout() => __pbn__timeout != null;
                public void Resettimeout() => __pbn__timeout = null;
                private long? __pbn__timeout;
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
                      /// <summary>
                      /// Declares no fields of its own. An instance only holds unrecognised wire
                      /// data through the extension object.
                      /// </summary>
                      [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class QueuePeek : global::ProtoBuf.Extended.IExtensible
        {
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
  /// <summary>
  /// Arguments for searching a queue for a single item.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class QueueSearch : global::ProtoBuf.Extended.IExtensible
        {
                  /// <summary>
                  /// The item to search for. It is null when absent.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                public CollectionItem item { get; set; }
  private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
  /// <summary>
  /// Top-level counter request. type selects between the value-changing operations and the read,
  /// with one sub-message for each.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class CounterCommand : global::ProtoBuf.Extended.IExtensible
        {
                /// <summary>
                /// Only two wire values, with COUNTER_OPERATIONS as the default.
                /// </summary>
                [global::ProtoBuf.Extended.ProtoContractAttribute()]
                public enum Type
                {
                                                                                                      COUNTER_OPERATIONS = 1,
                                                                    COUNTER_GET = 2,
                                                }


                                                    /// <summary>
                                                    /// An unset type reads as COUNTER_OPERATIONS. A
                                                    /// message carrying only counterGetOperation
                                                    /// therefore still reports the operations type unless
                                                    /// type is set.
                                                    /// </summary>
                                                    [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                    [global::System.ComponentModel.DefaultValue(CounterCommand.Type.COUNTER_OPERATIONS)]
                public CounterCommand.Type type
                {
                    get => __pbn__type ?? CounterCommand.Type.COUNTER_OPERATIONS;
                    set => __pbn__type = value;
                }
                                public bool ShouldSerializetype() => __pbn__type != null;
                public void Resettype() => __pbn__type = null;
                private CounterCommand.Type? __pbn__type;
                  /// <summary>
                  /// Tags 2 and 3 hold the sub-messages, and tags 4 and 5 are unused in this
                  /// message.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                public CounterOperations counterOperations { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(3)]
                public CounterGetOperation counterGetOperation { get; set; }
                    /// <summary>
                    /// requestId jumps to tag 6, which keeps the routing fields at the same tags as
                    /// QueueCommand (6 to 10).
                    /// </summary>
                    [global::ProtoBuf.Extended.ProtoMemberAttribute(6)]
                public long requestId
                {
                    get => __pbn__requestId ?? default;
                    set => __pbn__requestId = value;
                }
                                public bool ShouldSerializerequestId() => __pbn__requestId != null;
                public void ResetrequestId() => __pbn__requestId = null;
                private long? __pbn__requestId;
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(7)]
                    [global::System.ComponentModel.DefaultValue("")]
                public string name
                {
                    get => __pbn__name ?? "";
                    set => __pbn__name = value;
                }
                                public bool ShouldSerializename() => __pbn__name != null;
                public void Resetname() => __pbn__name = null;
                private string __pbn__name;
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(8)]
                public LockInfo lockInfo { get; set; }
  [global::ProtoBuf.Extended.ProtoMemberAttribute(9)]
                public int dsWriteOption
                {
                    get => __pbn__dsWriteOption ?? default;
                    set => __pbn__dsWriteOption = value;
                }
                                public bool ShouldSerializedsWriteOption() => __pbn__dsWriteOption != null;
                public void ResetdsWriteOption() => __pbn__dsWriteOption = null;
                private int? __pbn__dsWriteOption;
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(10)]
                    [global::System.ComponentModel.DefaultValue("")]
                public string providerName
                {
                    get => __pbn__providerName ?? "";
                    set => __pbn__providerName = value;
                }
                                public bool ShouldSerializeproviderName() => __pbn__providerName != null;
                public void ResetproviderName() => __pbn__providerName = null;
                private string __pbn__providerName;
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
  /// <summary>
  /// Arguments for reading a counter. It carries its own requestId and key, separate from the
  /// enclosing CounterCommand's fields.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class CounterGetOperation : global::ProtoBuf.Extended.IExtensible
        {
                  /// <summary>
                  /// This requestId is independent of CounterCommand.requestId. Setting one does
                  /// not set the other, and an unset one reads as 0.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                public long requestId
                {
                    get => __pbn__requestId ?? default;
                    set => __pbn__requestId = value;
                }
                                public bool ShouldSerializerequestId() => __pbn__requestId != null;
                public void ResetrequestId() => __pbn__requestId = null;
                private long? __pbn__requestId;
                  /// <summary>
                  /// Reads as an empty string when unset, and ShouldSerializekey separates absent
                  /// from empty.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                    [global::System.ComponentModel.DefaultValue("")]
                public string key
                {
                    get => __pbn__key ?? "";
                    set => __pbn__key = value;
                }
                                public bool ShouldSerializekey() => __pbn__key != null;
                public void Resetkey() => __pbn__key = null;
                private string __pbn__key;
                  private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
    
  /// <summary>
  /// Arguments for changing a counter. value is applied according to method.
  /// </summary>
  [global::ProtoBuf.Extended.ProtoContractAttribute()]
        public class CounterOperations : global::ProtoBuf.Extended.IExtensible
        {
                /// <summary>
                /// INCREMENTBY is 1 and is the default, followed by DECREMENTBY and SETVALUE.
                /// </summary>
                [global::ProtoBuf.Extended.ProtoContractAttribute()]
                public enum Method
                {
                                                                                                      INCREMENTBY = 1,
                                                                                                      DECREMENTBY = 2,
                                                                                                      SETVALUE = 3,
                                                }


                                                    /// <summary>
                                                    /// A long that reads as 0 when unset. For example, a
                                                    /// message with only method = INCREMENTBY reads as
                                                    /// value 0.
                                                    /// </summary>
                                                    [global::ProtoBuf.Extended.ProtoMemberAttribute(1)]
                public long value
                {
                    get => __pbn__value ?? default;
                    set => __pbn__value = value;
                }
                                public bool ShouldSerializevalue() => __pbn__value != null;
                public void Resetvalue() => __pbn__value = null;
                private long? __pbn__value;
                  /// <summary>
                  /// The default attribute and the getter fallback both name INCREMENTBY, so an
                  /// omitted method reads as an increment.
                  /// </summary>
                  [global::ProtoBuf.Extended.ProtoMemberAttribute(2)]
                    [global::System.ComponentModel.DefaultValue(CounterOperations.Method.INCREMENTBY)]
                public CounterOperations.Method method
                {
                    // Falls back to INCREMENTBY when null. Only ShouldSerializemethod shows
                    // whether the sender chose it.
                    get => __pbn__method ?? CounterOperations.Method.INCREMENTBY;
                    set => __pbn__method = value;
                }
                                public bool ShouldSerializemethod() => __pbn__method != null;
                public void Resetmethod() => __pbn__method = null;
                private CounterOperations.Method? __pbn__method;
                /// <summary>
                /// Holds fields found on the wire that this class does not declare, created on
                /// demand through the explicit IExtensible hook below.
                /// </summary>
                private global::ProtoBuf.Extended.IExtension __pbn__extensionData;
            global::ProtoBuf.Extended.IExtension global::ProtoBuf.Extended.IExtensible.GetExtensionObject(bool createIfMissing)
                => global::ProtoBuf.Extended.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
                  }
  

}
