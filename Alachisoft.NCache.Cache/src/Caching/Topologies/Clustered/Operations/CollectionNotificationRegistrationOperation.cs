/*
 * Carries a data type's name, its add, update and remove callbacks, the operation context, and
 * whether to register or unregister them. Serialize writes these in that order and Deserialize
 * reads them back in the same order, so the two methods must change together.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.Operations
{
    /// <summary>A client's callbacks of a data type's changes, registered or unregistered on the member that holds the data type.</summary>
    public class CollectionNotificationRegistrationOperation : ICompactSerializable
    {
        /// <summary>
        /// Backed by a byte so the registration kind takes one byte on the wire; Register is 0 and
        /// Unregister is 1.
        /// </summary>
        public enum RegistrationType : byte
        {
            Register,
            Unregister
        }

        public string CollectionName { get; set; }

        public CollectionCallbackInfo AddCallback { get; set; }

        public CollectionCallbackInfo UpdateCallback { get; set; }

        public CollectionCallbackInfo RemoveCallback { get; set; }

        public OperationContext OperationContext { get; set; }

        public RegistrationType RegType { get; set; }

        public void Deserialize(CompactReader reader)
        {
            CollectionName = reader.ReadObject() as string;
            AddCallback = reader.ReadObject() as CollectionCallbackInfo;
            UpdateCallback = reader.ReadObject() as CollectionCallbackInfo;
            RemoveCallback = reader.ReadObject() as CollectionCallbackInfo;
            OperationContext = reader.ReadObject() as OperationContext;
            // The byte is cast straight to the enum without a range check, so a value other than 0
            // or 1 is kept as a RegistrationType that has no name.
            RegType = (RegistrationType)reader.ReadByte();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(CollectionName);
            writer.WriteObject(AddCallback);
            writer.WriteObject(UpdateCallback);
            writer.WriteObject(RemoveCallback);
            writer.WriteObject(OperationContext);
            writer.Write((byte)RegType);
        }
    }
}
