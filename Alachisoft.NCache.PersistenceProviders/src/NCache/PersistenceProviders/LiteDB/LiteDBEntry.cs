/*
 * Holds one stored record as a string id and a string value.
 */
namespace Alachisoft.NCache.PersistenceProviders.LiteDB
{
    internal class LiteDBEntry
    {
        public string _id { get; set; }
        public string Value { get; set; }
    }
}
