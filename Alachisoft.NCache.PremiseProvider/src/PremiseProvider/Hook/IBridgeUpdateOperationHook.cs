namespace Alachisoft.NCache.PremiseProvider.Hook
{
    /// <summary>
    /// Receives a bridge manager's changes (added, updated, removed) through the BridgeChanged event.
    /// </summary>
    public interface IBridgeUpdateOperationHook
    {
    }
}
