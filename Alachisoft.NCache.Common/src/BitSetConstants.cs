namespace Alachisoft.NCache.Common
{
    /// <summary>The bits of an item's <see cref="BitSet"/> flag the cache acts on.</summary>
    public static class BitSetConstants
    {
        /// <summary>The item's change is written to the data source after it is made.</summary>
        public const byte WriteBehind = 8;

        /// <summary>The item's change raises notifications to the clients that registered for them.</summary>
        public const byte FireNotifications = 16;
    }
}
