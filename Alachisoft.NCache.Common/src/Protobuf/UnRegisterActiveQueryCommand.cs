/*
 * Protobuf-net message holding a query id string and a request id number under field numbers 1 and
 * 2, which fix its wire layout. Fields it does not declare are kept in an extension object.
 */
using System;
using ProtoBuf;
using System.ComponentModel;

namespace Alachisoft.NCache.Common.Protobuf
{
  [SerializableAttribute()]
  [ProtoContract(Name=@"UnRegisterActiveQueryCommand")]
  public class UnRegisterActiveQueryCommand : IExtensible
  {
    public UnRegisterActiveQueryCommand() {}
    
    /// <summary>
    /// Starts as an empty string, matching DefaultValue, so an unchanged id is not written.
    /// </summary>
    private string _queryId = "";
    [ProtoMember(1, IsRequired = false, Name=@"queryId", DataFormat = DataFormat.Default)]
    [DefaultValue("")]
    public string queryId
    {
      get { return _queryId; }
      set { _queryId = value; }
    }
    private long _requestId;
    /// <summary>
    /// TwosComplement writes the long as a plain varint, so negative ids take ten bytes.
    /// </summary>
    [ProtoMember(2, IsRequired = false, Name=@"requestId", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(default(long))]
    public long requestId
    {
      get { return _requestId; }
      set { _requestId = value; }
    }
    private IExtension extensionObject;
    /// <summary>
    /// Holds undeclared fields so they survive a read and rewrite. It is created only when
    /// createIfMissing is true.
    /// </summary>
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
      => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
