namespace Alachisoft.NCache.Runtime.Security
{
    /// <summary>The user a client connects as, whose password may be given encrypted.</summary>
    public class Credentials : Caching.Credentials
    {
        public Credentials(string userId, string password) : base(userId, password)
        {
        }

        public bool IsEncrypted { get; set; }
    }
}
