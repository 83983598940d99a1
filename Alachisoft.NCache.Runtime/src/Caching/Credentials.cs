namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>The user a client connects to a cache as.</summary>
    public class Credentials
    {
        public Credentials(string userId, string password)
        {
            UserID = userId;
            Password = password;
        }

        public string UserID { get; set; }

        public string Password { get; set; }
    }
}
