/*
 * Carries one continuous query between members, serialized compactly: CommandText and
 * AttributeValues identify it, and UniqueId is the id that ContinuousQueryManager keys its
 * watchers by.
 */
using System.Collections;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>A query whose result set clients watch: its text, its values and the id the members know it by.</summary>
    public class ContinuousQuery : ICompactSerializable
    {
        /// <summary>
        /// Leaves all three properties null until Deserialize fills them.
        /// </summary>
        public ContinuousQuery()
        {
        }

        public ContinuousQuery(string commandText, IDictionary attributeValues, string uniqueId)
        {
            CommandText = commandText;
            AttributeValues = attributeValues;
            UniqueId = uniqueId;
        }

        public string CommandText { get; private set; }

        public IDictionary AttributeValues { get; private set; }

        public string UniqueId { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(CommandText);
            writer.WriteObject(AttributeValues);
            writer.WriteObject(UniqueId);
        }

        public void Deserialize(CompactReader reader)
        {
            // Each value is read with as, so a value of another type comes back null instead of
            // throwing; the order must match Serialize.
            CommandText = reader.ReadObject() as string;
            AttributeValues = reader.ReadObject() as IDictionary;
            UniqueId = reader.ReadObject() as string;
        }
    }
}
