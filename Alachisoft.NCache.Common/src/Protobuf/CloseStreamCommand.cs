/*
 * Protobuf-serializable message carrying a key, a lock handle, a request id and a method-overload
 * number. Each value sits in a nullable backing field, so "never set" differs from "set to the
 * default". Getters turn null into "" or 0, the ShouldSerialize methods skip null fields on write,
 * and the Reset methods return a field to null.
 */
using System.ComponentModel;
using ProtoBuf.Extended;

namespace Alachisoft.NCache.Common.Protobuf
{
	[ProtoContract()]
	public class CloseStreamCommand : IExtensible
	{
		/// <summary>
		/// Holds fields this contract doesn't define, kept by protobuf-net's extension mechanism.
		/// </summary>
		private IExtension __pbn__extensionData;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		private string __pbn__key;
		[ProtoMember(1), DefaultValue("")]
		public string key
		{
			get => __pbn__key ?? "";
			set => __pbn__key = value;
		}
		/// <summary>
		/// Setting key to "" still makes this true, so an explicit empty key is written out, while
		/// a reset key is omitted.
		/// </summary>
		public bool ShouldSerializekey() => __pbn__key != null;
		public void Resetkey() => __pbn__key = null;

		private string __pbn__lockHandle;
		[ProtoMember(2), DefaultValue("")]
		public string lockHandle
		{
			get => __pbn__lockHandle ?? "";
			set => __pbn__lockHandle = value;
		}
		public bool ShouldSerializelockHandle() => __pbn__lockHandle != null;
		public void ResetlockHandle() => __pbn__lockHandle = null;

		private long? __pbn__requestId;
		[ProtoMember(3)]
		public long requestId
		{
			// An unset id reads as 0 but is not serialized, because ShouldSerializerequestId
			// checks the backing field rather than this getter.
			get => __pbn__requestId ?? 0;
			set => __pbn__requestId = value;
		}
		public bool ShouldSerializerequestId() => __pbn__requestId != null;
		public void ResetrequestId() => __pbn__requestId = null;

		private int? __pbn__MethodOverload;
		[ProtoMember(4), DefaultValue(0)]
		public int MethodOverload
		{
			get => __pbn__MethodOverload ?? 0;
			set => __pbn__MethodOverload = value;
		}
		public bool ShouldSerializeMethodOverload() => __pbn__MethodOverload != null;
		public void ResetMethodOverload() => __pbn__MethodOverload = null;
	}

}
