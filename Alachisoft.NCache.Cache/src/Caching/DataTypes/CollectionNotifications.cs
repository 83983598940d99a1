/*
 * Holds three lists of notifier objects, one each for added, updated and removed items. For the
 * compact serializer, each list is written as a count followed by that many objects. Deserialize
 * replaces every list in the same add, update, remove order that Serialize uses, so the two orders
 * must stay in step.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.DataTypes
{
    /// <summary>
    /// Who is to be told of items added to, updated in or removed from a collection.
    /// </summary>
    public class CollectionNotifications : ICompactSerializable
    {
        public List<object> AddNotifiers { get; private set; } = new List<object>();
        public List<object> UpdateNotifiers { get; private set; } = new List<object>();
        public List<object> RemoveNotifiers { get; private set; } = new List<object>();

        public void Serialize(CompactWriter writer)
        {
            Write(AddNotifiers, writer);
            Write(UpdateNotifiers, writer);
            Write(RemoveNotifiers, writer);
        }

        public void Deserialize(CompactReader reader)
        {
            AddNotifiers = Read(reader);
            UpdateNotifiers = Read(reader);
            RemoveNotifiers = Read(reader);
        }

        private static void Write(List<object> notifiers, CompactWriter writer)
        {
            // The count goes first so that Read knows how many objects to take.
            writer.Write(notifiers.Count);
            foreach (object notifier in notifiers)
                writer.WriteObject(notifier);
        }

        private static List<object> Read(CompactReader reader)
        {
            int count = reader.ReadInt32();
            // The list is presized to the count; a count of zero gives an empty list, never null.
            List<object> notifiers = new List<object>(count);
            for (int i = 0; i < count; i++)
                notifiers.Add(reader.ReadObject());
            return notifiers;
        }
    }
}
