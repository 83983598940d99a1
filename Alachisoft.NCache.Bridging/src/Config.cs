/*
 * Callback types signalling the start and end of state transfer, each given an integer id.
 */
namespace Alachisoft.NCache.Bridging
{
    internal delegate void TriggerStateTransfer(int repicatorId);
    internal delegate void TriggerEndofStateTransfer(int repicatorId);

}
