using System;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>A key's expiry on the SET command. The instant is kept in UTC
    /// so the serving store turns it into its own clock, and KeepExisting
    /// preserves an existing expiry rather than clearing it.</summary>
    internal struct RespExpiry
    {
        /// <summary>
        /// The constructor is private so only None, Keep and At exist, and a deadline never appears
        /// together with KeepExisting.
        /// </summary>
        private RespExpiry(DateTime? deadline, bool keep)
        {
            UtcDeadline = deadline;
            KeepExisting = keep;
        }

        /// <summary>The absolute instant the value expires at, or null when
        /// there is none.</summary>
        public DateTime? UtcDeadline { get; }

        /// <summary>Whether the existing expiry is preserved, which
        /// KEEPTTL asks for and no other form does.</summary>
        public bool KeepExisting { get; }

        /// <summary>A SET with no expiry clause, which clears any existing one.</summary>
        public static RespExpiry None => new RespExpiry(null, false);

        /// <summary>A SET that preserves the current expiry.</summary>
        public static RespExpiry Keep => new RespExpiry(null, true);

        /// <summary>A SET that stores the value with an absolute deadline.</summary>
        public static RespExpiry At(DateTime utcDeadline)
        {
            // The kind of the DateTime is not checked; the caller must pass a UTC instant.
            return new RespExpiry(utcDeadline, false);
        }

        /// <summary>Whether this carries a deadline to store with the value.</summary>
        public bool HasDeadline => UtcDeadline.HasValue;
    }

    /// <summary>One field of a stream entry and its value, as bytes,
    /// since a client sends fields and values as opaque bytes.</summary>
    internal struct RespField
    {
        /// <summary>
        /// Either array may be null; FieldMap then writes nil for that side.
        /// </summary>
        public RespField(byte[] name, byte[] value)
        {
            Name = name;
            Value = value;
        }

        public byte[] Name { get; }

        public byte[] Value { get; }
    }

    /// <summary>The outcome of a SET: whether the value was stored, the previous
    /// string value when the command asked for it and there was one, and
    /// whether the key existed before the write.</summary>
    internal struct RespSetOutcome
    {
        /// <summary>
        /// PreviousValue may be null even though KeyExisted is true, for example when the command
        /// did not ask for the old value.
        /// </summary>
        public RespSetOutcome(bool stored, byte[] previousValue,
            bool keyExisted)
        {
            Stored = stored;
            PreviousValue = previousValue;
            KeyExisted = keyExisted;
        }

        /// <summary>Whether the SET stored the value, which NX and XX can
        /// refuse.</summary>
        public bool Stored { get; }

        /// <summary>The string value the key held before the SET, null when
        /// there was none.</summary>
        public byte[] PreviousValue { get; }

        /// <summary>Whether the key held a live value before the SET.</summary>
        public bool KeyExisted { get; }
    }
}
