/*
 * Records one client's registration for an item's update or removal callback so it can be stored,
 * compared and sent between nodes. Two records match on client and callback id alone, so the data
 * filter neither splits nor merges registrations, and the compact serializer carries all three
 * fields.
 */
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching
{
    /// <summary>A client's callback of an item's update or removal: who registered it, its id, and what the event carries.</summary>
    public class CallbackInfo : ICompactSerializable
    {
        public CallbackInfo()
        {
        }

        public CallbackInfo(string client, object callbackId, EventDataFilter dataFilter)
        {
            Client = client;
            Callback = callbackId;
            DataFilter = dataFilter;
        }

        public string Client { get; private set; }

        public object Callback { get; private set; }

        public EventDataFilter DataFilter { get; private set; }

        /// <summary>The same client's same callback.</summary>
        public override bool Equals(object obj)
        {
            CallbackInfo other = obj as CallbackInfo;
            return other != null && other.Client == Client && Equals(other.Callback, Callback);
        }

        public override int GetHashCode()
        {
            // Agrees with Equals: a null client hashes like an empty one, and a null callback adds
            // zero.
            return (Client ?? string.Empty).GetHashCode() ^ (Callback == null ? 0 : Callback.GetHashCode());
        }

        /// <summary>
        /// Writes in the order Deserialize reads: client, callback, then the filter as an int.
        /// </summary>
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Client);
            writer.WriteObject(Callback);
            writer.Write((int)DataFilter);
        }

        public void Deserialize(CompactReader reader)
        {
            Client = (string)reader.ReadObject();
            Callback = reader.ReadObject();
            DataFilter = (EventDataFilter)reader.ReadInt32();
        }
    }
}
