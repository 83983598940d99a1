/*
 * Declares a disposable queue contract for cache keys with a per-item version, source cache ID and
 * redo count, plus the InterBridgeOpCodes enumeration; only declarations appear here.
 */
using System;

namespace Alachisoft.NCache.Bridging.Queues
{
    internal interface ISimpleQueue : IDisposable
    {
        long Count { get; }
        EnqueuResult Enqueue(object cacheKey, int operationSize, ulong itemVersion, string srcCacheUniqueID, int redoCount);
        /// <summary>
        /// The out parameters carry the same three values that Enqueue takes alongside the key.
        /// </summary>
        object Dequeue(out ulong itemVersion, out string srcCacheUniqueID, out int redoCount);
        void ClearInternal();
        void PulseQueue();
        void WaitForItem(int wait_timeout);
        void UpdatePerfStats();
    }

    public enum InterBridgeOpCodes
    {
        GetQueue,
        GetQueueRsp,
        SetKeyList,
        SetStateTransferStatus,
        GetStateTransferStatus,
        SignalEndOfStateTransfer,
        SetBridgeCoordinator,
        SetBridgeSrcCaches
    }
}
