/*
 * Records the cache keys an item depends on, a start time, and whether an update as well as a
 * removal should count. The keys are held in a SizedStringCollection, and the two scalars follow
 * it on the wire.
 */
using System;
using Alachisoft.NCache.Runtime.BinaryProtocol;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// Ties an item to other cache keys. Body: the key collection, the start time in ticks and the
    /// key dependency type.
    /// </summary>
    public class KeyDependency : CacheDependency
    {
        private readonly SizedStringCollection _keys = new SizedStringCollection();

        public KeyDependency()
        {
        }

        public KeyDependency(string[] keys, DateTime startAfter, KeyDependencyType keyDependencyType)
        {
            _keys.SetCollection(keys);
            // Kept as raw ticks, so the DateTimeKind of startAfter is dropped.
            StartAfterTicks = startAfter.Ticks;
            KeyDependencyType = keyDependencyType;
        }

        public string[] CacheKeys => _keys.Strings;

        public long StartAfterTicks { get; private set; }

        public KeyDependencyType KeyDependencyType { get; private set; }

        public override DependencyType DependencyType => DependencyType.KeyDependency;

        /// <summary>
        /// The key collection, then 8 bytes for the ticks and 4 for the type as an int: a
        /// collection of 24 bytes gives 36.
        /// </summary>
        public override int TotalSize => _keys.TotalSize + 8 + 4;

        public override void Serialize(ref Span<byte> buffer)
        {
            _keys.Serialize(ref buffer);
            BinaryProtocolUtils.Write(ref buffer, StartAfterTicks);
            BinaryProtocolUtils.Write(ref buffer, (int)KeyDependencyType);
        }

        /// <summary>
        /// Reads in the order Serialize writes. The type int is cast back with no range check, so
        /// an unknown number becomes an unnamed KeyDependencyType value.
        /// </summary>
        public override void Deserialize(ref Span<byte> buffer)
        {
            _keys.Deserialize(ref buffer);
            StartAfterTicks = BinaryProtocolUtils.ReadLong(ref buffer);
            KeyDependencyType = (KeyDependencyType)BinaryProtocolUtils.ReadInt(ref buffer);
        }
    }
}
