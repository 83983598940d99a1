/*
 * Names the three kinds of bridge change and defines the callback that receives a hook, the bridge
 * manager and the change kind.
 */
using Alachisoft.NCache.PremiseProvider.Hook;

namespace Alachisoft.NCache.PremiseProvider
{
    public enum BridgeChangeType : byte
    {
        Added = 0,
        Updated,
        Removed,
        // The names another version's callers use.
        Add = Added,
        Update = Updated,
        Remove = Removed
    }
    public delegate void BridgeChanged(IBridgeUpdateOperationHook managementOperationDataDelegator, BridgeManager manager, BridgeChangeType changeType);
}
