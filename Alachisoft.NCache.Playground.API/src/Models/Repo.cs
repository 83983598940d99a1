/*
 * Repo holds repository metadata read from JSON. GitOperation divides Size by 1024 and stores
 * Updated_at as a timestamp. GitResponse adds an update flag and an error text.
 */
namespace Alachisoft.NCache.Playground.API.Models
{
    public class Repo
    {
        public Repo()
        {
            
        }
        public double Size { get; set; }
        public string Updated_at { get; set; }
    }
    public class GitResponse : Repo
    {
        public GitResponse() : base()
        {
            
        }
        public bool HasUpdate { get; set; }
        public string Error { get; set; }
    }
}
