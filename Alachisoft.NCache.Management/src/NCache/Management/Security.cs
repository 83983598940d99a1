namespace Alachisoft.NCache.Management
{
    /// <summary>The credentials the management front end signs in to the nodes with; empty until it sets them.</summary>
    public static class Security
    {
        public static string UserName { get; set; } = "";

        public static string Passwd { get; set; } = "";
    }
}
