using System;

namespace Alachisoft.NCache.Licensing.DOM
{
    /// <summary>The machine's stored registration record.</summary>
    [Serializable]
    public class LicenseProperties
    {
        public UserInfo UserInfo { get; set; } = new UserInfo();
    }
}
