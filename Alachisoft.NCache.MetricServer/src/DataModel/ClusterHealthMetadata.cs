/*
 * Data-model record that holds only an integer key.
 */
namespace Alachisoft.NCache.MetricServer.DataModel
{
    public class ClusterHealthMetadata
    {
        public int Id { get; set; }
    }
}
