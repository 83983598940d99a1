namespace QuaroTix.DataSource.Models
{
    /// <summary>
    /// Key and value row of manager_settings. Key is the primary key, supplied by the caller.
    /// </summary>
    public class ManagerSettings
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
