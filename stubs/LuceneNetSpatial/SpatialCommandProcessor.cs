// Stand-in for the fork's Lucene.Net.Spatial (not served): the spatial command processor the caching
// module registers with the fork's command manager.
namespace Lucene.Net.Spatial
{
    public class SpatialCommandProcessor
    {
    }
}
