using System;

namespace Alachisoft.NCache.Config.NewDom
{
    /// <summary><c>&lt;notifications&gt;</c> of a cache's settings; the cache's events are sent whether or not it is there.</summary>
    [Serializable]
    public class Notifications
    {
    }
}
