/*
 * Maps one stored Mongo document: a BSON ObjectId as its _id, plus a string key and value.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Alachisoft.NCache.PersistenceProviders.Mongo
{
    public class MongoItem
    {
        [BsonId]
        public ObjectId Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
