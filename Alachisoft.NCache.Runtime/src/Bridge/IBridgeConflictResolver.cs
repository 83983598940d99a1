using System;
using System.Collections;

namespace Alachisoft.NCache.Runtime.Bridge
{
    /// <summary>
    /// Decides which value wins when a bridged item arrives for a key the target cache changed too.
    /// </summary>
    public interface IBridgeConflictResolver : IDisposable
    {
        void Init(IDictionary parameters);

        ConflictResolution Resolve(ProviderBridgeItem oldEntry, ProviderBridgeItem newEntry);
    }
}
