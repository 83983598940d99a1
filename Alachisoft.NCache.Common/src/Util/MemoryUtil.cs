namespace Alachisoft.NCache.Common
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

        /// <summary>The strings of a list, each counted as above; a null list takes none.</summary>
        public static int GetStringSize(System.Collections.ArrayList values)
        {
            int size = 0;
            if (values != null)
                foreach (object value in values)
                    size += GetStringSize(value as string);
            return size;
        }
    }
}
