using System;

namespace Alachisoft.NCache.Licensing.DOM
{
    /// <summary>Registration details of the account this machine is registered to.</summary>
    [Serializable]
    public class UserInfo
    {
        public string Email { get; set; }

        /// <summary>The machine's cloud activation record, as stored.</summary>
        public string CloudId { get; set; }
    }
}
