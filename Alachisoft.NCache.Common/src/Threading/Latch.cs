using System.Diagnostics;
using System.Threading;

namespace Alachisoft.NCache.Common.Threading
{
    /// <summary>
    /// A status byte that threads set and wait on: setters change bits and wake every waiter, which
    /// then checks its condition again.
    /// </summary>
    public class Latch
    {
        private readonly BitSet _status = new BitSet();
        private long _updates;

        public Latch()
        {
        }

        public Latch(byte initialStatus)
        {
            _status.Data = initialStatus;
        }

        public BitSet Status => _status;

        /// <summary>Sets <paramref name="bitsToSet"/>, clears <paramref name="bitsToUnset"/> and wakes waiters.</summary>
        public void SetStatusBit(byte bitsToSet, byte bitsToUnset)
        {
            lock (this)
            {
                _status.SetBit(bitsToSet);
                _status.UnsetBit(bitsToUnset);
                _updates++;
                Monitor.PulseAll(this);
            }
        }

        public void Clear()
        {
            lock (this)
            {
                _status.Data = 0;
                _updates++;
                Monitor.PulseAll(this);
            }
        }

        /// <summary>Wakes every waiter a last time; the owner uses the latch no more.</summary>
        public void Dispose()
        {
            lock (this)
            {
                _updates++;
                Monitor.PulseAll(this);
            }
        }

        public bool IsAnyBitsSet(byte bits)
        {
            lock (this) return _status.IsAnyBitSet(bits);
        }

        public bool AreAllBitsSet(byte bits)
        {
            lock (this) return _status.IsBitSet(bits);
        }

        /// <summary>Blocks until any of the bits is set.</summary>
        public void WaitForAny(byte bits)
        {
            lock (this)
            {
                while (!_status.IsAnyBitSet(bits)) Monitor.Wait(this);
            }
        }

        /// <summary>Blocks until any of the bits is set or <paramref name="timeout"/> milliseconds pass.</summary>
        public void WaitForAny(byte bits, long timeout)
        {
            var watch = Stopwatch.StartNew();
            lock (this)
            {
                while (!_status.IsAnyBitSet(bits))
                {
                    long left = timeout - watch.ElapsedMilliseconds;
                    if (left <= 0) return;
                    Monitor.Wait(this, (int)System.Math.Min(left, int.MaxValue));
                }
            }
        }

        /// <summary>Blocks until all of the bits are set.</summary>
        public void WaitForAll(byte bits)
        {
            lock (this)
            {
                while (!_status.IsBitSet(bits)) Monitor.Wait(this);
            }
        }

        /// <summary>Blocks while the status still holds all of <paramref name="status"/>'s bits.</summary>
        public void WaitForStatusUpdate(byte status)
        {
            lock (this)
            {
                while (_status.IsBitSet(status)) Monitor.Wait(this);
            }
        }

        /// <summary>Blocks until a later update leaves any of the bits set.</summary>
        public void WaitForAnyUpdated(byte bits)
        {
            lock (this)
            {
                long seen = _updates;
                while (_updates == seen || !_status.IsAnyBitSet(bits)) Monitor.Wait(this);
            }
        }
    }
}
