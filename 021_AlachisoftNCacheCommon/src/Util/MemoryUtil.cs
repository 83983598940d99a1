namespace Alachisoft.NCache.Common.Util
{
    /// <summary>
    /// Estimates of the memory objects take.
    /// </summary>
    public static class MemoryUtil
    {
        /// <summary>A string's header and length field, two bytes a character; null takes none.</summary>
        public static int GetStringSize(string value)
        {
            return value == null ? 0 : 24 + 2 * value.Length;
        }
    }
}
