/*
 * Data-model record that pairs an integer key with an event description.
 */
namespace Alachisoft.NCache.MetricServer.DataModel
{
    public class EventMetadata
    {
        public int Id { get; set; }

        public string Description { get; set; }
    }
}
