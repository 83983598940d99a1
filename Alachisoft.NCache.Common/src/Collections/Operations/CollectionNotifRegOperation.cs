/*
 * Carries a request to register or unregister change notifications on a distributed data type.
 * Serialize writes the base fields first and then its own six values. Deserialize reads them back
 * in the same order and with the same widths, so changing either method alone shifts every later
 * field in the stream.
 */
using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Collections.Operations
{
    public class CollectionNotifRegOperation : DataTypesOperationBase
    {
        /// <summary>
        /// The three callback identifiers travel as 16-bit values, written and read in the order
        /// add, update, remove.
        /// </summary>
        public short AddCallbackId { get; set; }
        public short UpdateCallbackId { get; set; }
        public short RemoveCallbackId { get; set; }
        public bool NotifyItemExpiration { get; set; }
        public RegistrationType RegType { get; set; }
        public DataTypeEventDataFilter Filter { get; set; }

        public CollectionNotifRegOperation(string name, DistributedDataType dataType, string lockId, TimeSpan lockTimeout) : base(name, dataType, lockId, lockTimeout)
        {
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(AddCallbackId);
            writer.Write(UpdateCallbackId);
            writer.Write(RemoveCallbackId);
            writer.Write(NotifyItemExpiration);
            writer.Write((byte)RegType);
            // Filter is cast to int and written as four bytes, which matches ReadInt32 in
            // Deserialize.
            writer.Write((int)Filter);
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            AddCallbackId = reader.ReadInt16();
            UpdateCallbackId = reader.ReadInt16();
            RemoveCallbackId = reader.ReadInt16();
            NotifyItemExpiration = reader.ReadBoolean();
            // Any byte converts to RegistrationType without a check, so a value other than 0 or 1
            // yields an unnamed member instead of an error.
            RegType = (RegistrationType)reader.ReadByte();
            Filter = (DataTypeEventDataFilter)reader.ReadInt32();
        }

        public enum RegistrationType : byte
        {
            Register,
            Unregister
        }
    }
}
