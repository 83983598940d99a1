/*
 * Names the operation that produced a bridged item, as ProviderBridgeItem.OpCode carries it.
 */
namespace Alachisoft.NCache.Runtime.Bridge
{
    public enum BridgeItemOpCodes
    {
        Add,
        Update,
        Remove,
        Clear
    }
}
