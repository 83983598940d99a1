using System.Collections;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>Progress of a bridge state transfer between two caches.</summary>
    public enum StateTransferStatus
    {
        BEGIN,
        STARTED,
        INPROGRESS,
        COMPLETED,
        TIMEDOUT,
        // A bit of a replica's latch: the replica has its bucket map.
        HASMAP_INSTALL_COMPLETE = 8,
        // The bridge's names for the same steps: begun, key list received, ended.
        StartTransfer = BEGIN,
        InTransit = STARTED,
        WrapUp = COMPLETED,
        // As a cache's bridge client reads the bridge's state: a transfer begun with no keys yet (the
        // cache sends its keys), keys agreed (the cache takes those still to send), items moving.
        Idle = BEGIN,
        Negotiating = STARTED,
        Transferring = INPROGRESS
    }

    /// <summary>A state transfer's status and the keys still to be transferred.</summary>
    public class StateTransferInfo
    {
        public StateTransferStatus Status { get; set; }
        public ArrayList TransferableKeys { get; set; }
    }
}
