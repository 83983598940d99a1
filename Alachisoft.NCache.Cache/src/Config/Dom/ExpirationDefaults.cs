using System;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>The absolute default expiration a settings page gives a policy it creates.</summary>
    [Serializable]
    public class AbsoluteExpiration : ExpirationDefault
    {
    }

    /// <summary>The sliding default expiration a settings page gives a policy it creates.</summary>
    [Serializable]
    public class SlidingExpiration : ExpirationDefault
    {
    }
}
