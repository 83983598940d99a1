/*
 * Keeps two tallies per bridge operation code, applied and failed, each in its own dictionary
 * locked on itself. Both public methods raise a tally through Increment and pass the new count to
 * Log, which writes it at critical level once a logger has been assigned.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures;

namespace Alachisoft.NCache.Common.Logger
{
    /// <summary>
    /// Counts, for detail logging, the bridge operations a target cache applied and those that
    /// failed, by operation code, and logs each count as it grows.
    /// </summary>
    public class BridgeOperationMonitor
    {
        /// <summary>
        /// Assigned from outside; while it is null, counts still grow but nothing is logged.
        /// </summary>
        public ILogger _logger;

        private readonly Dictionary<BridgeOpCodes, long> _applied = new Dictionary<BridgeOpCodes, long>();
        private readonly Dictionary<BridgeOpCodes, long> _failed = new Dictionary<BridgeOpCodes, long>();

        public void IncrementBridgeOperation(BridgeOpCodes opCode)
        {
            Log("applied", Increment(_applied, opCode), opCode);
        }

        public void IncremenFailedtBridgeOperation(BridgeOpCodes opCode)
        {
            Log("failed", Increment(_failed, opCode), opCode);
        }

        private static long Increment(Dictionary<BridgeOpCodes, long> counts, BridgeOpCodes opCode)
        {
            lock (counts)
            {
                long count;
                // A code not seen yet leaves count at 0, so its first increment returns 1.
                counts.TryGetValue(opCode, out count);
                counts[opCode] = ++count;
                return count;
            }
        }

        private void Log(string what, long count, BridgeOpCodes opCode)
        {
            // Read once into a local, so a concurrent change to the field between the null check
            // and the call can't leave a null reference.
            ILogger logger = _logger;
            if (logger != null)
                logger.CriticalInfo("BridgeOperationMonitor", "bridge operations " + what + ": " + opCode + " " + count);
        }
    }
}
