/*
 * Shared title, description and path fields inherited by the sample, operation and tab models.
 */
namespace Alachisoft.NCache.Playground.API.Models.Common
{
    public class OperationsDetail
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        
    }
}
