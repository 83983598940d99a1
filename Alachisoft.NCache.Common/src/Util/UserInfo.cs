namespace Alachisoft.NCache.Common.Util
{
    /// <summary>Credentials of a directory account used for authentication and lookups.</summary>
    public class UserInfo
    {
        public string UserId { get; set; }
        public string Password { get; set; }

        /// <summary>Distinguished name of the account in the directory.</summary>
        public string UserDn { get; set; }
    }
}
