using Newtonsoft.Json;

namespace Alachisoft.NCache.Serialization.Formatters
{
    /// <summary>Writes objects as JSON that names the type of each object, so they can be read back as the same types.</summary>
    public static class JsonBinaryFormatter
    {
        private static readonly JsonSerializerSettings TypedSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

        public static string SerializeObject(object graph, bool indented)
        {
            return JsonConvert.SerializeObject(graph, indented ? Formatting.Indented : Formatting.None, TypedSettings);
        }
    }
}
