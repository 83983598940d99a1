/*
 * Document shape stored in Cosmos: Key serializes as id, and DatasetId as the partition field
 * datasetId.
 */
using Newtonsoft.Json;

namespace Alachisoft.NCache.PersistenceProviders.Cosmos
{
    class CosmosItem
    {
        [JsonProperty(PropertyName = "id")]
        public string Key { get; set; }

        [JsonProperty(PropertyName = "datasetId")]
        public string DatasetId { get; set; }

        public string Value { get; set; }
    }
}
