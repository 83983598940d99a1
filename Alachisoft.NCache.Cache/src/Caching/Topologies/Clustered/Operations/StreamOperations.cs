/*
 * Defines the requests a member sends to the owner of a stream item, and the owner's replies.
 * Every request derives from StreamOperationBase, whose Serialize writes the key, the lock handle
 * and the context first. A derived class calls the base and then appends its own fields, and its
 * Deserialize calls the base first, so both sides walk the fields in the same order. The close and
 * length requests add no fields, so their wire form is only the base's three. The three result
 * classes stand alone, and each writes its fields in declaration order.
 */
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.Operations
{
    /// <summary>A stream call sent to the member that owns the item: the item's key and the handle it was opened with.</summary>
    public abstract class StreamOperationBase : ICompactSerializable
    {
        /// <summary>
        /// Protected, so only a derived request can be built empty, for Deserialize to fill.
        /// </summary>
        protected StreamOperationBase()
        {
        }

        protected StreamOperationBase(string key, string lockHandle, OperationContext operationContext)
        {
            Key = key;
            LockHandle = lockHandle;
            OperationContext = operationContext;
        }

        public string Key { get; private set; }

        public string LockHandle { get; private set; }

        public OperationContext OperationContext { get; private set; }

        /// <summary>
        /// Virtual so a derived request can append fields; an override must call this first,
        /// because Deserialize reads the base fields before any derived ones.
        /// </summary>
        public virtual void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Key);
            writer.WriteObject(LockHandle);
            writer.WriteObject(OperationContext);
        }

        public virtual void Deserialize(CompactReader reader)
        {
            Key = reader.ReadObject() as string;
            LockHandle = reader.ReadObject() as string;
            OperationContext = reader.ReadObject() as OperationContext;
        }
    }

    public class OpenStreamOperation : StreamOperationBase
    {
        public OpenStreamOperation()
        {
        }

        public OpenStreamOperation(string key, string lockHandle, StreamModes mode, string group, string subGroup, ExpirationHint expirationHint, EvictionHint evictionHint, OperationContext operationContext)
            : base(key, lockHandle, operationContext)
        {
            Mode = mode;
            Group = group;
            SubGroup = subGroup;
            ExpirationHint = expirationHint;
            EvictionHint = evictionHint;
        }

        public StreamModes Mode { get; private set; }

        public string Group { get; private set; }

        public string SubGroup { get; private set; }

        public ExpirationHint ExpirationHint { get; private set; }

        public EvictionHint EvictionHint { get; private set; }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            // The mode goes out as an Int32 and Deserialize casts it back without a check, so the
            // numeric values of StreamModes must agree on both sides.
            writer.Write((int)Mode);
            writer.WriteObject(Group);
            writer.WriteObject(SubGroup);
            writer.WriteObject(ExpirationHint);
            writer.WriteObject(EvictionHint);
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            Mode = (StreamModes)reader.ReadInt32();
            Group = reader.ReadObject() as string;
            SubGroup = reader.ReadObject() as string;
            ExpirationHint = reader.ReadObject() as ExpirationHint;
            EvictionHint = reader.ReadObject() as EvictionHint;
        }
    }

    public class CloseStreamOperation : StreamOperationBase
    {
        public CloseStreamOperation()
        {
        }

        public CloseStreamOperation(string key, string lockHandle, OperationContext operationContext) : base(key, lockHandle, operationContext)
        {
        }
    }

    public class GetStreamLengthOperation : StreamOperationBase
    {
        public GetStreamLengthOperation()
        {
        }

        public GetStreamLengthOperation(string key, string lockHandle, OperationContext operationContext) : base(key, lockHandle, operationContext)
        {
        }
    }

    public class ReadFromStreamOperation : StreamOperationBase
    {
        public ReadFromStreamOperation()
        {
        }

        public ReadFromStreamOperation(string key, string lockHandle, int offset, int length, OperationContext operationContext)
            : base(key, lockHandle, operationContext)
        {
            Offset = offset;
            Length = length;
        }

        public int Offset { get; private set; }

        public int Length { get; private set; }

        /// <summary>
        /// On the wire: key, lock handle and context, then Offset and Length as two Int32 values.
        /// For example, Offset 1024 and Length 512 are sent as the three base fields followed by
        /// 1024 and then 512.
        /// </summary>
        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(Offset);
            writer.Write(Length);
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            Offset = reader.ReadInt32();
            Length = reader.ReadInt32();
        }
    }

    public class WriteToStreamOperation : StreamOperationBase
    {
        public WriteToStreamOperation()
        {
        }

        /// <summary>
        /// The buffer is stored by reference; the three ints are later written as Int32 values
        /// after it.
        /// </summary>
        public WriteToStreamOperation(string key, string lockHandle, VirtualArray buffer, int srcOffset, int dstOffset, int length, OperationContext operationContext)
            : base(key, lockHandle, operationContext)
        {
            Buffer = buffer;
            SrcOffset = srcOffset;
            DstOffset = dstOffset;
            Length = length;
        }

        public VirtualArray Buffer { get; private set; }

        public int SrcOffset { get; private set; }

        public int DstOffset { get; private set; }

        public int Length { get; private set; }

        /// <summary>
        /// After the base fields come the buffer as an object, then SrcOffset, DstOffset and
        /// Length; Deserialize below reads the same four fields in the same order.
        /// </summary>
        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.WriteObject(Buffer);
            writer.Write(SrcOffset);
            writer.Write(DstOffset);
            writer.Write(Length);
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            Buffer = reader.ReadObject() as VirtualArray;
            SrcOffset = reader.ReadInt32();
            DstOffset = reader.ReadInt32();
            Length = reader.ReadInt32();
        }
    }

    /// <summary>The owner's answer to <see cref="OpenStreamOperation"/>.</summary>
    public class OpenStreamResult : ICompactSerializable
    {
        /// <summary>
        /// The whole wire form of this reply is this one boolean.
        /// </summary>
        public bool LockAcquired { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(LockAcquired);
        }

        public void Deserialize(CompactReader reader)
        {
            LockAcquired = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// The buffer is written as an object before BytesRead and read back through an as cast, so
    /// anything other than a VirtualArray arrives as null.
    /// </summary>
    public class ReadFromStreamResult : ICompactSerializable
    {
        public VirtualArray Buffer { get; set; }

        public int BytesRead { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Buffer);
            writer.Write(BytesRead);
        }

        public void Deserialize(CompactReader reader)
        {
            Buffer = reader.ReadObject() as VirtualArray;
            BytesRead = reader.ReadInt32();
        }
    }

    public class GetStreamLengthResult : ICompactSerializable
    {
        /// <summary>
        /// A long, written with the Int64 overload and read with ReadInt64, so a length beyond the
        /// Int32 range survives the trip, unlike the Int32 offsets and lengths of the read and
        /// write requests.
        /// </summary>
        public long Length { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Length);
        }

        public void Deserialize(CompactReader reader)
        {
            Length = reader.ReadInt64();
        }
    }
}
