/*
 * Writes and reads lists, nested lists, hash sets and dictionaries through the compact writer and
 * reader in one layout: an Int32 count, with -1 standing for null, followed by the elements as
 * objects. Each Serialize method has a Deserialize partner that must be called at the same point
 * in the stream, since only the count marks where a collection ends. WriteItems and ReadItems
 * carry the shared count-and-elements pattern for the single-element collections.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Util
{
    /// <summary>
    /// Writes and reads collections through the compact writer and reader: a count (-1 for a null
    /// collection), then each element as an object.
    /// </summary>
    public static class SerializationUtility
    {
        public static void SerializeList<T>(IList<T> list, CompactWriter writer)
        {
            // A null list writes -1 and no elements, while an empty list writes 0, so the reader
            // can tell null and an empty list apart.
            WriteItems(list, list == null ? -1 : list.Count, writer);
        }

        public static List<T> DeserializeList<T>(CompactReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0) return null;
            // The capacity is taken from the count, so a list of 5 is read without regrowing.
            List<T> list = new List<T>(count);
            ReadItems(list, count, reader);
            return list;
        }

        public static void SerializeClusteredList<T>(ClusteredList<T> list, CompactWriter writer)
        {
            WriteItems(list, list == null ? -1 : list.Count, writer);
        }

        public static ClusteredList<T> DeserializeClusteredList<T>(CompactReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0) return null;
            ClusteredList<T> list = new ClusteredList<T>();
            ReadItems(list, count, reader);
            return list;
        }

        /// <summary>
        /// The outer count comes first, then each inner list with its own count, so [[a, b], null]
        /// is written as 2, 2, a, b, -1.
        /// </summary>
        public static void SerializeLL<T>(List<List<T>> lists, CompactWriter writer)
        {
            if (lists == null)
            {
                writer.Write(-1);
                return;
            }
            writer.Write(lists.Count);
            foreach (List<T> list in lists)
                SerializeList(list, writer);
        }

        public static List<List<T>> DeserializeLL<T>(CompactReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0) return null;
            List<List<T>> lists = new List<List<T>>(count);
            for (int i = 0; i < count; i++)
                lists.Add(DeserializeList<T>(reader));
            return lists;
        }

        public static void SerializeHashSet<T>(HashSet<T> set, CompactWriter writer)
        {
            WriteItems(set, set == null ? -1 : set.Count, writer);
        }

        public static HashSet<T> DeserializeHashSet<T>(CompactReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0) return null;
            HashSet<T> set = new HashSet<T>();
            // The set is built with the default comparer, not the one the written set may have
            // used, and an item equal to one already added is dropped.
            ReadItems(set, count, reader);
            return set;
        }

        public static void SerializedCustomHashSet<T>(IHashSet<T> set, CompactWriter writer)
        {
            WriteItems(set, set == null ? -1 : set.Count, writer);
        }

        public static IHashSet<T> DeserializeCustomHashSet<T>(CompactReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0) return null;
            // Whatever IHashSet the writer had, the reader always gets a ClusteredHashSet.
            ClusteredHashSet<T> set = new ClusteredHashSet<T>();
            ReadItems(set, count, reader);
            return set;
        }

        public static void SerializeDictionary<K, V>(IDictionary<K, V> dictionary, CompactWriter writer)
        {
            if (dictionary == null)
            {
                writer.Write(-1);
                return;
            }
            writer.Write(dictionary.Count);
            foreach (KeyValuePair<K, V> pair in dictionary)
            {
                // Each entry is its key and then its value, both as objects;
                // SerializeDictionaryList writes the value as a counted list instead.
                writer.WriteObject(pair.Key);
                writer.WriteObject(pair.Value);
            }
        }

        public static IDictionary<K, V> DeserializeDictionary<K, V>(CompactReader reader, IEqualityComparer<K> comparer = null)
        {
            int count = reader.ReadInt32();
            if (count < 0) return null;
            // No comparer is stored in the stream, so keys written from, say, a case-insensitive
            // dictionary are matched only by whatever comparer the caller passes here.
            HashVector<K, V> dictionary = new HashVector<K, V>(comparer);
            for (int i = 0; i < count; i++)
            {
                K key = (K)reader.ReadObject();
                dictionary[key] = (V)reader.ReadObject();
            }
            return dictionary;
        }

        public static IDictionary<K, V> DeserializeDictionaryObject<K, V>(CompactReader reader, IEqualityComparer<K> comparer)
        {
            return DeserializeDictionary<K, V>(reader, comparer);
        }

        public static void SerializeDictionaryList<K, V>(IDictionary<K, IList<V>> dictionary, CompactWriter writer)
        {
            if (dictionary == null)
            {
                writer.Write(-1);
                return;
            }
            writer.Write(dictionary.Count);
            foreach (KeyValuePair<K, IList<V>> pair in dictionary)
            {
                writer.WriteObject(pair.Key);
                // Each value list carries its own count, so a null list under a key is read back
                // as null by DeserializeList.
                SerializeList(pair.Value, writer);
            }
        }

        public static IDictionary<K, IList<V>> DeserializeDictionaryList<K, V>(CompactReader reader, IEqualityComparer<K> comparer)
        {
            int count = reader.ReadInt32();
            if (count < 0) return null;
            HashVector<K, IList<V>> dictionary = new HashVector<K, IList<V>>(comparer);
            for (int i = 0; i < count; i++)
            {
                K key = (K)reader.ReadObject();
                dictionary[key] = DeserializeList<V>(reader);
            }
            return dictionary;
        }

        private static void WriteItems<T>(IEnumerable<T> items, int count, CompactWriter writer)
        {
            writer.Write(count);
            // The count is written before this check so that a null collection still leaves a -1
            // for the reader.
            if (items == null) return;
            foreach (T item in items)
                writer.WriteObject(item);
        }

        private static void ReadItems<T>(ICollection<T> items, int count, CompactReader reader)
        {
            for (int i = 0; i < count; i++)
                items.Add((T)reader.ReadObject());
        }
    }
}
