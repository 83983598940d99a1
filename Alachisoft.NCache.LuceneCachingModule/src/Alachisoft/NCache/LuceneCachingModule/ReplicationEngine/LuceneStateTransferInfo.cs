/*
 * Carries the module's server objects, keyed by object UID, as a single dictionary that is written
 * and read whole.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.LuceneCachingModule.ReplicationEngine
{
    /// <summary>The module's server objects, by object UID, as handed to a joining member.</summary>
    public class LuceneStateTransferInfo : ICompactSerializable
    {
        public Dictionary<string, SurrogateObjectState> ServerObjects { get; set; }

        public void Serialize(CompactWriter writer)
        {
            // The whole dictionary goes through WriteObject, so each SurrogateObjectState in it
            // must itself be serializable by the writer.
            writer.WriteObject(ServerObjects);
        }

        public void Deserialize(CompactReader reader)
        {
            // The cast needs the stream to hold a Dictionary<string, SurrogateObjectState> at this
            // point.
            ServerObjects = (Dictionary<string, SurrogateObjectState>)reader.ReadObject();
        }
    }
}
