namespace QuaroTix.DataSource.Models
{
    /// <summary>
    /// Keyed by StateId and CacheTypeId. CreatedOn defaults to the current timestamp.
    /// </summary>
    public class StateIdTrack
    {
        public string StateId { get; set; }
        public long CacheTypeId { get; set; }
        public string CreatedOn { get; set; }
    }
}
